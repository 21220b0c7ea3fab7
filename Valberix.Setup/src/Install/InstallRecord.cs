using System.Text.Json.Serialization;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Install;

/// <summary>
/// One reached step of this tries to stands, for the record it keeps.
/// </summary>
public sealed record InstallRecordStep(
    InstallStepId Id,
    RecordStepState State,
    DateTimeOffset Began,
    DateTimeOffset? Ended);

/// <summary>
/// A tries to stands, kept on this host — how it began, how far it got, and
/// the same words it told on the way.
/// </summary>
public sealed record InstallRecord : IKeptRecord<InstallRecord>
{
    /// <summary>
    /// The longest thing that keeps for a catch. A word, if it ran longer
    /// than this, is cut down to it.
    /// </summary>
    public const int SaysLimit = 300;

    /// <summary>
    /// The most different steps of this tries to stands that keep.
    /// </summary>
    public const int MostSteps = 64;

    /// <summary>
    /// The longest a name may be that keeps.
    /// </summary>
    public const int NameLimit = 64;

    /// <summary>
    /// The plain words for a catch, if it is a known one that the installer
    /// did not stop itself.
    /// </summary>
    public static string? WordsOf(Exception error, string host)
        => error is InstallError known && InstallStops.Of(known) != InstallStop.InstallerStopped
            ? known.Plain(host)
            : null;
    /// <summary>
    /// Deserialization builds through this constructor, then sets the init and JsonInclude
    /// properties.
    /// </summary>
    public InstallRecord() { }

    /// <summary>
    /// The standing keep id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>What this tries to stands was.</summary>
    public InstallKind Kind { get; init; }

    /// <summary>The word of <see cref="Kind"/>, as it was said.</summary>
    public string Launch { get; init; } = "";

    /// <summary>The hostname of the place it was put on.</summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public string Hub { get; internal set; } = "";

    /// <summary>The LAN address of the place it was put on.</summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public string Host { get; internal set; } = "";

    /// <summary>
    /// The way of talking to the place it was put on.
    /// </summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public string? Server { get; internal set; }

    /// <summary>
    /// Each different step of this tries to stands, in the order it was
    /// first reached.
    /// </summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public IReadOnlyList<InstallRecordStep> Steps { get; internal set; } = Array.Empty<InstallRecordStep>();

    /// <summary>When it was started here — this host's clock.</summary>
    public DateTimeOffset Began { get; init; }

    /// <summary>When a try at it ended for the last time here, if so.</summary>
    [JsonInclude]
    public DateTimeOffset? Ended { get; internal set; }

    /// <summary>How it stands now.</summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public InstallOutcome Outcome { get; internal set; }

    /// <summary>What a catch is, if that is how it stands.</summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public InstallStop? Stop { get; internal set; }

    /// <summary>Whether a later try would reach, once this host is online.</summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public bool WaitsForNetwork { get; internal set; }

    /// <summary>
    /// What a catch was said in words, with what the <em>installer</em>
    /// only knows taken out, and cut down to <see cref="SaysLimit"/>.
    /// </summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public string? Says { get; internal set; }

    /// <summary>
    /// What kind as it having been caught that this is, typed.
    /// </summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public InstallCause? Cause { get; internal set; }

    /// <summary>
    /// How many tries this tries to stands has there been, counting the
    /// first.
    /// </summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public int? Tries { get; internal set; }

    /// <summary>
    /// What stopped a tried try, as named by <see cref="InstallRetry.Name"/>.
    /// It keeps to the last two names.
    /// </summary>
    /// <remarks>Set only by the log.</remarks>
    [JsonInclude]
    public IReadOnlyList<string>? Retried { get; internal set; }

    /// <summary>
    /// The step where this tries to stands stopped, if it has: the step
    /// that was tried and did not stand, or failing that the last one that
    /// was still running.
    /// </summary>
    [JsonIgnore]
    public InstallStepId? StoppedAt => Outcome switch
    {
        InstallOutcome.Running or InstallOutcome.Done => null,

        _ => Steps.FirstOrDefault(s => s.State == RecordStepState.Failed)?.Id
            ?? Steps.LastOrDefault(s => s.State == RecordStepState.Running)?.Id,
    };

    /// <summary>
    /// The last instant this tries to stands was heard of here, on this
    /// host's clock.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset LastChange => Steps
        .Aggregate(Max(Began, Ended ?? Began), (at, step) => Max(at, Max(step.Began, step.Ended ?? step.Began)));

    /// <summary>
    /// The same tries to stands, marked as cut off.
    /// </summary>
    public InstallRecord CutOff() => this with { Outcome = InstallOutcome.Interrupted };

    /// <summary>Whether a try is lasting on this host.</summary>
    [JsonIgnore]
    public bool Runs => Outcome == InstallOutcome.Running;

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}

/// <summary>
/// One tries to stands's record, kept on the host it is tried on.
/// </summary>
public sealed class InstallLog
{
    private const int MaxServer = 64;

    private const int RetriesShown = 2;

    /// <summary>The standing keep.</summary>
    public InstallRecord Record { get; private set; }

    /// <summary>
    /// Maps a step name to its index in steps. It must be cleared together with steps, or the
    /// indexes would point past the list or at another step.
    /// </summary>
    private readonly Dictionary<string, int> places = new();

    private readonly List<string> hides = new();

    private readonly List<InstallRecordStep> steps = new();

    /// <summary>
    /// Takes it clearly that it began.
    /// </summary>
    public InstallLog(InstallKind kind, string hub, string host, string launch, DateTimeOffset began)
        => Record = new InstallRecord { Kind = kind, Hub = hub, Host = host, Launch = launch, Began = began };

    /// <summary>
    /// Holds the same press as something that is not written into what is
    /// kept, from now until a Cancel, also in the words of a Stop after the try ended.
    /// </summary>
    public void Hide(IEnumerable<string> secrets)
    {
        if (Record.Outcome != InstallOutcome.Running)
        {
            return;
        }
        // Strings shorter than 8 characters are never hidden. Secrets given once the try has ended
        // are ignored.
        hides.AddRange(secrets.Where(s => s.Length >= 8));
    }

    /// <summary>
    /// Sets where this tries to stands stands: hub, host and server, each
    /// only if given.
    /// </summary>
    /// <returns>Whether something changed.</returns>
    public bool Place(string? hub = null, string? host = null, string? server = null)
    {
        var previous = Record;
        // Changes go onto a copy made by with, so a Record handed out earlier never changes under
        // its holder, and previous keeps the old values for the comparison below.
        var next = Record with { };
        if (!string.IsNullOrEmpty(hub))
        {
            next.Hub = hub;
        }
        if (!string.IsNullOrEmpty(host))
        {
            next.Host = host;
        }
        if (!string.IsNullOrEmpty(server))
        {
            // A server longer than MaxServer keeps only its first 64 characters.
            next.Server = server.Length <= MaxServer ? server : server[..MaxServer];
        }
        Record = next;
        // Giving the values already held reports no change.
        return next.Hub != previous.Hub
            || next.Host != previous.Host
            || next.Server != previous.Server;
    }

    /// <summary>
    /// Sets down that a named step of this tries to stands has reached the
    /// given state. A new step past <see cref="InstallRecord.MostSteps"/> falls out.
    /// </summary>
    /// <returns>Whether something changed.</returns>
    public bool Note(string name, RecordStepState state, DateTimeOffset at)
    {
        // Running has no end yet.
        var ended = state != RecordStepState.Running ? at : (DateTimeOffset?)null;
        if (!places.TryGetValue(name, out var index))
        {
            // Once MostSteps different names are held, a new name is dropped with no change. Names
            // already held can still change state.
            if (steps.Count >= InstallRecord.MostSteps)
            {
                return false;
            }
            places[name] = steps.Count;
            // The step's Began stays at its first note. Later state changes only set State and
            // Ended.
            steps.Add(new InstallRecordStep(InstallStepIds.Named(name), state, at, ended));
            Commit(Record with { });
            return true;
        }
        // Repeating the same state changes nothing, not even Ended.
        if (steps[index].State == state)
        {
            return false;
        }
        // Going back to Running clears Ended.
        steps[index] = steps[index] with { State = state, Ended = ended };
        Commit(Record with { });
        return true;
    }

    /// <summary>
    /// What a try did is standing done: every step still running is marked
    /// done, and the whole is marked done.
    /// </summary>
    public bool Done(DateTimeOffset at)
    {
        if (Record.Outcome != InstallOutcome.Running)
        {
            return false;
        }
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i].State == RecordStepState.Running)
            {
                // Only running steps are closed at the done time. Failed and finished steps keep
                // their own Ended.
                steps[i] = steps[i] with { State = RecordStepState.Done, Ended = at };
            }
        }
        var next = Record with { };
        next.Outcome = InstallOutcome.Done;
        next.Ended = at;
        Commit(next);
        return true;
    }

    /// <summary>
    /// What a try has met is standing stood.
    /// </summary>
    /// <remarks>
    /// <paramref name="says"/> has what was given to <see cref="Hide"/>
    /// taken out on its way into the keep.
    /// </remarks>
    /// <returns>Whether something changed.</returns>
    public bool Stop(
        InstallStop stop,
        string? says,
        InstallCause? cause = null,
        bool waitsForNetwork = false,
        DateTimeOffset? at = null)
    {
        // Cancelled does not turn into anything.
        if (Record.Outcome == InstallOutcome.Cancelled)
        {
            // A cancelled record is final, and Stop leaves it as it is.
            return false;
        }
        var previous = Record;
        // When at is null, Ended takes the current time, so calling Stop again always reports a
        // change. Only Cancelled blocks this, so Stop can overwrite a Done or Stopped record.
        var next = Record with
        {
            Outcome = InstallOutcome.Stopped,
            Ended = at ?? DateTimeOffset.UtcNow,
            Stop = stop,
            Cause = cause,
            WaitsForNetwork = waitsForNetwork,
            Says = says is null ? null : Kept(says),
        };
        // Hides stays after a Done or Stop, so the words of a later Stop still have the secrets
        // taken out.
        Commit(next);
        return previous.Outcome != next.Outcome
            || previous.Ended != next.Ended
            || previous.Stop != next.Stop
            || previous.Cause != next.Cause
            || previous.WaitsForNetwork != next.WaitsForNetwork
            || previous.Says != next.Says;
    }

    /// <summary>
    /// What a try that did not stand is told for it.
    /// </summary>
    public bool Retry(InstallStop stop, InstallCause? cause)
    {
        if (Record.Outcome != InstallOutcome.Running)
        {
            return false;
        }
        var next = Record with { };
        // A null count means only the first try has run, so the first Retry gives 2.
        next.Tries = (Record.Tries ?? 1) + 1;
        // Only the newest RetriesShown names stay. With [A, B] already kept, retrying for C gives
        // [B, C].
        next.Retried = (Record.Retried ?? Array.Empty<string>()).Append(InstallRetry.Name(stop, cause)).TakeLast(RetriesShown).ToList();
        // A new try starts its steps afresh.
        steps.Clear();
        places.Clear();
        Commit(next);
        return true;
    }

    /// <summary>
    /// A try is quite stopped.
    /// </summary>
    public bool Cancel(DateTimeOffset at)
    {
        if (Record.Outcome != InstallOutcome.Running)
        {
            return false;
        }
        var next = Record with { };
        next.Outcome = InstallOutcome.Cancelled;
        next.Ended = at;
        hides.Clear();
        Commit(next);
        return true;
    }

    private void Commit(InstallRecord next)
    {
        // Record.Steps gets a fresh copy of the live list on every commit, so later Note or Retry
        // calls do not reach records already handed out.
        next.Steps = steps.ToList();
        Record = next;
    }

    /// <summary>
    /// Where a kept word has what is hidden taken out and its length cut off.
    /// </summary>
    private string Kept(string words)
    {
        var kept = words;

        foreach (var secret in hides)
        {
            // Secrets come out before the text is split and joined, so each one is matched as it
            // stood in the raw text.
            kept = kept.Replace(secret, "(not shown)", StringComparison.Ordinal);
        }
        kept = string.Join(" ", ServerCheck.Lines(kept));
        // The cut comes after the secrets are replaced, so it never keeps part of a secret. For
        // example, 450 characters become the first 300.
        return kept.Length <= InstallRecord.SaysLimit ? kept : kept[..InstallRecord.SaysLimit];
    }
}
