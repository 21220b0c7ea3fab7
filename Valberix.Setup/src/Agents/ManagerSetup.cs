using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;

namespace Valberix.Setup.Agents;

/// <summary>
/// An agent's page in the app, watching that agent's login in the database until it finishes.
/// It works for founding the manager (the first-run wizard) and for any other agent, which is
/// signed in and put in its seat from this same page (<see cref="ForAgent"/>).
/// </summary>
public sealed class ManagerSetup : IDisposable
{
  /// <summary>The most reads the page counts while the hub has not yet had the typed name.</summary>
  public const int UnreadReadsMost = 8;

  /// <summary>
  /// The most reads taken while another party is setting this agent up, before the page stops
  /// waiting on it.
  /// </summary>
  public const int ShareReadsMost = 45;

  readonly ManagerSetupSettings settings;

  /// <summary>Which hub, database and agent this window is setting up, with the choices made so far.</summary>
  public ManagerSetupMark Mark { get; private set; }
  readonly AgentSetupModel model;
  readonly bool firstSetup;
  readonly bool signInOnly;

  /// <summary>
  /// The server step, made only for a first setup whose settings carry server settings;
  /// <c>null</c> otherwise.
  /// </summary>
  public AgentServerStep? Server { get; }
  /// <summary>
  /// gate guards the fields and the view. turn keeps steps and presses from talking to the hub at
  /// once, and busy lets one press run at a time.
  /// </summary>
  readonly object gate = new();
  readonly SemaphoreSlim turn = new(1, 1);
  ManagerSetupView view;
  bool placeAsked;
  bool serverOpened;
  bool busy;
  bool ended;
  // Set once the sharing reads pass ShareReadsMost.
  bool shareStopped;
  /// <summary>Every unread read taken in a row.</summary>
  int unreadReads;
  /// <summary>Every sharing read taken in a row.</summary>
  int shareReads;
  /// <summary>The page the last publish showed.</summary>
  AgentPage? shownPage;

  /// <summary>
  /// The install job this window last showed a count for, and that count. Reset when the job
  /// changes.
  /// </summary>
  (long Job, int? Index) bar = (-1, null);

  /// <summary>First setup.</summary>
  public ManagerSetup(ManagerSetupSettings settings, ManagerSetupMark mark) : this(settings, mark, firstSetup: true) { }

  /// <summary>
  /// Another agent's window: the manager is already installed and working, and this agent is
  /// being founded from its own page.
  /// </summary>
  public static ManagerSetup ForAgent(ManagerSetupSettings settings, Uri hub, string db, string agent)
    => new(settings, new ManagerSetupMark(hub, db, agent, null, null, null), firstSetup: false);

  /// <summary>
  /// Entered from an agent's own row while its login is waiting for the owner.
  /// </summary>
  public static ManagerSetup ForSignIn(ManagerSetupSettings settings, Uri hub, string db, string agent)
    => new(settings, new ManagerSetupMark(hub, db, agent, null, null, null), firstSetup: false, signInOnly: true);

  ManagerSetup(ManagerSetupSettings settings, ManagerSetupMark mark, bool firstSetup, bool signInOnly = false)
  {
    this.settings = settings;
    this.firstSetup = firstSetup;
    this.signInOnly = signInOnly;
    Mark = mark;
    model = new AgentSetupModel(settings.Calls, mark.Agent, firstSetup, gate)
    {
      Provider = mark.Provider,
      Joined = mark.Joined,
    };
    typedName = mark.Agent == "manager" ? "Juno" : AgentBook.Capitalized(mark.Agent);
    var snapshot = settings.Fleet();
    string? role = snapshot?.Agents.FirstOrDefault(a => a.Name == mark.Agent)?.Role;
    view = new ManagerSetupView
    {
      Agent = mark.Agent,
      Label = AgentBook.Of(snapshot).Label(mark.Agent),
      FirstSetup = firstSetup,
      Shows = firstSetup,
      FirstStep = firstSetup && role == "manager" ? (mark.Joined ?? mark.Provider) != null ? 2 : 3 : null,
    };

    if (firstSetup && settings.Server is { } serverSettings)
    {
      Server = new AgentServerStep(
        serverSettings, settings.Calls, settings.Choices, mark.Hub,
        async (server, cancel) => await GiveAsync(server, cancel),
        SameHub,
        NoteJoined);
      Server.Changed += () => Publish();
      view = view with { NewServer = Server.Now };
    }
  }

  // The (hub, database) pairs in this run whose naming has already been settled.
  static readonly HashSet<string> NamedOn = new();

  /// <summary>
  /// Only the scheme, host and port of the hub count, so two hub URLs differing in path share one
  /// key. The set is static, so every window in the process sees it.
  /// </summary>
  string NamedKey => $"{Mark.Hub.GetLeftPart(UriPartial.Authority)}|{Mark.Db}";
  bool Named { get { lock (NamedOn) return NamedOn.Contains(NamedKey); } }
  void NoteNamed() { lock (NamedOn) NamedOn.Add(NamedKey); }

  /// <summary>
  /// Goes back to naming, when the current screen allows it: forgets the refusal and the
  /// settled name for this hub and database.
  /// </summary>
  public void BackToName()
  {
    lock (gate)
    {
      if (!ManagerSetupScreens.Of(view).Back) return;
      nameRefusal = null;
      model.ForgetRefusal();
    }
    // NamedOn is taken only after gate is let go here. Publish takes it while holding gate, so
    // gate then NamedOn is the only order, and the two never deadlock.
    lock (NamedOn) NamedOn.Remove(NamedKey);

    Publish();
  }
  string? typedName;  // what the form holds
  bool renaming;      // a rename is running
  string? nameRefusal; // the hub's refusal of the typed name; null when none

  /// <summary>Raised with every fresh view.</summary>
  public event EventHandler<ManagerSetupView>? Changed;

  /// <summary>The view as last published.</summary>
  public ManagerSetupView View
  {
    get { lock (gate) return view; }
  }

  public void Dispose() => Server?.Close();

  /// <summary>
  /// Forgets the per-run notes: the settled names and the noted renames.
  /// </summary>
  internal static void ForgetRunNotes()
  {
    lock (NamedOn) NamedOn.Clear();

    ManagerSetupMark.ForgetRename();
  }

  /// <summary>A new visit to this page: the per-visit state starts over.</summary>
  public void Visit()
  {
    lock (gate)
    {
      placeAsked = false;
      serverOpened = false;
      unreadReads = 0;
      nameRefusal = null;           // each visit re-reads the hub before saying anything
      startFeatures = null;
      model.NewVisit();             // restart at the sign-in, then follow the login from wherever it is
      if (!firstSetup)
        view = view with { Answered = false }; // a new visit waits for its own page's first reading
    }

    Server?.NewVisit();
    Publish();
  }

  /// <summary>
  /// Whether the agent's login waits for a code and none is on its way yet.
  /// </summary>
  public bool TakesCode
  {
    get
    {
      lock (gate)
      {
        if (busy) return false;
        var login = model.Reading?.Machine(Mark.Agent)?.Login;
        // While a press is running no code is taken.
        return login is { WaitsForCode: true } && !login.CodeOnItsWay(model.SentFrom);
      }
    }
  }

  /// <summary>
  /// Starts counting the sharing reads again after giving up.
  /// </summary>
  public void ShareAgain()
  {
    lock (gate) { shareReads = 0; shareStopped = false; }

    Publish();
  }

  /// <summary>
  /// Reads the hub and steps the setup until it ends or is cancelled, pausing between steps
  /// with <see cref="ManagerSetupSettings.Pause"/>.
  /// </summary>
  public async Task RunAsync(CancellationToken cancel)
  {
    // This is a counter rather than a flag, so Runs stays true while any of several loops is
    // going.
    Interlocked.Increment(ref running);

    try { await LoopAsync(cancel).ConfigureAwait(false); }
    finally { Interlocked.Decrement(ref running); }
  }

  int running;

  /// <summary>
  /// Whether a <see cref="RunAsync"/> loop is going.
  /// </summary>
  public bool Runs => Volatile.Read(ref running) > 0;

  /// <summary>Until cancelled. See <see cref="StepAsync"/> for what a single step does.</summary>
  async Task LoopAsync(CancellationToken cancel)
  {
    // Any failure other than cancellation of this token or running out of memory is swallowed, and
    // the step is retried after the pause.
    while (!cancel.IsCancellationRequested && !View.Ended)
    {
      try { await StepAsync(cancel).ConfigureAwait(false); }
      catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
      catch (Exception ex) when (ex is not OutOfMemoryException) { /* a read that did not answer is retried */ }

      if (View.Ended) return;

      try { await settings.Pause(TimeSpan.FromSeconds(Quick ? 2 : 5), cancel).ConfigureAwait(false); }
      catch (OperationCanceledException) { return; }
    }
  }

  /// <summary>
  /// Read every two seconds instead of every five while a job or a login is open, or while
  /// the page is on the servers or activation step.
  /// </summary>
  bool Quick
  {
    get
    {
      var v = View;
      var job = Job(v.Reading);
      if (job?.IsOpen == true || v.Reading?.Machine(v.Agent)?.Login?.IsOpen == true) return true;
      if (v.Page?.Kind is AgentSetupPage.Servers or AgentSetupPage.Activate) return true;

      return false;
    }
  }

  /// <summary>
  /// One pass: takes a turn (so steps and presses never talk to the hub at once), reads and
  /// publishes, then takes at most one step forward.
  /// </summary>
  public async Task StepAsync(CancellationToken cancel = default)
  {
    await turn.WaitAsync(cancel).ConfigureAwait(false);

    try
    {
      if (!await ReadAsync(cancel).ConfigureAwait(false)) return;

      await FollowAsync(cancel).ConfigureAwait(false);
    }
    finally { turn.Release(); }
  }

  async Task<bool> ReadAsync(CancellationToken cancel)
  {
    // A missing Fresh check counts as fresh. A false answer means the step neither reads nor
    // follows.
    if (settings.Fresh?.Invoke() == false) return false;              // the job has moved on

    if (settings.Fleet() is not { } snapshot || snapshot.Db != Mark.Db) return false;

    await model.ReadAsync(snapshot, cancel).ConfigureAwait(false);

    // Only the first reading after a visit starts sets these features; Visit clears them.
    lock (gate) startFeatures ??= model.Reading?.Features;

    // Answered never goes back to false except through Visit, and only for an agent that is not
    // the first setup.
    Publish(answered: true);
    return true;
  }

  /// <summary>The features the first reading of this visit carried — null until one arrives.</summary>
  IReadOnlyList<string>? startFeatures;

  async Task FollowAsync(CancellationToken cancel)
  {
    // While a press is running, the step only reads; the press is the one that acts.
    if (model.Reading is not { } reading || Busy) return;
    var start = model.Start(reading, Named);
    // Someone else is setting this agent up: keep reading the hub without pressing anything.
    if (start is ManagerSetupStart.Sharing sharing)
    {
      // Root-step sharing is never counted. Otherwise the 46th read in a row sets shareStopped,
      // and after that the count is left alone until ShareAgain or a non-sharing read.
      if (!sharing.RootStep) { lock (gate) { if (!shareStopped && ++shareReads > ShareReadsMost) shareStopped = true; } }

      Publish();
      return;
    }
    lock (gate) { shareReads = 0; shareStopped = false; }
    if (Unread(reading))
    {
      // The hub has not had the typed name yet; keep reading rather than pressing anything.
      lock (gate) unreadReads++;
      Publish();
      return;
    }
    lock (gate) unreadReads = 0;

    // With no CanWrite check the window acts as the owner.
    bool owner = settings.CanWrite?.Invoke() ?? true;
    if (owner && reading.Agent is { Placed: false } && !placeAsked && !model.PlaceRefused
        && model.Provider is not null && model.PlaceOn(reading, start) is not null)
    {
      if (!Begin()) return;

      try
      {
        // This is set before the call. Cancelling clears it so a later step asks again; any other
        // failure leaves it set until the next visit.
        placeAsked = true;  // once per visit: a refusal is not asked again
        await model.PlaceChosenAsync(reading, Named, cancel).ConfigureAwait(false);
      }
      catch (OperationCanceledException) { lock (gate) placeAsked = false; throw; }
      finally { End(); }

      // The reading after a press is taken whatever it returns, and the step ends there.
      await ReadAsync(cancel).ConfigureAwait(false);
      return;
    }

    if (owner && !signInOnly && View.Page is { } page && model.ActivationDue(reading, page))
    {
      if (!Begin()) return;

      try { await model.FollowActivationAsync(reading, page, cancel).ConfigureAwait(false); }
      finally { End(); }

      if (model.Activated && settings.Refresh is { } nowUsers)
        await nowUsers().ConfigureAwait(false);

      await ReadAsync(cancel).ConfigureAwait(false);
      return;
    }

    if (View.Page?.Kind == AgentSetupPage.Server && Server is { } server
        && reading.Servers is { } servers && !serverOpened)
    {
      // This is set before the await, so the server step is opened at most once per visit, even
      // when no server was made.
      serverOpened = true;
      if (Mark.Made is { } made) await server.OpenedAsync(made, Mark.Agent, servers, NoteTried, cancel).ConfigureAwait(false);
    }

    var kind = View.Page?.Kind;
    if (kind == AgentSetupPage.Activate && (model.SigningInAgain(reading) || model.Placing(reading))
        && settings.Refresh is { } refresh)
      await refresh().ConfigureAwait(false);

    if (Over(reading))
    {
      // Forget the mark only if it still names the setup that just finished, and only for the
      // first setup.
      if (firstSetup && ManagerSetupMark.Read(settings.Choices) == Mark)
        ManagerSetupMark.Forget(settings.Choices);

      lock (gate) ended = true;

      Publish();
    }
  }

  /// <summary>Whether this window is finished.</summary>
  bool Over(AgentReading reading)
  {
    if (!firstSetup)
    {
      // A sign-in window ends as soon as its agent is not both active and placed.
      if (signInOnly && reading.Agent is not { Active: true, Placed: true }) return true;

      // Another agent's window ends when the agent is gone from the reading. It also ends once
      // adding ends, but only after the machines have been read, or when the hub has no "machines"
      // feature.
      return reading.Agent is not { } mine ||
        ((reading.Machines is not null || !reading.Features.Contains("machines"))
          && AgentSetupFlow.AddingEnds(mine, reading.Features, placing: false));
    }
    // A first setup ends once its agent runs. With no agent in the reading, it goes on.
    return reading.Agent is { } a && AgentSetupFlow.Runs(a);
  }

  /// <summary>The owner's choice of provider.</summary>
  public async Task ChooseAsync(string provider, CancellationToken cancel = default)
  {
    if (!firstSetup && !View.Answered) return;           // only after this visit's first reading
    // Busy is set before waiting for the turn, so a step that gets the turn meanwhile sees Busy
    // and presses nothing.
    if (!Begin()) return;

    try
    {
      await turn.WaitAsync(cancel).ConfigureAwait(false);

      try
      {
        if (model.Reading is not { } reading || !model.Cards(reading).Contains(provider)) return;

        if (signInOnly && reading.Agent is not { Active: true, Placed: true }) return;

        // A first setup whose agent is not placed yet keeps the chosen provider on its mark.
        if (firstSetup)
        {
          if (reading.Agent?.Placed == false)
          {
            Mark = Mark with { Provider = provider };
            // The mark is stored only over a stored mark of the same hub and database; any other
            // stored mark is left as it is.
            if (ManagerSetupMark.Read(settings.Choices)?.IsOf(Mark.Hub, Mark.Db) == true) Mark.Keep(settings.Choices);

            // The choice places the agent itself, so the step does not ask a second time.
            if (model.PlaceOn(reading, model.Start(reading, Named)) is not null) placeAsked = true;
          }
        }

        await model.ChooseAsync(reading, provider, Named, cancel).ConfigureAwait(false);
        await ReadAsync(cancel).ConfigureAwait(false);
      }
      finally { turn.Release(); }
    }
    catch (OperationCanceledException) { /* the window ended while waiting */ }
    finally { End(); }
  }

  /// <summary>
  /// Keeps what the form holds.
  /// </summary>
  public void TypeName(string typed)
  {
    lock (gate) typedName = typed;

    Publish();
  }

  /// <summary>
  /// Saving the form's name: the same name as the agent's is settled as it is; any other name
  /// is pressed through a rename at the hub.
  /// </summary>
  public async Task TakeNameAsync(CancellationToken cancel = default)
  {
    string? typed;
    lock (gate) typed = typedName;
    // A name that gives no agent name does nothing, not even a busy flag.
    var wanted = ManagerName.AgentName(typed);
    if (wanted is null || !Begin()) return;

    try
    {
      await turn.WaitAsync(cancel).ConfigureAwait(false);

      try
      {
        lock (gate) nameRefusal = null;

        if (settings.Fresh?.Invoke() == false || !OfThisGeneration()) return;

        // The agent's own name is settled without a call, unless a rename from this name was noted
        // for this hub and database. In that case it goes to the hub like any other name.
        if (wanted == Mark.Agent && !ManagerSetupMark.RenameNoted(Mark.Hub, Mark.Db, Mark.Agent))
        {
          NoteNamed();
          return;
        }

        lock (gate) renaming = true;
        Publish();

        try
        {
          // Both the team read and the rename are only trusted while this is still the same
          // hub and database.
          var result = await ManagerRename.PressAsync(Mark.Agent, wanted,
            async () =>
            {
              var team = (await OwnerReads.TeamAsync(settings.Calls, cancel).ConfigureAwait(false)).Value;
              return team is not null && OfThisGeneration()
                ? new ManagerRename.Team(team.Lines.Select(l => l.Agent).ToArray(), team.Manager?.Agent, team.Sha256)
                : null;
            },
            async sha256 =>
            {
              // The rename is noted before the call, so it stays noted even when the call throws
              // or comes back empty.
              ManagerSetupMark.NoteRename(Mark.Hub, Mark.Db, Mark.Agent);
              return (await OwnerReads.RenameAsync(settings.Calls, Mark.Agent, sha256, wanted, null, cancel).ConfigureAwait(false)).Value is not null && OfThisGeneration();
            }, cancel).ConfigureAwait(false);

          switch (result)
          {
            case ManagerRename.Outcome.Keep:
              NoteNamed();
              return;
            case ManagerRename.Outcome.Named:
              NoteNamed();
              await RefreshAsync().ConfigureAwait(false);
              return;

            case ManagerRename.Outcome.Renamed made:
              ManagerSetupMark.NoteRename(Mark.Hub, Mark.Db, Mark.Agent);
              // A rename that landed on a name other than the one typed is noted but not settled,
              // so naming stays open.
              if (made.Now == wanted) NoteNamed();
              await RefreshAsync().ConfigureAwait(false);
              return;

            case ManagerRename.Outcome.Refused refused:
              // A refusal read after the hub or database moved says nothing about this name.
              if (!OfThisGeneration()) break;
              lock (gate) nameRefusal = refused.Refusal.HubWords ?? refused.Refusal.Message;
              await RefreshAsync().ConfigureAwait(false);
              break;

            case ManagerRename.Outcome.Unanswered:
              if (!OfThisGeneration()) break;
              lock (gate) nameRefusal = "The hub has not answered. Try again.";
              await RefreshAsync().ConfigureAwait(false);
              break;
          }
        }
        finally { lock (gate) renaming = false; }
      }
      finally { turn.Release(); }
    }
    catch (OperationCanceledException) { lock (gate) renaming = false; /* the window ended while waiting */ }
    finally { End(); }
  }

  /// <summary>Asks the app to refresh, when it offers to.</summary>
  async Task RefreshAsync()
  {
    if (settings.Refresh is { } refresh) await refresh().ConfigureAwait(false);
  }

  /// <summary>The fleet, the calls and the hub are still the ones this window was made for.</summary>
  bool OfThisGeneration() => settings.Fleet()?.Db == Mark.Db && settings.Calls.Database == Mark.Db &&
    (settings.Hub?.Invoke() is not { } now || Mark.IsOf(now));

  /// <summary>
  /// Typing at the agent's login page (a code, or "done").
  /// </summary>
  public async Task<bool> SendCodeAsync(string code, CancellationToken cancel = default)
  {
    if (!Begin()) return false;  // one answer at a time

    try
    {
      await turn.WaitAsync(cancel).ConfigureAwait(false);

      try
      {
        if (model.Reading is not { } reading) return false;
        var sent = await model.SendCodeAsync(reading, code, cancel).ConfigureAwait(false);

        await ReadAsync(cancel).ConfigureAwait(false);

        return sent;
      }
      finally { turn.Release(); }
    }
    catch (OperationCanceledException) { return false; }
    finally { End(); }
  }

  /// <summary>
  /// "Try again": forgets the remembered failure, then installs again on the account when the
  /// account install failed, or grants the key again when a grant is missing, then steps on.
  /// </summary>
  public async Task TryAgainAsync(CancellationToken cancel = default)
  {
    if (!firstSetup && !View.Answered) return;
    if (!Begin()) return;

    try
    {
      await turn.WaitAsync(cancel).ConfigureAwait(false);

      try
      {
        AgentReading? reading;
        lock (gate)
        {
          model.TryAgain();
          reading = model.Reading;
        }

        // Acts only on a fresh reading of this same hub and database, and only with write access.
        if (reading is not null && settings.Fresh?.Invoke() != false && (settings.CanWrite?.Invoke() ?? true) && OfThisGeneration())
        {
          // A failed account install is retried first; a missing grant is granted again only when
          // no install failed.
          if (model.AccountInstallFailed(reading)) await model.InstallAgainOnAccountAsync(reading, cancel).ConfigureAwait(false);
          else if (model.NoKeyGrant(reading) is not null && settings.GrantKey is { } grant)
            await model.GrantAgainAsync(reading, grant, cancel).ConfigureAwait(false);
        }

        await ReadAsync(cancel).ConfigureAwait(false);
      }
      finally { turn.Release(); }
    }
    catch (OperationCanceledException) { return; /* the window ended */ }
    finally { End(); }

    // Go into the next step now rather than waiting a full pause.
    try { await StepAsync(cancel).ConfigureAwait(false); }
    catch (OperationCanceledException) { /* the window ended */ }
  }

  /// <summary>
  /// A page's own action, named by its id.
  /// </summary>
  public Task PressAsync(string id, CancellationToken cancel = default)
  {
    switch (id)
    {
      case "agent-setup-again":
        return TryAgainAsync(cancel);

      case "agent-setup-share-again":
        ShareAgain();
        return Task.CompletedTask;

      // The server step's own controls.
      case "add-machine-way-linux":
        Server?.ChooseVps();
        return Task.CompletedTask;

      case "cloud-choice-new":
        if (Server?.Now.Cloud.Offer is { } offer) Server.ChooseOffer(offer);
        return Task.CompletedTask;

      case "cloud-choice-press":
        Server?.MakeServer();
        return Task.CompletedTask;

      case "first-run-install-again":
        Server?.JoinAgain();
        return Task.CompletedTask;

      case var card when card.StartsWith("add-server-cloud-", StringComparison.Ordinal):
        if (CloudProviders.FromRaw(card["add-server-cloud-".Length..]) is { } provider) Server?.ChooseProvider(provider);
        return Task.CompletedTask;

      default:
        // Any other id chooses a provider: the marked one, else the agent's runtime, else "codex".
        var marked = View.Marked ?? View.Reading?.Agent?.Runtime ?? "codex";
        return ChooseAsync(marked, cancel);
    }
  }

  /// <summary>
  /// Taking one of the free servers for this agent on its own page. Reports whether the
  /// server was given.
  /// </summary>
  public async Task<bool> TakeServerAsync(string server, CancellationToken cancel = default)
  {
    // Only a first setup takes servers from its own page; other windows get false at once.
    if (!firstSetup || !Begin()) return false;

    bool given;
    try
    {
      await turn.WaitAsync(cancel).ConfigureAwait(false);

      try
      {
        var step = await TakeAsync(server, cancel).ConfigureAwait(false);
        given = step.Given;
      }
      finally { turn.Release(); }
    }
    catch (OperationCanceledException) { return false; }
    finally { End(); }

    // This steps on only after the turn and the busy flag are released, for the same reason as in
    // TryAgainAsync.
    try { await StepAsync(cancel).ConfigureAwait(false); }
    catch (OperationCanceledException) { /* the window ended */ }

    return given;
  }

  /// <summary>
  /// Takes a server when the hub lists it as this agent's to take first: the server is joined
  /// and kept on the mark. <c>false</c> when the list could not be read, is of another
  /// database, or the server is not this agent's to take.
  /// </summary>
  async Task<(bool Given, ServerList? List)> TakeAsync(string server, CancellationToken cancel)
  {
    ServerList? got;
    try
    {
      // Only these three failures become "no list"; any other exception reaches the caller.
      got = (await OwnerReads.ServersAsync(settings.Calls, cancel).ConfigureAwait(false)).Value;
    }
    catch (Exception ex) when (ex is HubException or InvalidOperationException or JsonException)
    {
      got = null;
    }

    // A list from another database is treated like no list at all.
    if (got is null || got.Db != Mark.Db) return (false, null);

    // The list is still returned here, so the caller can see who sits on the server.
    if (!got.TakesFirst(Mark.Agent, server)) return (false, got);

    lock (gate)
    {
      model.Joined = server;
      Mark = Mark with { Joined = server };
    }

    if (ManagerSetupMark.Read(settings.Choices)?.IsOf(Mark.Hub, Mark.Db) == true) Mark.Keep(settings.Choices);

    return (true, got);
  }

  /// <summary>
  /// The server step's take: <c>true</c> when the server was given, and then the setup steps on.
  /// </summary>
  async Task<bool> GiveAsync(string server, CancellationToken cancel)
  {
    await turn.WaitAsync(cancel).ConfigureAwait(false);

    (bool Given, ServerList? List) step;

    try
    {
      step = await TakeAsync(server, cancel).ConfigureAwait(false);

      // When the list could not be read or is of another database, KeepJoined gets no list and
      // sees the server as free, so it keeps it as joined.
      if (!step.Given) KeepJoined(server, step.List);
    }
    finally { turn.Release(); }

    // This steps on only after releasing the turn, which StepAsync takes again. A cancelled wait
    // here reaches the server step's caller, because nothing catches it.
    if (step.Given) await StepAsync(cancel).ConfigureAwait(false);

    return step.Given;
  }

  void KeepJoined(string server, ServerList? list)
  {
    var entry = list?.Servers.FirstOrDefault(s => s.Name == server);
    // A server counts as taken as soon as any agent other than this one sits on it.
    var taken = entry is not null && entry.Agents.Any(a => a != Mark.Agent);

    lock (gate)
    {
      // A server another agent sits on is let go; one nobody else sits on is kept.
      if (taken && model.Joined == server) model.Joined = null;
      if (!taken) model.Joined = server;
      Mark = Mark with { Joined = model.Joined };
    }

    if (ManagerSetupMark.Read(settings.Choices)?.IsOf(Mark.Hub, Mark.Db) == true) Mark.Keep(settings.Choices);
  }

  /// <summary>The calls and the hub are still the ones this window was made for.</summary>
  bool SameHub() => settings.Calls.Database == Mark.Db && (settings.Hub?.Invoke() is not { } now || Mark.IsOf(now));

  void NoteJoined(string server)
  {
    lock (gate)
      // The made server is forgotten only when it is the one joined.
      Mark = Mark with { Joined = server, Made = string.Equals(Mark.Made?.Name, server, StringComparison.OrdinalIgnoreCase) ? null : Mark.Made };

    if (ManagerSetupMark.Read(settings.Choices)?.IsOf(Mark.Hub, Mark.Db) == true) Mark.Keep(settings.Choices);
  }

  void NoteTried()
  {
    // With no made server the mark stays without one.
    lock (gate) Mark = Mark with { Made = Mark.Made is { } made ? made with { Tried = true } : null };

    if (ManagerSetupMark.Read(settings.Choices)?.IsOf(Mark.Hub, Mark.Db) == true) Mark.Keep(settings.Choices);
  }

  /// <summary>
  /// The sign-in link and code to open, when the sign-in page opens by itself; nothing otherwise.
  /// </summary>
  public (Uri Link, string Words)? TakeOpening()
  {
    // The check and the note happen under one lock, so the view cannot change between them.
    lock (gate)
      if (view.SignIn is { Link: { } link } sign && model.OpensByItself(sign))
      {
        model.OpenedSignIn();
        return (link, sign.ShownCode);
      }

    return null;
  }

  /// <summary>The sign-in page was opened.</summary>
  public void Opened() { lock (gate) model.OpenedSignIn(); }

  bool Busy { get { lock (gate) return busy; } }

  /// <summary>
  /// Testing and setting busy happen under one lock, so only one press at a time gets past Begin.
  /// The view is published outside that lock.
  /// </summary>
  bool Begin()
  {
    lock (gate)
    {
      if (busy) return false;

      busy = true;
    }

    Publish();
    return true;
  }

  void End()
  {
    lock (gate) busy = false;

    Publish();
  }

  /// <summary>
  /// &amp;&amp; binds tighter than ||. So this is a first setup still waiting for the servers list
  /// when the hub has that feature, or any start the model calls Unread.
  /// </summary>
  bool Unread(AgentReading reading) => firstSetup && reading.Features.Contains("servers") && reading.Servers is null
    || model.Start(reading, Named) is ManagerSetupStart.Unread;

  /// <summary>
  /// This agent's server job in the reading, if any.
  /// </summary>
  ServerJob? Job(AgentReading? reading) => reading is { } r ? AgentSetupFlow.Job(Mark.Agent, r.Server(Mark.Agent), r.Agent?.Active == true && !model.Placing(r)) : null;

  /// <summary>
  /// Builds a fresh view from the latest reading and sends it to subscribers.
  /// </summary>
  void Publish(bool answered = false)
  {
    ManagerSetupView published;
    lock (gate)
    {
      var reading = model.Reading;
      var serverStep = reading is not null && Unread(reading);
      AgentPage? next = reading is null
        ? null
        : serverStep ? AgentPage.Of(AgentSetupPage.Servers) : model.Page(reading, Named, renaming);

      // A null page leaves the refusal as it is; only a page other than naming clears it.
      if (next is { Kind: not AgentSetupPage.Name }) nameRefusal = null; // the window moved off naming

      if (next is not null && next != shownPage)
      {
        // The first page a window shows is not reported as a change.
        if (shownPage is not null) model.PageChanged(next);
        shownPage = next;
      }

      var job = Job(reading);
      var machine = reading?.Machine(Mark.Agent);
      var provider = reading?.Agent?.Runtime ?? "codex";
      var start = reading is null ? null : serverStep ? new ManagerSetupStart.Unread() : model.Start(reading, Named);
      var placeOn = reading is null || start is null ? null : model.PlaceOn(reading, start);
      IReadOnlyList<string>? barSteps = null;
      int? part = default;
      if (next?.Kind == AgentSetupPage.Installing)
      {
        var slot = reading?.Server(Mark.Agent) ?? reading?.Servers?.Servers.FirstOrDefault(s => s.Name == placeOn);
        var touched = AgentSetupFlow.InstallBar(job, slot?.IsMac == true);
        if (touched is { } steps)
        {
          var jobId = job?.Id ?? 0;
          // A new job id starts the count over, so a count from the last install is never carried
          // into this one. With no job at all the id is 0.
          if (bar.Job != jobId) bar = (jobId, null);
          part = AgentSetupFlow.BarPart(steps.Item2, bar.Index);
          // The count is remembered before the end-of-list check below. With four steps and a
          // count of 5, the bar remembers 5 and shows no part.
          bar = (jobId, part);
          barSteps = steps.Item1;
          // A count past the list's end is dropped.
          if (part is { } at && at >= barSteps.Count) part = null;
        }
      }
      var stopped = AgentSetupFlow.Stopped(provider, job, machine);
      var window = view with
      {
        Label = AgentBook.Of(settings.Fleet()).Label(Mark.Agent),
        Answered = view.Answered || answered,
        Reading = reading,
        Page = next,
        Start = start,
        Cards = reading is null ? Array.Empty<string>() : model.Cards(reading),
        Marked = reading is not null && reading.Agent?.Placed == false ? model.Provider ?? provider : provider,
        Refusal = nameRefusal ?? model.Refusal,
        TypedName = typedName,
        StartFeatures = startFeatures,
        Stopped = stopped is null ? null : Lines(stopped),
        InstallFailed = job is { Kind: "install", State: "failed" },
        SignIn = next?.Kind == AgentSetupPage.SignIn && reading is not null ? model.SignInPage(reading, next.Runtime ?? provider) : null,
        SigningInAgain = !firstSetup && reading is not null && model.SigningInAgain(reading),

        CanWrite = settings.CanWrite?.Invoke() ?? true,
        Activation = next?.Kind == AgentSetupPage.Activate && reading is not null && !model.SigningInAgain(reading)
          && !model.Placing(reading) ? model.Activation(reading, busy) : null,
        // The free servers, only while this agent is not placed.
        Free = reading is { Agent.Placed: false, Servers: { } all }
          ? all.Servers.Where(AgentSetupFlow.IsFree).Select(s => s.Name).ToList()
          : new List<string>(),
        NewServer = Server?.Now,
        BarSteps = barSteps,
        BarPart = part,
        Server = reading?.Server(Mark.Agent)?.Name ?? machine?.Machine ?? placeOn ?? "its server",
        Busy = busy,
        UnreadReads = unreadReads,
        ShareStopped = shareStopped,
        Shows = reading is null ? firstSetup : AgentSetupFlow.FillsWindow(reading.Agent, reading.Features, firstSetup),
        TakesChat = reading is null || AgentSetupFlow.Shows(reading.Agent, reading.Features, firstSetup),
        Ended = ended,
      };
      this.view = window;
      published = view;
    }

    // Subscribers are called outside the lock, so a handler may read View or publish again without
    // blocking. They run on whichever thread published.
    Changed?.Invoke(this, published);
  }

  /// <summary>
  /// Breaks the words at the first ": " into two lines, the first ending with a full stop.
  /// Anything else travels unchanged.
  /// </summary>
  public static string Lines(string words)
  {
    // A colon at the very start or with nothing after it leaves the words unchanged. So "Install
    // failed: disk full" becomes "Install failed." and "disk full" on two lines.
    var colon = words.IndexOf(": ", StringComparison.Ordinal);
    return colon > 0 && colon + 2 < words.Length ? words[..colon] + ".\n" + words[(colon + 2)..] : words;
  }
}
