using System.Linq;
using System.Text.RegularExpressions;

namespace Valberix.Core;

/// <summary>
/// The words of a chat's preview line — what an agent is doing, or did — pure and shared, so the
/// phone, the relay and Windows all say the same thing (ADR-030). "Doing now" is the agent's
/// unfinished current work, the newest leading the pile by when it moved; what a chat left last is
/// what its newest message said.
/// </summary>
public static partial class ChatLine
{
    /// <summary>How much of a message a preview reads — one line is all it will show.</summary>
    public const int Reads = 400;

    /// <summary>How many characters of a row a preview reads.</summary>
    public const int RowReads = Reads / 20;

    /// <summary>The beginning of what the agent is doing now, or <c>null</c> when nothing of its is
    /// unfinished — the newest of them all (ADR-030).</summary>
    public static string? DoingNow(string agent, IEnumerable<MobileTaskHead> tasks)
    {
        var mine = tasks.Where(t => t.Owner == agent && !t.IsTerminal).ToList();
        if (mine.Count == 0) return null;
        // Three unfinished tasks read as "Newest title · +2".
        return DoingWords(mine.OrderByDescending(Moved).First().Title, mine.Count);
    }

    /// <summary>The beginning first, the count of the others after a middot (ADR-038).</summary>
    internal static string DoingWords(string title, long count) =>
        count == 1 ? title : $"{title} · +{count - 1}";

    /// <summary>When a task moved last — its last activity, else when it started, else when it was created.</summary>
    private static double Moved(MobileTaskHead task) =>
        task.LastActivity ?? task.Started ?? task.Created;

    /// <summary>What the agent's newest working task says it is doing right now, or <c>null</c>
    /// when none of its working tasks says so.</summary>
    public static string? ActionNow(string agent, IEnumerable<MobileTaskHead> tasks) =>
        tasks.Where(t => t.Owner == agent && !t.IsTerminal && t.State == "working"
                         && t.Works.GetValueOrDefault() && !string.IsNullOrWhiteSpace(t.Doing))
            .OrderByDescending(t => Activity.ActivityTime(t))
            .FirstOrDefault()?.Doing;

    /// <summary>When one of an agent's unfinished work moved last — its newest activity — or no
    /// value for an agent with none unfinished.</summary>
    public static double? MovedAt(string agent, IEnumerable<MobileTaskHead> tasks)
    {
        var moved = tasks.Where(t => t.Owner == agent && !t.IsTerminal).Select(Moved).ToList();
        return moved.Count == 0 ? null : moved.Max();
    }

    /// <summary>When a chat's preview last moved — the newest message time (ADR-032, ADR-035);
    /// <c>null</c> for a chat with no preview.</summary>
    public static double? LastTime(MobilePreview? last)
    {
        // Passing an empty agent and no tasks lets only the message decide. A message that strips
        // to nothing by Plain gives no time, just as it gives no preview.
        var text = Preview("", last, []);
        return text is null ? null : last?.Ts;
    }

    /// <summary>The open request an agent is waiting on — the newest of its active open requests as
    /// the chat's rows place them (ADR-026, ADR-045) — or <c>null</c> when there is none.</summary>
    public static OwnerNeed? WaitingRequest(string agent,
        IReadOnlyList<MobileChatItem> items, bool whole, IEnumerable<OwnerNeed> needs)
    {
        var mine = needs.Where(n => n.By == agent).ToList();
        if (!mine.Any(n => n.IsActiveOpen()))
            return null;
        // The chat's row order decides which request is newest, not the raise times.
        var last = ChatPlaces.InTime(mine, items, whole).Rows(items).LastOrDefault();
        if (last?.Need is not { } id)
            return null;
        // The last placed row must itself be an active open request. If it was answered, this
        // returns null rather than an older open one.
        return mine.FirstOrDefault(n => n.Id == id && n.IsActiveOpen());
    }

    /// <summary>When the waiting state above appeared — the request's raise time or the chat's last
    /// item, whichever is newer.</summary>
    public static double RequestTime(OwnerNeed need, MobileChatItem? last) =>
        Math.Max(need.Raised, last?.Ts ?? 0);

    /// <summary>What a chat's preview says just now — what an agent is doing, or did (ADR-030):
    /// "Doing now" is the agent's unfinished current work, the newest leading the pile by when it
    /// moved. <c>null</c> when neither holds.</summary>
    public static string? Preview(string agent, MobilePreview? last, IEnumerable<MobileTaskHead> tasks,
        IReadOnlyList<string>? features = null)
    {
        // Materialised once so DoingNow and MovedAt do not each enumerate a lazy sequence.
        var tasksList = tasks as IReadOnlyCollection<MobileTaskHead> ?? tasks.ToList();
        return Preview(DoingNow(agent, tasksList), MovedAt(agent, tasksList), last, features);
    }

    /// <summary>What a chat's preview says just now — "Doing now" (ADR-030) as long as the work moved
    /// no earlier than the last message; the last message's own words after, marked "You" when the
    /// person wrote it (ADR-038). <c>null</c> when neither holds.</summary>
    internal static string? Preview(string? doing, double? moved, MobilePreview? last,
        IReadOnlyList<string>? features)
    {
        // A null moved time makes this comparison false, so the message decides. With no message,
        // any doing line wins. On a tie, the work wins over the message.
        if (doing is not null && moved >= (last?.Ts ?? 0))
            return doing;
        if (last is null)
            return null;
        var text = Plain(last.Preview);
        if (text is null)
            return null;
        // Every message not from the agent side and not outlined by its hand is marked as the
        // person's own.
        var by = last.Side == "agent" || OwnerHand.Of(features, last.Hand, last.Runtime).Outlined ? null : "You";
        return by is null ? text : $"{by}: {text}";
    }

    /// <summary>The start of what a message reads as on one line, or <c>null</c> for a message
    /// that is nothing in particular: its blank lines, code fences, table rules and markdown
    /// marks are stripped.</summary>
    public static string? Plain(string text)
    {
        var lines = new List<string>();
        // Read no more than a preview shows (Reads).
        foreach (var raw in (text.Length > Reads ? text[..Reads] : text)
                     .Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim(' ', '\t');
            // Code fences and lines of only spaces, dashes, colons or pipes are skipped. A
            // whitespace-only line trims to empty and is skipped here too.
            if (line.StartsWith("```", StringComparison.Ordinal) || line.All(c => c is ' ' or '-' or ':' or '|'))
                continue;
            // The quote mark is stripped before the list mark so "> - item" loses both. A heading
            // needs a space after its hashes, so "#tag" stays.
            line = HeadingMark().Replace(line, "");
            line = QuoteMark().Replace(line, "");
            line = ListMark().Replace(line, "");
            // Table cells become words. The extra spaces collapse below.
            if (line.StartsWith('|'))
                line = line.Replace('|', ' ');
            lines.Add(line);
        }
        var plain = InlineMarks.Plain(string.Join(' ', lines));
        // A null separator splits on any whitespace, so runs of spaces become one.
        var words = string.Join(' ', plain.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return words.Length == 0 ? null : words;
    }

    // A line break of every kind an agent's message carries — \r, \n, the Unicode line
    // and paragraph separators, the next-line mark, the vertical tab and the form feed — so
    // the preview reads one line.
    private static readonly string[] LineBreaks =
        ["\r\n", "\n", "\r", "\u2028", "\u2029", "\u0085", "\u000B", "\u000C"];

    [GeneratedRegex(@"\A#{1,6}\s+")]
    private static partial Regex HeadingMark();

    [GeneratedRegex(@"\A(>\s*)+")]
    private static partial Regex QuoteMark();

    /// <summary>
    /// Bullets, "1." or "1)" numbers, and an optional "[ ]" or "[x]" checkbox.
    /// </summary>
    [GeneratedRegex(@"\A([-*+]|\d+[.)])\s+(\[[ xX]\]\s+)?")]
    private static partial Regex ListMark();
}
