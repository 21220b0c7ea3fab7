using System.Buffers;
using Valberix.Core;

namespace Valberix.Owner.Vault;

/// <summary>A secret the agent asks its owner for: an API key by variable,
/// or a login by site.</summary>
public sealed record SecretRequest(
    SecretKind Kind, string? Env = null, string? Site = null, IReadOnlyDictionary<string, SecretGrant>? Give = null,
    string? Saved = null, string? Note = null, string? Account = null, string? Replaces = null,
    bool GivesNoForm = false)
{
    public const int NoteMost = 200;

    public const int AccountMost = 100;

    public const int ClarifyMost = 2000;

    /// <summary>The proposed grants, empty when the request gives none.</summary>
    public IReadOnlyDictionary<string, SecretGrant> Proposal => Give ?? new Dictionary<string, SecretGrant>();

    public static SecretRequest? Of(OwnerNeed need)
    {
        // Only an object-valued RawSecret on a need that asks for a secret is read. Anything else
        // gives null.
        if (need is not { AsksForSecret: true, RawSecret: { ValueKind: System.Text.Json.JsonValueKind.Object } raw }) return null;
        return Read(raw);
    }

    /// <summary>The need's secret object, trusting nothing: a kind other than "login" is an API key;
    /// the variable, site, saved login, note, account and replaced login are kept only in their
    /// shapes; a give map with a value that is no text gives nothing, and a word other than use or
    /// read is dropped alone.</summary>
    private static SecretRequest? Read(System.Text.Json.JsonElement raw)
    {
        var kind = Lossy.Text(raw, "kind") == "login" ? SecretKind.Login : SecretKind.ApiKey;
        var env = Lossy.Text(raw, "env") is { } e && System.Text.RegularExpressions.Regex.IsMatch(e, @"\A[A-Z][A-Z0-9_]{0,59}\z") ? e : null;
        var site = Lossy.Text(raw, "site") is { } s && WebAddress.Parse(s) is { Scheme: "https" or "http", HasUser: false, AsciiHost.Length: > 0 } ? s : null;
        Dictionary<string, SecretGrant>? give = null;
        if (Lossy.Field(raw, "give") is { ValueKind: System.Text.Json.JsonValueKind.Object } g
            && g.EnumerateObject().All(p => p.Value.ValueKind == System.Text.Json.JsonValueKind.String))
        {
            give = new(StringComparer.Ordinal);
            foreach (var p in g.EnumerateObject())
                if (SecretGrants.Of(p.Value.GetString()!) is { } grant) give[p.Name] = grant;
        }
        var saved = Lossy.Text(raw, "saved") is { } v && VaultIds.IsReference(v) ? v : null;
        var note = Lossy.Text(raw, "note") is { } n ? Line(n, NoteMost) : null;
        var account = Lossy.Text(raw, "account") is { } a ? Line(a, AccountMost) : null;
        var replaces = Lossy.Text(raw, "replaces") is { } r && VaultIds.IsReference(r) ? r : null;
        return new SecretRequest(kind, env, site, give, saved, note, account, replaces, Lossy.True(raw, "gives_no_form"));
    }

    private static string? Line(string text, int most)
    {
        string trimmed = FoundationText.TrimBlanks(text);
        // Null when the trimmed text is empty, contains any line break, or runs past the limit in
        // note length.
        return trimmed.Length > 0 && NoteLength(trimmed) <= most && !trimmed.Any(FoundationText.IsNewline) ? trimmed : null;
    }

    /// <summary>Length in code points.</summary>
    public static int CodePoints(string text) => text.EnumerateRunes().Count();

    /// <summary>Length in visible characters, not code units: a decomposed
    /// word is no longer than its precomposed form, and <c>à</c> is one
    /// thing to the person who reads it.</summary>
    public static int NoteLength(string text) => CodePoints(Normal(text, System.Text.NormalizationForm.FormKC));

    /// <summary>The text on one line: its line breaks joined by a space,
    /// then cut to <paramref name="most"/> characters of note length.</summary>
    public static string OneLine(string text, int most) =>
        FoundationText.TrimBlanks(Cut(FoundationText.TrimBlanks(string.Join(' ', text.Split(new[] { '\n', '\v', '\f', '\r', '\u0085', '\u2028', '\u2029' }, StringSplitOptions.RemoveEmptyEntries))), most, true));

    /// <summary>Ends a label at <paramref name="most"/> characters without
    /// leaving a detached mark or half an emoji behind, and without
    /// splitting a grapheme that happens to be two code units.</summary>
    public static string Cut(string text, int most, bool note = false)
    {
        int length = 0, end = 0;
        System.Globalization.TextElementEnumerator elements = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            string element = elements.GetTextElement();
            length += note ? NoteLength(element) : CodePoints(element);
            if (length > most) break;
            // end marks the code unit just past the last whole element, so the cut never falls
            // inside a grapheme. Once one element overflows, no later, shorter one is taken.
            end = elements.ElementIndex + element.Length;
        }
        // A most of zero or less gives the empty string.
        return text[..end];
    }

    /// <summary>Whether a name holds an answer: only a whole span of words,
    /// so a hostname never vouches for a path or query after it.</summary>
    public static bool Holds(string value, string words)
    {
        // Only the value is trimmed. Both sides go to FormC so that composed and decomposed
        // spellings meet in the ordinal search.
        value = Normal(FoundationText.Trim(value), System.Text.NormalizationForm.FormC);
        words = Normal(words, System.Text.NormalizationForm.FormC);
        System.Globalization.StringInfo valueInfo = new(value);
        // Values shorter than eight text elements never hold, even when they appear as a whole
        // word.
        if (valueInfo.LengthInTextElements < 8) return false;
        // Every occurrence is tried, stepping one code unit past the last start, so a walled match
        // does not hide a later free one. For example, "example.com" inside "myexample.com
        // example.com" fails at the first match, because 'y' precedes it, and holds at the second.
        for (int found = words.IndexOf(value, StringComparison.Ordinal); found >= 0; found = words.IndexOf(value, found + 1, StringComparison.Ordinal))
        {
            // Only a letter or number before the match walls it in, so '/', '.', '@' or a space
            // all count as a boundary. A lone surrogate fails to decode and walls nothing.
            bool walled = found > 0 && System.Text.Rune.DecodeLastFromUtf16(words.AsSpan(0, found), out System.Text.Rune before, out _) == OperationStatus.Done && (System.Text.Rune.IsLetter(before) || System.Text.Rune.IsNumber(before));
            int cut = found + value.Length;
            // This is the same test on the rune after the match, decoded whole so that a letter
            // outside the BMP still counts.
            bool ended = cut < words.Length && System.Text.Rune.DecodeFromUtf16(words.AsSpan(cut), out System.Text.Rune after, out _) == OperationStatus.Done && (System.Text.Rune.IsLetter(after) || System.Text.Rune.IsNumber(after));
            if (!walled && !ended) return true;
        }
        return false;
    }

    private static string Normal(string text, System.Text.NormalizationForm form)
    {
        try
        {
            return text.Normalize(form);
        }
        catch (ArgumentException)
        {
            // Normalize throws ArgumentException on ill-formed text such as a lone surrogate. The
            // text is then used as it stands.
            return text;
        }
    }

    /// <summary>Whether the request's note has a place: the entry has no
    /// note yet, and its title names the request's account, if it has one.</summary>
    public bool NoteGoes(CatalogEntry entry)
    {
        // An entry that already has a note never takes the request's note.
        if (Note is null || !string.IsNullOrEmpty(entry.Note)) return false;
        if (string.IsNullOrEmpty(Account)) return true;
        // Only the text after the first " · " is compared, trimmed and ignoring case. "github.com
        // · Mine" fits the account "mine".
        int at = entry.Title.IndexOf(" · ", StringComparison.Ordinal);
        return at >= 0 && string.Equals(FoundationText.TrimBlanks(entry.Title[(at + 3)..]), Account, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the entry title belongs to this request: the exact
    /// name for a provider key, the hostname plus the segment, because
    /// `github.com · mine` and `gitlab.com · mine` are different services
    /// behind one label. With no hostname to check against, any title
    /// with the separator fits.</summary>
    public bool Fits(string title) =>
        Kind == SecretKind.ApiKey
            ? Env is not null && title == Env
            : Site is null || WebAddress.Parse(Site)?.Host?.ToLowerInvariant() is not { } host ? title.Contains(" · ", StringComparison.Ordinal)
            : title.StartsWith(host + " · ", StringComparison.Ordinal);
}

/// <summary>What a suggestion offers to save, adopt or replace, for one
/// named entry: the request's kind, host or variable, as editable content.</summary>
public sealed class SecretPreset
{
    /// <summary>The answer key, handed out once.</summary>
    private string? key;

    /// <summary>The decision this preset came from.</summary>
    public long? Need { get; init; }

    /// <summary>The decision restated about a name already in the Vault.</summary>
    public string? Tell { get; init; }

    /// <summary>
    /// The key can only be set here. It is read back once, through TakeKey.
    /// </summary>
    public string? Key { init => key = value; }

    public SecretKind Kind { get; init; } = SecretKind.ApiKey;

    public string Env { get; init; } = "";

    public string Url { get; init; } = "";

    public IReadOnlyDictionary<string, SecretGrant> Give { get; init; } = new Dictionary<string, SecretGrant>();

    public string Note { get; init; } = "";

    public string Account { get; init; } = "";

    /// <summary>The entry this one replaces, as the request named it.</summary>
    public string? Replace { get; init; }

    /// <summary>The preset for a need that asks for a secret through a
    /// form, or null.</summary>
    public static SecretPreset? Of(OwnerNeed need)
    {
        if (SecretRequest.Of(need) is not { } request || request.GivesNoForm) return null;
        // A provider key never carries an account, even when the request names one.
        return new SecretPreset { Need = need.Id, Kind = request.Kind, Env = request.Env ?? "", Url = SecretValueReplace.FormAddress(request), Give = request.Proposal, Note = request.Note ?? "", Account = request.Kind == SecretKind.ApiKey ? "" : request.Account ?? "", Replace = request.Replaces };
    }

    /// <summary>Hands out the key once, then forgets it.</summary>
    internal string TakeKey() { string made = key!; key = null; return made; }
}

/// <param name="agent">What was offered: a name for a variable, an
/// origin for a host, an act the person named for themselves.</param>
public sealed class SaveGrant(string agent, SecretGrant? grant)
{
    public string Agent { get; } = agent;

    /// <summary>The grant proposed against the agent, or null where the
    /// request offered nothing.</summary>
    public SecretGrant? Grant { get; } = grant;

    /// <summary>Whether this grant went through.</summary>
    public bool Done { get; internal set; }
    public string? Note { get; internal set; }
    public bool Warning { get; internal set; }
}

/// <summary>One suggestion through its save states: the entry, the grants
/// asked as separate steps, and the answer delivered.</summary>
public sealed class SecretProgress
{
    /// <summary>One id per decision the save answers.</summary>
    internal Dictionary<long, Guid> AnswerIds { get; }

    /// <summary>The decisions already answered.</summary>
    internal HashSet<long> AnsweredNeeds { get; } = new();

    internal SecretProgress(string login, string title, SecretKind kind, IReadOnlyList<SaveGrant> grants, long? need, IReadOnlyList<long>? needs = null, string? note = null, string? tell = null, string? sealedCopy = null, (string Name, string Value)? signed = null)
    {
        Login = login;
        Title = title;
        Kind = kind;
        Grants = grants;
        Need = need;
        // With no list given, the one need, if any, is all it answers.
        Needs = needs ?? (need is { } one ? new[] { one } : Array.Empty<long>());
        // Distinct keeps a repeated need id from throwing in ToDictionary. Needs itself keeps the
        // repeat.
        AnswerIds = Needs.Distinct().ToDictionary(n => n, _ => Guid.NewGuid());
        Note = note;
        Tell = tell;
        SealedCopy = sealedCopy;
        Signed = signed;
    }

    public string Login { get; }
    public string Title { get; }
    public SecretKind Kind { get; }
    public IReadOnlyList<SaveGrant> Grants { get; }
    public long? Need { get; }

    /// <summary>Every decision the save answers.</summary>
    public IReadOnlyList<long> Needs { get; }
    /// <summary>
    /// With no needs, All is true, so the save counts as answered.
    /// </summary>
    public bool Answered => Needs.All(AnsweredNeeds.Contains);

    public string? AnswerNote { get; internal set; }

    public string? AnswerProblem { get; internal set; }
    public string? Note { get; }

    /// <summary>The decision this save restates, if any: the save is not
    /// done till it is told.</summary>
    public string? Tell { get; }

    public bool Told { get; internal set; }
    public string? TellProblem { get; internal set; }

    /// <summary>A sealed copy kept outside the Vault, if any.</summary>
    internal string? SealedCopy { get; set; }

    /// <summary>Whether the Vault holds this value: true when no sealed
    /// copy is kept instead.</summary>
    public bool InVault => SealedCopy is null;

    public string? SealedProblem { get; internal set; }

    /// <summary>Whether this save replaced a stored value: a replace is always sent signed, and
    /// nothing else is.</summary>
    public bool Replaces => Signed is not null;

    /// <summary>The signed name and value, if any.</summary>
    internal (string Name, string Value)? Signed { get; }
    /// <summary>
    /// A save with a sealed copy is never done. A save with no grants passes the grant check.
    /// </summary>
    public bool IsDone => InVault && Grants.All(g => g.Done) && Answered && (Tell is null || Told);
    /// <summary>
    /// Each read builds a new list from the grants that are done at that moment.
    /// </summary>
    public IReadOnlyList<SaveGrant> Given => Grants.Where(g => g.Done).ToList();
}
