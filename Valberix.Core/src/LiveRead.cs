using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Valberix.Core;

/// <summary>
/// What this program reports of live coverage, parsed out of the file it
/// writes for plugins and apps.
///
/// The whole of that file has to be one value. It is
///
///     &lt;daemon boot&gt; "." &lt;state&gt; "." &lt;activity&gt;
///
/// where the two counters are separate because a bare session start moves
/// activity without meaning the project changed.
/// </summary>
public sealed record LiveToken
{
    public string Text { get; }
    public string Boot { get; }
    public ulong State { get; }
    public ulong Activity { get; }

    /// <summary>
    /// Only Parse builds a token, so every token has a non-empty boot and two parsed counters.
    /// </summary>
    private LiveToken(string text, string boot, ulong state, ulong activity) =>
        (Text, Boot, State, Activity) = (text, boot, state, activity);

    /// <summary>
    /// The token, or null when the contents are not one: missing, longer than
    /// 200 bytes of UTF-8, no counter could be parsed off it, or no boot in
    /// front of the counters.
    /// </summary>
    public static LiveToken? Parse(string? text)
    {
        // Measured in UTF-8 bytes, not chars, and before splitting.
        if (text is string && System.Text.Encoding.UTF8.GetByteCount(text) > 200)
            return null;
        var parts = text?.Split('.');
        // Null text or fewer than three parts is no token.
        if (parts is not { Length: >= 3 })
            return null;
        // The counters are always the last two parts, so the boot may itself hold dots: "a.b.7.12"
        // gives boot "a.b", state 7, activity 12.
        if (Count(parts[^2]) is not ulong state || Count(parts[^1]) is not ulong activity)
            return null;
        // The boot is what is left before the last two parts.
        string boot = string.Join('.', parts[..^2]);
        // ".7.12" leaves an empty boot and is refused, as is a boot with any character Keeps
        // rejects.
        if (boot.Length == 0 || !boot.All(Keeps))
            return null;
        // Text is non-null here because it split into parts.
        return new LiveToken(text!, boot, state, activity);

        // Digits, ascii letters, the dot, ':', '-' and '_' -- what a uuid and
        // the separators come to.
        static bool Keeps(char c) =>
            c is >= '0' and <= '9' or ':' or '-' or '.' ||
            c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z' or '_';
    }

    /// <summary>
    /// A wake is a coverage change or a boot change; activity moving inside the
    /// same state does not on its own wake anyone.
    /// </summary>
    public bool Wakes(LiveToken since) =>
        Boot != since.Boot || State != since.State;
    // Activity never wakes on its own and so is not compared here.

    /// <summary>
    /// The generation this covers: the same daemon process and a state that has
    /// not gone backwards. Activity is not read inside it.
    /// </summary>
    public bool Covers(LiveToken other) =>
        Boot == other.Boot && State >= other.State;

    /// <summary>
    /// One unsigned counter, digits only: no sign, and null for an empty part
    /// or one that does not fit a ulong.
    /// </summary>
    static ulong? Count(string part) =>
        part.Length switch
        {
            0 => null,
            var n when Array.Exists(part.ToCharArray(), c => c is < '0' or > '9') => null,
            _ => ulong.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var three) ? three : null,
        };
}

/// <summary>
/// What comes back from a change-file read.
/// </summary>
public sealed record LiveAnswer
{
    /// <summary>Null exactly when <see cref="IsGenerationChanged"/> is true.</summary>
    public LiveToken? Token { get; }

    /// <summary>True when the answer carries no token.</summary>
    public bool IsGenerationChanged => Token is null;

    /// <summary>
    /// Private, so a null token comes only through GenerationChanged.
    /// </summary>
    private LiveAnswer(LiveToken? token) =>
        Token = token;

    public static LiveAnswer Of(LiveToken token) => new(token);

    /// <summary>The answer that carries no token.</summary>
    public static readonly LiveAnswer GenerationChanged = new((LiveToken?)null);
}
