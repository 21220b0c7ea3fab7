/*
 * Stores a login or API key in a hub's central vault, either typed by hand or given in answer to
 * an agent's need, then carries the saved secret through its follow-up calls. The constructor
 * fixes the hub and database the form belongs to, and every networked step checks HasContext
 * first. StartAsync must succeed to set Central, the recipient that SaveAsync seals for. SaveAsync
 * checks the name against the hub's list, may ask for a second click, then seals, registers and
 * hands off to ProceedAsync. ProceedAsync records each finished stage in Progress, so
 * TryAgainAsync resumes where it stopped.
 */
using System.Globalization;
using System.Security.Cryptography;
using Valberix.Core;
using Valberix.Owner.Reads;
using Org.BouncyCastle.Crypto;

namespace Valberix.Owner.Vault;

public sealed partial class SecretForm
{
    /// <summary>
    /// Wraps the caller's calls together with the hub and database read at construction. HasContext
    /// later requires calls.Hub and calls.Database to still equal those two fields.
    /// </summary>
    private readonly IVaultCalls calls;
    private readonly ICentralVaultPins pins;
    private readonly VaultSigning signing;
    /// <summary>
    /// Used by HoldsKey together with a check for the typed password, so notes and messages that
    /// look like a key are stopped before sending.
    /// </summary>
    private readonly Func<string, bool> looksLikeKey;
    private readonly Func<string, string> label;
    /// <summary>
    /// Sends the Tell message in ProceedAsync. When it is null, Told stays false and a TellProblem
    /// is set.
    /// </summary>
    private readonly Func<string, string, Task<bool>>? say;
    /// <summary>
    /// Passed to AgeSeal.Seal as its source of random bytes.
    /// </summary>
    private readonly Func<int, byte[]>? random;
    private readonly Uri? hub;
    private readonly string? database;

    /// <summary>
    /// Agents whose access row the user changed by hand. SecretReplaceAccess reads it, with raised
    /// and proposed, to decide which rows keep the user's choice.
    /// </summary>
    private HashSet<string> touched = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled by ShowLevels from SecretReplaceAccess.Rows and emptied by DropLevels. SetAccess
    /// removes an agent once the user edits that agent's row.
    /// </summary>
    private Dictionary<string, SecretGrant> raised = new();
    private LoginSecret login;
    /// <summary>
    /// Grant per agent, started as a copy of the preset. While levels are shown, it holds rows
    /// built from the stored entry's grants instead.
    /// </summary>
    private Dictionary<string, SecretGrant> access;
    /// <summary>
    /// Agents whose row still comes from the preset. SetAccess removes an agent on the first edit.
    /// </summary>
    private HashSet<string> proposed;
    /// <summary>
    /// Reference of the stored secret whose grants are shown. A non-null value means ShowLevels
    /// swapped access, and DropLevels must restore it.
    /// </summary>
    private string? levelsOf;
    private CatalogEntry? levelsEntry;
    /// <summary>
    /// Pending first click of a confirmation. A later SaveAsync that builds an equal record goes
    /// ahead with the save.
    /// </summary>
    private Armed? armed;
    /// <summary>
    /// Reference picked for a new secret before registration. A failed save keeps it, so the next
    /// attempt reuses the same reference. Edit and SetKind clear it.
    /// </summary>
    private string? unconfirmed;
    private Step step;
    /// <summary>
    /// Bumped by StartAsync and by Begin. A StartAsync that returns after another action began sees
    /// a changed turn and drops its result.
    /// </summary>
    private int readTurn;
    /// <summary>
    /// Sent with each decline and kept across retries. It is replaced only after a 409 refusal.
    /// </summary>
    private Guid declineId = Guid.NewGuid();
    private Guid clarifyId = Guid.NewGuid();
    private string note;

    public SecretForm(SecretPreset preset, IVaultCalls calls, ICentralVaultPins pins,
        VaultSigning signing, Func<string, bool> looksLikeKey, Func<string, string> label,
        Func<string, string, Task<bool>>? say = null, Func<int, byte[]>? random = null)
    {
        Preset = preset;
        hub = calls.Hub;
        database = calls.Database;
        // Every later call goes through this wrapper. The hub and database fields record where the
        // form began.
        this.calls = new CallsOfOnePlace(calls.Held(), hub, database);
        this.pins = pins;
        // Signing is bound to the same wrapped calls, so signed replaces and grant changes go to
        // the same place.
        this.signing = signing.On(this.calls);
        this.looksLikeKey = looksLikeKey;
        this.label = label;
        this.say = say;
        this.random = random;
        login = Blank();
        // A key handed over by the preset becomes the password.
        var taken = preset.TakeKey();
        if (taken is not null) { login.Password = taken; }
        // A copy, so SetAccess never edits the preset's own dictionary. Ordinal comparison matches
        // agent names exactly.
        access = new(preset.Give, StringComparer.Ordinal);
        proposed = preset.Give.Keys.ToHashSet(StringComparer.Ordinal);
        note = SecretRequest.OneLine(preset.Note, 200);
        // Provisional. StartAsync sets Form only when it finds a trusted recipient.
        Phase = calls.Features.Contains("central_vault") ? SecretFormPhase.Form : SecretFormPhase.NoVault;
    }

    public SecretPreset Preset { get; }
    public SecretFormPhase Phase { get; private set; }
    public SecretProgress? Progress { get; private set; }
    public string? Message { get; private set; }
    public bool Busy => step != Step.Idle;
    public bool Saving => step == Step.Saving;
    public string? Central { get; private set; }
    public LoginSecret Login => login;
    public IReadOnlyDictionary<string, SecretGrant> Access => access;
    public bool ShowsLevels => levelsOf is not null;
    public bool NoteOpened { get; private set; }

    /// <summary>Whether the form answers an agent's need rather than a secret added by hand.</summary>
    public bool IsRequest => Preset.Need is not null;

    public bool ShowsNote => IsRequest && Preset.Note.Length > 0 && calls.Features.Contains("secret_notes");

    public string Note => note;

    public bool Clarifies => IsRequest && calls.Features.Contains("secret_clarify");

    public IReadOnlyList<string> Holders => calls.Holders;

    public bool Writes => HasContext;

    /// <summary>
    /// Central is only set by StartAsync. VaultProblem is not part of this check; SaveAsync checks
    /// it later.
    /// </summary>
    public bool CanSave => !Busy && Central is not null && login.Problem is null && HasContext;

    /// <summary>
    /// The By of the listed need whose Id matches the preset's. It is null once that need is gone
    /// from calls.Needs.
    /// </summary>
    public string? Asker => Preset.Need is { } id
        ? calls.Needs.FirstOrDefault(n => n.Id == id)?.By
        : null;

    /// <summary>
    /// After a save, a warned grant or an answer note counts as a warning. Before a save, null is
    /// passed as the done state.
    /// </summary>
    public KeySaveLook? Look => Progress is { } p
        ? KeySaveLooks.Of(p.IsDone, p.Given.Any(g => g.Warning) || p.AnswerNote is not null, Busy, Saving)
        : KeySaveLooks.Of(null, false, Busy, Saving);

    public event Action? Changed;
    /// <summary>
    /// Receives the saved login reference after a fully finished save that had a Tell. Receives
    /// null after a decline or a clarify.
    /// </summary>
    public event Action<string?>? Done;

    /// <summary>
    /// A title change disarms any pending confirmation and returns access to the user's own rows,
    /// because both were tied to the old name.
    /// </summary>
    public void Edit(Action<LoginSecret> change)
    {
        if (Busy) { return; }
        var was = login.Title;
        change(login);
        // Any edit drops the pending reference, so the next save picks a fresh one.
        unconfirmed = null;
        if (login.Title != was) { armed = null; DropLevels(); }
        Notify();
    }

    /// <summary>
    /// Wipes the old login's strings and starts an empty login with only the kind set. Unlike
    /// Blank(), nothing is filled from the preset.
    /// </summary>
    public void SetKind(SecretKind kind)
    {
        if (Busy || login.Kind == kind) { return; }
        Blank(login);
        login = new LoginSecret { Kind = kind };
        armed = null;
        unconfirmed = null;
        Message = null;
        DropLevels();
        Notify();
    }

    /// <summary>
    /// A null grant removes the agent's row. The agent then counts as touched and leaves proposed
    /// and raised, so later level swaps keep this choice.
    /// </summary>
    public void SetAccess(string agent, SecretGrant? grant)
    {
        if (Busy) { return; }
        if (grant is { } chosen) { access[agent] = chosen; }
        else { access.Remove(agent); }
        touched.Add(agent);
        proposed.Remove(agent);
        raised.Remove(agent);
        Notify();
    }

    public void SetNote(string words)
    {
        if (Busy) { return; }
        // Example: the note holds 200 text elements and the user types one more. The new text is
        // exactly one element longer and the old note fits, so the old note stays. Pasting text
        // that runs past 200 is cut instead.
        if (SecretRequest.NoteLength(words) > 200)
        {
            note = new StringInfo(words).LengthInTextElements == new StringInfo(note).LengthInTextElements + 1
                && SecretRequest.NoteLength(note) <= 200
                ? note
                : SecretRequest.Cut(words, 200, note: true);
        }
        else { note = words; }
        // Clears only the message SaveAsync set for a key-like note, and only once the note no
        // longer looks like a key.
        if (Message == "The note looks like it holds a key. A note is never a key." && !HoldsKey(note)) { Message = null; }
        Notify();
    }

    public async Task StartAsync()
    {
        if (Phase == SecretFormPhase.Saved || Busy) { return; }

        // The captured turn. Begin or another StartAsync bumps readTurn while this call awaits.
        var turn = ++readTurn;
        string? recipient = null;
        string? fleet = null;
        VaultReading? read = null;
        if (HasContext)
        {
            try
            {
                if (calls.Features.Contains("central_vault"))
                {
                    read = await VaultRoutes.ReadingAsync(calls);
                    fleet = read?.FleetId;
                }
                // The pinned recipient for this hub and fleet is kept only if the reading trusts
                // it. A failed call or bad data leaves no recipient, so the form goes to NoVault.
                if (calls.Features.Contains("central_vault") && hub is not null && read is not null && fleet is not null)
                {
                    recipient = read.Trusted(pins.Recipient(hub, fleet));
                }
            }
            catch (Exception e) when (IsCallFailure(e) || e is InvalidDataException)
            { recipient = null; }
        }

        // Drops the result if a save finished, an action began, or a newer StartAsync ran in the
        // meantime.
        if (Phase == SecretFormPhase.Saved || Busy || turn != readTurn) { return; }

        Central = recipient;
        Phase = recipient is not null ? SecretFormPhase.Form : SecretFormPhase.NoVault;
        Notify();
    }

    /// <summary>
    /// Lists stored secrets that could answer the need: same API-key flag and a name Asked.Fits
    /// accepts, ordered by reference. The list is empty when replacing, without a live need or
    /// context, or when the call fails.
    /// </summary>
    public async Task<IReadOnlyList<(string Reference, CatalogEntry Entry)>> FitsAsync()
    {
        if (Preset.Replace is not null || Asked is not { } asked || !HasContext)
        { return Array.Empty<(string, CatalogEntry)>(); }
        try
        {
            var (_, team) = await VaultRoutes.TeamAsync(calls);
            return (team ?? new())
                .Where(e => e.Value.IsApiKey == (asked.Kind == SecretKind.ApiKey) && asked.Fits(e.Value.Name))
                .OrderBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => (e.Key, e.Value))
                .ToList();
        }
        catch (Exception e) when (IsCallFailure(e)) { return Array.Empty<(string, CatalogEntry)>(); }
    }

    public async Task SaveAsync()
    {
        if (Busy) { return; }
        Message = null;
        // Checks run before any call, in this order: field problems, a key-like note (which also
        // opens the note), context, then recipient.
        if ((login.Problem ?? login.VaultProblem) is { } wrong) { Say(wrong); return; }
        if (ShowsNote && HoldsKey(NoteWords))
        {
            NoteOpened = true;
            Say("The note looks like it holds a key. A note is never a key.");
            return;
        }
        if (!HasContext) { Say("No current status of this hub. Nothing was sent."); return; }
        if (Central is not { } recipient) { Phase = SecretFormPhase.NoVault; Notify(); return; }

        // Busy holds from here on, so edits are refused. The finally End returns the step to Idle
        // on every path.
        Begin(Step.Checking);
        try
        {
            var agents = Chosen();
            (string Reference, CatalogEntry Entry)? replacing = null;
            try
            {
                var (_, team) = await VaultRoutes.TeamAsync(calls);
                if (team is null) { Message = "This hub has no list of secrets. Nothing was sent."; return; }
                var name = login.Title;
                // A key can be replaced only if the hub offers secret_replace and signing is
                // available.
                var replaceable = calls.Features.Contains("secret_replace") && signing.Offered;
                if (Preset.Replace is { } stored)
                {
                    // The value changes alone: the recipient seals it again, nothing else on the hub moves.
                    var (plan, entry) = SecretValueReplace.Plan(stored, Preset.Env, team, replaceable);
                    if (plan == ReplacePlan.Gone) { Message = "This secret is no longer in the list."; return; }
                    if (entry is null) { Message = VaultWords.NotYet(name); return; }
                    replacing = (stored, entry);
                    // A value replace changes no grants, so none are sent.
                    agents = Array.Empty<SaveGrant>();
                }
                else if (SecretNameHeld.Of(name, login.Kind, team, unconfirmed) is var held and not SecretNameHeld.None)
                {
                    // Twice refuses the save outright. Second asks for a second click. Key
                    // replaces a stored key, and only when replace is offered and
                    // stealable.HasStore is false.
                    if (held is SecretNameHeld.Twice) { DropLevels(); Message = VaultWords.Twice(name); return; }
                    // Records compare by value, so this compares titles. The first click arms the
                    // record and explains; a second click with the same title falls through to the
                    // save.
                    if (held is SecretNameHeld.Second) { if (armed != new Armed.Second(name)) { armed = new Armed.Second(name); Message = VaultWords.Second(name); return; } }
                    else if (held is SecretNameHeld.Key(var reference, var stealable))
                    {
                        if (!replaceable || stealable.HasStore) { Message = VaultWords.NotYet(name); return; }
                        // Both the armed reference and the shown levels must match. The first pass
                        // shows the entry's current grants so the user sees what the replace
                        // changes.
                        if (armed != new Armed.Replace(name, reference) || levelsOf != reference)
                        { armed = new Armed.Replace(name, reference); Message = VaultWords.Replaces(name); ShowLevels(reference, stealable); return; }
                        replacing = (reference, stealable);
                        // Grants become the changes between the stored entry's grants and the rows
                        // the user now sees, plus the door grant.
                        agents = [.. Changes(stealable), .. DoorGrant()];
                    }
                }
                else if (levelsOf is not null)
                {
                    // The name is free again, so rows shown for another entry are dropped and
                    // grants are recomputed from the user's own rows.
                    DropLevels();
                    agents = Chosen();
                }
                // New secrets stop at 256 entries. A replace adds no entry, so it skips the cap.
                if (replacing is null && team.Count >= 256)
                {
                    Message = VaultWords.Full(256.ToString(CultureInfo.InvariantCulture));
                    return;
                }
            }
            catch (Exception e) when (IsCallFailure(e))
            { Message = VaultWords.NoAnswerForSave(Why(e)); return; }

            step = Step.Saving;
            Notify();
            // Title, kind and variable are captured as they stand once saving begins.
            var (savedLogin, savedKind, savedVariable) = (login.Title, login.Kind, login.Variable);
            await SaveCentralAsync(recipient, savedLogin, savedKind, savedVariable, agents, replacing);
        }
        finally { End(); }
    }

    /// <summary>
    /// Seals the value, registers it under a reference, and only on success clears the form and
    /// starts ProceedAsync. Any failure sets Message and returns with the form still filled. A 503
    /// refusal instead drops Central and goes to NoVault. The plain value bytes are zeroed
    /// whichever way the block is left.
    /// </summary>
    private async Task SaveCentralAsync(string recipient, string title, SecretKind kind,
        string variable, IReadOnlyList<SaveGrant> grants, (string Reference, CatalogEntry Entry)? replacing)
    {
        byte[] value;
        // A value that cannot travel never sends: no sealed copy, no empty secret, nothing signed.
        try { value = Preset.Replace is not null ? SecretValueReplace.Value(login) : login.Value(); }
        catch (InvalidOperationException) { Message = "This secret cannot be sent. Nothing was sent."; return; }
        (string Signer, string Signature)? signed = null;
        string sealedCopy;
        string reference;
        try
        {
            try { sealedCopy = AgeSeal.Seal(value, recipient, random); }
            catch (Exception e) when (e is SealException or CryptographicException)
            { Message = "Valberix could not seal it for the vault. Nothing was sent."; return; }
            // A replace keeps the stored reference. Otherwise a reference left by a failed attempt
            // is reused before a new one is made.
            reference = replacing?.Reference ?? unconfirmed ?? VaultIds.NewReference();
            if (replacing is not null)
            {
                // Always signed: the hub honours a replace this way or not at all.
                try { signed = await signing.ReplaceAsync(reference, sealedCopy); }
                catch (Exception e) when (IsCallFailure(e))
                { Message = VaultWords.NothingSent(Why(e)); return; }
                // The signing await may outlast the context, so it is checked again before
                // anything is registered.
                if (!HasContext) { Message = "No current status of this hub. Nothing was sent."; return; }
            }
            else { unconfirmed = reference; }
            try
            {
                // Title and variable come from the stored entry when replacing. An address is
                // computed only for a new secret.
                await RegisterAsync(calls, reference, replacing?.Entry.Title ?? title, kind,
                    replacing is { } replaced ? replaced.Entry.Env : variable,
                    replacing is null ? VaultRoutes.AddressFor(login, calls.Features) : null, value);
            }
            catch (HubException e) when (e.Kind == HubErrorKind.Refusal && e.Status == 503)
            { Central = null; Phase = SecretFormPhase.NoVault; return; }
            catch (Exception e) when (IsCallFailure(e))
            {
                Message = Preset.Replace is not null
                    ? VaultWords.CannotChange(Why(e))
                    : VaultWords.NotRegistered(Why(e));
                return;
            }
        }
        finally { CryptographicOperations.ZeroMemory(value); }
        // Reached only after registration succeeded. The fields are wiped and no reference stays
        // pending.
        Clear();
        unconfirmed = null;
        var need = Preset.Need;
        var taken = replacing?.Reference;
        // Computed from the own need, the replaced reference and the listed needs, then handed to
        // Progress.
        var remaining = SecretValueReplace.Answers(need, taken, calls.Needs);
        Progress = new SecretProgress(reference, title, kind, grants, Preset.Need, remaining,
            ShowsNote ? NoteWords : null, Preset.Tell, sealedCopy, signed);
        Phase = SecretFormPhase.Saved;
        Notify();
        // Saved is set before the follow-up, so a failed follow-up leaves Progress in place for
        // TryAgainAsync.
        await ProceedAsync();
    }

    /// <summary>
    /// Fetches the salts for this reference, fingerprints the plain value with them, and adds the
    /// entry. Each call sends a new Guid.
    /// </summary>
    internal static async Task RegisterAsync(IVaultCalls calls, string reference, string title,
        SecretKind kind, string variable, string? address, byte[] value)
    {
        var salts = await VaultRoutes.SaltsAsync(calls, reference);
        await VaultRoutes.AddAsync(calls, reference, title, kind, variable, address,
            SecretFingerprint.Of(value, salts), Guid.NewGuid());
    }

    /// <summary>
    /// Answers the need with a secret already in the vault. Nothing is sealed, so Progress has no
    /// sealed copy and ProceedAsync starts at the grants.
    /// </summary>
    public async Task AnswerWithAsync(string reference, CatalogEntry entry)
    {
        if (Busy) { return; }
        Begin(Step.Checking);
        try
        {
            var kind = entry.IsApiKey ? SecretKind.ApiKey : SecretKind.Login;
            IReadOnlyList<SaveGrant> grants;
            if (levelsOf == reference)
            {
                // Grants are compared against the freshest entry available: one read now, else the
                // one seen when levels were shown, else the one passed in.
                var current = levelsEntry ?? entry;
                if (HasContext)
                {
                    try
                    {
                        var (_, team) = await VaultRoutes.TeamAsync(calls);
                        if (team?.GetValueOrDefault(reference) is { } fresh) { current = fresh; }
                    }
                    catch (Exception e) when (IsCallFailure(e)) { }
                }
                grants = [.. Changes(current), .. DoorGrant()];
            }
            else
            {
                // Otherwise the user's own rows are used, restored from any level swap. A login
                // always grants Use.
                var rows = levelsOf is null
                    ? access
                    : SecretReplaceAccess.Own(access, calls.Holders, touched, raised, Preset.Give, proposed);
                grants = [.. calls.Holders.Where(rows.ContainsKey)
                    .Select(a => new SaveGrant(a, kind == SecretKind.Login ? SecretGrant.Use : rows[a])), .. DoorGrant()];
            }
            // The note goes only if the need's request accepts it for this entry.
            var withNote = ShowsNote && (Asked?.NoteGoes(entry) ?? false);
            if (withNote && HoldsKey(NoteWords))
            {
                NoteOpened = true;
                Message = "The note looks like it holds a key. A note is never a key.";
                return;
            }
            step = Step.Saving;
            Clear();
            Progress = new SecretProgress(reference, entry.Name, kind, grants, Preset.Need, null,
                withNote ? NoteWords : null, null, null, null);
            Phase = SecretFormPhase.Saved;
            Notify();
            await ProceedAsync();
        }
        finally { End(); }
    }

    public async Task TryAgainAsync()
    {
        if (Busy || Progress is null) { return; }
        if (!HasContext) { Say("No current status of this hub. Try again when it answers."); return; }
        Begin(Step.Retrying);
        try { await ProceedAsync(); }
        finally { End(); }
    }

    public async Task DeclineAsync()
    {
        // Does nothing without a need or context. Success clears the form, refreshes the calls and
        // raises Done with null.
        if (Busy || Preset.Need is not { } need || !HasContext) { return; }
        Begin(Step.Declining);
        try
        {
            await VaultRoutes.DeclineAsync(calls, need, declineId);
            Clear();
            await calls.RefreshAsync();
            Done?.Invoke(null);
        }
        catch (Exception e) when (IsCallFailure(e))
        {
            // Retries after other failures send the same id again.
            if (e is HubException { Kind: HubErrorKind.Refusal, Status: 409 }) { declineId = Guid.NewGuid(); }
            Message = VaultWords.NotDeclined(Why(e));
        }
        finally { End(); }
    }

    public async Task<bool> ClarifyAsync(string text)
    {
        // Text is trimmed first. Empty text or more than 2000 code points returns false without a
        // message.
        var said = FoundationText.Trim(text);
        if (Busy || Preset.Need is not { } need || !Clarifies || !HasContext
            || said.Length == 0 || SecretRequest.CodePoints(said) > 2000)
        { return false; }
        if (HoldsKey(said)) { Say("That looks like a key. Never send a key in a message."); return false; }
        Begin(Step.Clarifying);
        try
        {
            await VaultRoutes.ClarifyAsync(calls, need, said, clarifyId);
            Clear();
            await calls.RefreshAsync();
            Done?.Invoke(null);
            return true;
        }
        catch (Exception e) when (IsCallFailure(e))
        {
            if (e is HubException { Kind: HubErrorKind.Refusal, Status: 409 }) { clarifyId = Guid.NewGuid(); }
            Message = VaultWords.NotClarified(Why(e));
            return false;
        }
        finally { End(); }
    }

    /// <summary>
    /// Clears the message ClarifyAsync set for key-like text once the typed words no longer look
    /// like a key.
    /// </summary>
    public void WordsChanged(string words)
    {
        if (Message == "That looks like a key. Never send a key in a message." && !HoldsKey(words))
        { Message = null; Notify(); }
    }

    public bool HoldsKeyIn(string words) => HoldsKey(words);

    public void Close() { Clear(); Notify(); }

    /// <summary>
    /// Runs the follow-up stages in order: intake, grants, answers, tell, refresh. Each stage
    /// records its finished work in Progress, so a rerun skips it. An intake failure returns before
    /// any grant is tried.
    /// </summary>
    private async Task ProceedAsync()
    {
        var progress = Progress;
        if (progress is null) { return; }
        if (!HasContext) { Say("No current status of this hub. Try again when it answers."); return; }
        Message = null;
        Notify();

        if (progress.SealedCopy is { } sealedCopy)
        {
            try
            {
                // SealedCopy is cleared only after intake succeeds, so a retry sends it again.
                await VaultRoutes.IntakeAsync(calls, progress.Login, sealedCopy, progress.Signed, Guid.NewGuid());
                progress.SealedCopy = null;
                progress.SealedProblem = null;
                Notify();
            }
            catch (Exception e) when (IsCallFailure(e)) { progress.SealedProblem = Why(e); return; }
        }

        // A failed grant gets a warning and the loop goes on. Only Done grants are skipped on the
        // next run.
        foreach (var grant in progress.Grants.Where(g => !g.Done))
        {
            // Context is checked again before each call, since an earlier await may have outlasted
            // it.
            if (!HasContext) { Message = "No current status of this hub. Try again when it answers."; return; }
            try
            {
                var receipt = await SecretAccess.ChangeAsync(calls, signing, progress.Login, grant.Agent,
                    label(grant.Agent), grant.Grant);
                (grant.Note, grant.Warning) = NoteOf(receipt, progress.Title);
                grant.Done = true;
            }
            catch (Exception e) when (IsCallFailure(e))
            {
                // Example: a failed removal, where Grant is null, reads "Not taken back." followed
                // by the reason from Why.
                grant.Note = (grant.Grant is null ? "Not taken back." : "Not given.") + " " + Why(e);
                grant.Warning = true;
            }
            Notify();
        }

        if (!progress.Answered)
        {
            // Reset on each run. The loop keeps only the first failure's reason and still tries
            // the remaining needs.
            progress.AnswerProblem = null;
            // ToList takes the pending needs before the loop adds to AnsweredNeeds.
            foreach (var need in progress.Needs.Where(n => !progress.AnsweredNeeds.Contains(n)).ToList())
            {
                if (!HasContext) { Message = "No current status of this hub. Try again when it answers."; return; }
                // Only the form's own need carries the note.
                var own = need == progress.Need;
                try
                {
                    await VaultRoutes.AnswerAsync(calls, need, progress.Login, own ? progress.Note : null, progress.AnswerIds[need]);
                    progress.AnsweredNeeds.Add(need);
                }
                catch (HubException e) when (e.Kind == HubErrorKind.Refusal && e.Status == 409 && e.Code == "request_answered")
                {
                    // A request that already had an answer counts as answered. Only the own need
                    // gets a note about it.
                    progress.AnsweredNeeds.Add(need);
                    if (own) { progress.AnswerNote = "It had an answer already."; }
                }
                catch (Exception e) when (IsCallFailure(e))
                { progress.AnswerProblem ??= Why(e); }
            }
            Notify();
        }

        // Skipped once Told is true, so a retry does not send the message twice.
        if (progress is { Tell: { } telling, Told: false } && HasContext)
        {
            progress.Told = say is not null && await say(telling, Telling(progress));
            progress.TellProblem = progress.Told ? null : "Valberix could not send the message now. Try again.";
            Notify();
        }

        if (HasContext) { await calls.RefreshAsync(); }

        // Done fires only when Progress is done, a Tell was set and no grant carries a warning.
        // Otherwise the form stays on the saved view.
        if (progress is { IsDone: true, Tell: not null } && !progress.Given.Any(g => g.Warning))
        { Done?.Invoke(progress.Login); }
    }

    internal static string Telling(SecretProgress progress)
    {
        var facts = new List<string>
        {
            progress.Replaces
                ? "I replaced the value of the API key " + progress.Title + " in the vault. The agents that hold it keep it."
                : "I saved " + (progress.Kind == SecretKind.ApiKey ? "the API key" : "the login") + " "
                    + progress.Title + " in the vault, as " + progress.Login + ".",
        };
        var given = progress.Given.Where(g => g.Warning is false)
            .Select(g => g.Agent + " " + (g.Grant == SecretGrant.Read
                ? "reads it as $" + progress.Title : "uses it through its vault"))
            .ToList();
        // Three agents join as "A …, B … and C …". With no agent listed, a replace adds no second
        // sentence.
        if (given.Count > 0) { facts.Add((given.Count == 1 ? given[0] : string.Join(", ", given.SkipLast(1)) + " and " + given[^1]) + "."); }
        else if (!progress.Replaces) { facts.Add("No agent holds it yet."); }
        return string.Join(" ", facts);
    }

    // A read that did not land says what to do about it; "the next start" with nothing behind it reads as done.
    private (string? Note, bool Warning) NoteOf(GrantReceipt receipt, string title)
    {
        var name = label(receipt.Agent);
        // A vault receipt whose After is not "broker" is a warning that lists the missing access
        // reasons. A broker receipt says the agent uses the vault.
        if (receipt.Vault is { } vault)
        { return vault.After != "broker" ? (VaultWords.NoVaultAccess(name, string.Join(" ", vault.Missing.Select(VaultWords.AccessReason))), true)
            : (VaultWords.UsesVault(name), false); }
        // Without a vault part, only a changed Read grant gets a note.
        return receipt is { Grant: SecretGrant.Read, Changed: true }
            ? (VaultWords.ReadsFromNextStart(name, title), false) : (null, false);
    }

    public static bool IsOffered(IReadOnlyList<string> features)
        => features.Contains("secrets") && features.Contains("secret_grants");

    /// <summary>
    /// True only while the wrapped calls still report the hub and database seen at construction,
    /// writes are allowed now, and both secret features are offered.
    /// </summary>
    private bool HasContext => hub is not null && database is not null && calls.Hub == hub
        && calls.Database == database && calls.WritesNow && IsOffered(calls.Features);

    private SecretRequest? Asked => Preset.Need is { } id
        && calls.Needs.FirstOrDefault(n => n.Id == id) is { } need ? SecretRequest.Of(need) : null;

    private string NoteWords => SecretRequest.OneLine(note, 200);

    /// <summary>
    /// Also catches words that contain the password typed in this form.
    /// </summary>
    private bool HoldsKey(string words) => looksLikeKey(words) || SecretRequest.Holds(login.Password, words);

    /// <summary>
    /// Follows the order of calls.Holders and skips agents without a row. A login grants Use
    /// whatever the row says, and the door grant comes last.
    /// </summary>
    private IReadOnlyList<SaveGrant> Chosen()
    {
        var agents = calls.Holders.Where(access.ContainsKey)
            .Select(a => new SaveGrant(a, login.Kind == SecretKind.Login ? SecretGrant.Use : access[a])).ToList();
        agents.AddRange(DoorGrant());
        return agents;
    }

    /// <summary>
    /// Only for a request whose access holds a "door" row, and always as Use.
    /// </summary>
    private IEnumerable<SaveGrant> DoorGrant()
        => IsRequest && access.ContainsKey("door")
            ? new[] { new SaveGrant("door", SecretGrant.Use) } : Array.Empty<SaveGrant>();

    private IEnumerable<SaveGrant> Changes(CatalogEntry entry)
        => SecretReplaceAccess.Changes(entry.Grants, calls.Holders, access, touched, proposed, raised)
            .Select(c => new SaveGrant(c.Item1, c.Item2));

    /// <summary>
    /// Restores any earlier swap first, then replaces access, touched and raised with rows built
    /// from the entry's grants.
    /// </summary>
    private void ShowLevels(string reference, CatalogEntry entry)
    {
        DropLevels();
        (access, touched, raised) = SecretReplaceAccess.Rows(entry.Grants, calls.Holders, access, touched, proposed);
        levelsOf = reference;
        levelsEntry = entry;
    }

    private void DropLevels()
    {
        if (levelsOf is null) { return; }
        // Rebuilds the user's own rows from the swapped rows and the tracking sets before they are
        // reset.
        access = SecretReplaceAccess.Own(access, calls.Holders, touched, raised, Preset.Give, proposed);
        raised = new();
        levelsOf = null;
        levelsEntry = null;
    }

    /// <summary>
    /// A new login filled from the preset, used at start and after every Clear.
    /// </summary>
    private LoginSecret Blank() => new()
    {
        Kind = Preset.Kind,
        Env = Preset.Env,
        Url = Preset.Url,
        // A key carries no account.
        Username = Preset.Kind == SecretKind.Login ? Preset.Account : "",
    };

    /// <summary>
    /// Wipes the current login's strings before replacing it, and drops any pending confirmation.
    /// </summary>
    private void Clear()
    {
        Blank(login);
        login = Blank();
        armed = null;
    }

    /// <summary>
    /// Bumping readTurn makes a StartAsync that is still waiting discard its reading.
    /// </summary>
    private void Begin(Step next)
    {
        step = next;
        ++readTurn;
        Message = null;
        Notify();
    }

    private void End() { step = Step.Idle; Notify(); }

    /// <summary>
    /// Overwrites the strings on the old object, so any holder of that LoginSecret sees it empty.
    /// </summary>
    private static void Blank(LoginSecret old)
    {
        old.Password = "";
        old.Totp = "";
        old.Username = "";
        old.Url = "";
        old.Env = "";
    }

    private void Say(string words) { Message = words; Notify(); }

    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// Only these types are treated as a failed call and turned into a message. Any other exception
    /// passes the filters and propagates.
    /// </summary>
    private static bool IsCallFailure(Exception e) => e is HubException or SignStop or CryptographicException
        or OperationCanceledException or InvalidOperationException or ArgumentException
        or IOException or UnauthorizedAccessException;

    /// <summary>
    /// SignStop gives its own message, a refusal with hub words gives their sentence, any other
    /// HubException gives its message, and everything else gets a fixed line.
    /// </summary>
    private static string Why(Exception error) => error is SignStop s ? s.Message
        : error is HubException { Kind: HubErrorKind.Refusal, HubWords: { Length: > 0 } } api ? HubException.Sentence(api.HubWords)
        : error is HubException ? error.Message
        : "The hub did not answer.";

    private enum Step { Idle, Checking, Saving, Retrying, Declining, Clarifying }

    // Replacing a secret already in the vault goes in two steps: one warning, then the click that means it.
    private abstract record Armed
    {
        /// <summary>
        /// A new Second with the same title equals the armed one, which is what lets the second
        /// click through.
        /// </summary>
        public sealed record Second(string Title) : Armed;
        public sealed record Replace(string Title, string Reference) : Armed;
    }
}
