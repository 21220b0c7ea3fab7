using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Valberix.Core;

/// <summary>
/// Reads the inline marks of Markdown text: code spans, escapes, links, autolinks,
/// bare addresses, emphasis and strikethrough.
/// </summary>
public static partial class InlineMarks
{
    // Private-use characters that stand in for marks and stashed text between the passes.
    private const char EscapeOpen = '\uE000',
        Unescaped = '\uE001',
        Shield = '\uE004',
        KeptOpen = '\uE005',
        KeptClose = '\uE006',
        CodeOpen = '\uE002',
        CodeClose = '\uE003',
        LinkOpen = '\uE018',
        LinkClose = '\uE019',
        LinkEnd = '\uE01A',
        StrongOpen = '\uE010',
        StrongClose = '\uE011',
        StruckOpen = '\uE012',
        StruckClose = '\uE013',
        ItalicOpen = '\uE014',
        ItalicClose = '\uE015',
        MonoOpen = '\uE016',
        MonoClose = '\uE017',
        LinkMarkOpen = '\uE007',
        LinkMarkClose = '\uE008';

    /// <summary>The text as it shows, with every mark stripped.</summary>
    public static string Plain(string text)
    {
        var codes = new List<string>();
        // Code spans are stashed first so no later pass reads escapes or marks inside them, and
        // they come back last.
        var marked = Code().Replace(text, m => StashCode(codes, m));
        marked = Escape().Replace(marked,
            m => EscapeOpen + ((int)m.Groups[1].Value[0]).ToString() + Unescaped);
        // Images go before links, since otherwise the link pattern would take the
        // bracket-and-parenthesis part and leave the '!' behind.
        marked = Image().Replace(marked, "$1");
        marked = Link().Replace(marked, $"{LinkMarkOpen}$1{LinkMarkClose}");
        marked = AutoLink().Replace(marked, $"{LinkMarkOpen}$1{LinkMarkClose}");
        var bare = new List<string>();
        marked = BareAddresses(marked, LinkMarkOpen, LinkMarkClose, (_, words) => Kept(bare, words))
            .Replace(LinkMarkOpen.ToString(), "").Replace(LinkMarkClose.ToString(), "");
        string next;
        // Repeats until a pass changes nothing, so a mark that only matches once another has gone
        // is still read. Every replacement removes mark characters, so the loop ends.
        do
        {
            next = marked;
            marked = Strong().Replace(marked, "$2");
            marked = Struck().Replace(marked, "$1");
            marked = StarEmphasis().Replace(marked, "$1");
            marked = UnderscoreEmphasis().Replace(marked, "$1$2");
        } while (marked != next);
        marked = Escaped().Replace(marked,
            m => ((char)int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToString());
        marked = WebUtility.HtmlDecode(marked.Replace("&<", "&" + Shield + "<"));
        marked = marked.Replace("&" + Shield + "<", "&<");
        return Coded().Replace(Restored(marked, bare),
            m => codes[int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)]);
    }

    /// <summary>
    /// The same marking, cut into runs of equal style for the layout to paint.
    /// Must mark exactly the characters <see cref="Plain"/> strips, in the same order.
    /// </summary>
    public static IReadOnlyList<InlineRun> Runs(string text)
    {
        var codes = new List<string>();
        var marked = Code().Replace(text, m => StashCode(codes, m));
        marked = Escape().Replace(marked,
            m => EscapeOpen + ((int)m.Groups[1].Value[0]).ToString() + Unescaped);
        var links = new List<string>();
        marked = Image().Replace(marked, "$1");
        marked = LinkAddress().Replace(marked, m => StashLink(links, m.Groups[2].Value, m.Groups[1].Value));
        marked = AutoLink().Replace(marked, m => StashLink(links, m.Groups[1].Value, m.Groups[1].Value));
        var bare = new List<string>();
        // Runs put the address index between LinkOpen and LinkClose and the words before LinkEnd,
        // so counting LinkOpen against LinkEnd keeps both out of the scan.
        marked = BareAddresses(marked, LinkOpen, LinkEnd,
            (target, words) => StashLink(links, target, Kept(bare, words)));
        string next;
        // Each match consumes '*', '_' or '~' characters, so the loop ends once no pair is left.
        do
        {
            next = marked;
            marked = Strong().Replace(marked, $"{StrongOpen}$2{StrongClose}");
            marked = Struck().Replace(marked, $"{StruckOpen}$1{StruckClose}");
            marked = StarEmphasis().Replace(marked, $"{ItalicOpen}$1{ItalicClose}");
            marked = UnderscoreEmphasis().Replace(marked, $"{ItalicOpen}$1{ItalicClose}$2");
        } while (marked != next);
        // Email addresses are read after the mark passes and only here. Plain needs no such step,
        // since the address words stay as written.
        marked = EmailAddresses(marked, (target, words) => StashLink(links, target, words));
        // Escaped characters come back only after the mark passes, so they show but mark nothing.
        marked = Escaped().Replace(marked, m => ((char)int.Parse(m.Groups[1].Value)).ToString());
        marked = WebUtility.HtmlDecode(marked.Replace("&<", "&" + Shield + "<"));
        marked = marked.Replace("&" + Shield + "<", "&<");
        // Bare-address words come back after the mark passes and the decode, so their marks and
        // entities stay literal.
        marked = Restored(marked, bare);
        marked = Coded().Replace(marked, m => MonoOpen + codes[int.Parse(m.Groups[1].Value)] + MonoClose);

        var runs = new List<InlineRun>();
        var words = new StringBuilder();
        int bold = 0, italic = 0, struck = 0, code = 0;
        var links_ = new Stack<string>();
        void Push()
        {
            if (words.Length == 0) return;
            string? link = links_.Count > 0 ? links_.Peek() : null;
            var run = new InlineRun(words.ToString(), bold > 0, italic > 0, struck > 0, code > 0, link);
            // Record equality compares every field, so a run that differs from the last one only
            // in its text is appended to it.
            if (runs.Count > 0 && runs[^1] with { Text = run.Text } == run) runs[^1] = runs[^1] with { Text = runs[^1].Text + run.Text };
            else runs.Add(run);
            words.Clear();
        }
        for (var i = 0; i < marked.Length; i++)
        {
            switch (marked[i])
            {
                case StrongOpen: Push(); bold++; break;
                case StrongClose: Push(); bold--; break;
                case StruckOpen: Push(); struck++; break;
                case StruckClose: Push(); struck--; break;
                case ItalicOpen: Push(); italic++; break;
                case ItalicClose: Push(); italic--; break;
                case MonoOpen: Push(); code++; break;
                case MonoClose: Push(); code--; break;
                case LinkOpen:
                {
                    Push();
                    int at = marked.IndexOf(LinkClose, i);
                    string address = links[int.Parse(marked.AsSpan(i + 1, at - i - 1))];
                    // A null is pushed for an address LinkRule refuses, so the words show unlinked
                    // and the matching LinkEnd still pops one entry.
                    links_.Push(LinkRule.Opens(address) is null ? null : address);
                    i = at; // the address is not visible text
                    break;
                }
                case LinkEnd:
                    Push();
                    if (links_.Count > 0) links_.Pop();
                    break;
                default: words.Append(marked[i]); break;
            }
        }
        Push();
        // Runs that do not add up to the plain text fall back to one unstyled run.
        string stripped = Plain(text);
        // Unbalanced counters, or text that differs from Plain, mean the two paths disagreed. One
        // unstyled run of the plain text is shown instead, and empty text gives no runs.
        if (string.Concat(runs.Select(r => r.Text)) != stripped || bold != 0 || italic != 0 || struck != 0 || code != 0)
            return stripped.Length == 0 ? [] : [new InlineRun(stripped, false, false, false, false, null)];
        return runs;
    }

    private static string StashCode(List<string> codes, Match m)
    {
        codes.Add(CodeWords(m.Groups[2].Value));
        // Coded reads this index back to find the stashed words.
        return CodeOpen + (codes.Count - 1).ToString() + CodeClose;
    }

    private static string StashLink(List<string> links, string address, string words)
    {
        links.Add(address);
        return LinkOpen + (links.Count - 1).ToString() + LinkClose + words + LinkEnd;
    }

    /// <summary>Stashes words the mark passes must leave as written.</summary>
    private static string Kept(List<string> kept, string words)
    {
        kept.Add(words);
        return KeptOpen + (kept.Count - 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + KeptClose;
    }

    private static string Restored(string marked, List<string> kept) =>
        kept.Count == 0 ? marked : KeptWords().Replace(marked, m => kept[int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)]);

    /// <summary>
    /// Finds bare URLs and www. addresses outside the spans between <paramref name="open"/>
    /// and <paramref name="close"/>, and replaces each with what <paramref name="make"/> builds
    /// from its target and its words.
    /// </summary>
    private static string BareAddresses(string marked, char open, char close,
        Func<string, string, string> make)
    {
        StringBuilder? sb = null;
        int copied = 0, shut = 0;
        for (int i = 0; i < marked.Length; i++)
        {
            char c = marked[i];
            if (c == open) { shut++; continue; }
            if (c == close) { shut--; continue; }
            // Inside a link: its words are left alone.
            if (shut > 0) continue;
            int start, end;
            string target;
            if (c == ':' && Url(marked, i, out start, out end)) target = marked[start..end];
            else if (c == 'w' && Www(marked, i, out end)) { start = i; target = "http://" + marked[start..end]; }
            else continue;
            if (start < copied) continue; // nested in the one already marked
            sb ??= new StringBuilder(marked.Length + 16);
            sb.Append(marked, copied, start - copied).Append(make(target, marked[start..end]));
            copied = end;
            // Scanning resumes right after the replaced address, so its words are not read again.
            i = end - 1;
        }
        return sb is null ? marked : sb.Append(marked, copied, marked.Length - copied).ToString();
    }

    /// <summary>
    /// An http, https or ftp URL whose scheme ends at the colon at <paramref name="colon"/>.
    /// </summary>
    private static bool Url(string s, int colon, out int start, out int end)
    {
        start = end = 0;
        // Needs "://" and at least one more character after the colon. The length check also keeps
        // both slash reads in range.
        if (s.Length - colon < 4 || s[colon + 1] != '/' || s[colon + 2] != '/') return false;
        int k = 0;
        while (colon - k - 1 >= 0 && char.IsAsciiLetter(s[colon - k - 1])) k++;
        start = colon - k;
        string scheme = s[start..colon].ToLowerInvariant();
        int host = colon + 3; // past "://"
        if (scheme is not ("http" or "https" or "ftp") || host >= s.Length || !IsHostChar(s, host)) return false;
        int hostLen = Domain(s, host, allowShort: true);
        if (hostLen == 0) return false;
        int e = host + hostLen;
        while (e < s.Length && !IsSpace(s[e]) && s[e] != '<' && !IsMark(s[e])) e++;
        int len = Delim(s, colon, e - colon);
        if (len == 0) return false;
        end = colon + len;
        return true;
    }

    /// <summary>
    /// A www. address at <paramref name="w"/>, only at the start of the text, after a space
    /// or after one of <c>*_~(</c>.
    /// </summary>
    private static bool Www(string s, int w, out int end)
    {
        end = 0;
        if (w > 0 && "*_~(".IndexOf(s[w - 1]) < 0 && !IsSpace(s[w - 1])) return false;
        if (s.Length - w < 4 || string.CompareOrdinal(s, w, "www.", 0, 4) != 0) return false;
        int n = Domain(s, w, allowShort: false);
        if (n == 0) return false;
        int e = w + n;
        while (e < s.Length && !IsSpace(s[e]) && s[e] != '<' && !IsMark(s[e])) e++;
        int len = Delim(s, w, e - w);
        if (len == 0) return false;
        end = w + len;
        return true;
    }

    /// <summary>
    /// The length of the host at <paramref name="from"/>, or 0 when either of its last two
    /// labels holds an underscore or, unless <paramref name="allowShort"/>, when it has no dot.
    /// </summary>
    private static int Domain(string s, int from, bool allowShort)
    {
        int n = s.Length - from;
        int end = 1, dot = 0, dots = 0, underscore = 0;
        for (; end < n - 1; end++)
        {
            if (s[from + end] == '\\' && end < n - 2) end++; // the pair strips as one
            char ch = s[from + end];
            if (ch == '_') underscore++;
            else if (ch == '.') { dot = underscore; underscore = 0; dots++; }
            else if (IsHostChar(s, from + end) || ch == '-') continue;
            else break;
        }
        // dot holds the underscores of the label before the last dot and underscore those after
        // it. So "a_b.x.com" passes, but "x.a_b.com" and "x.com_a" give 0.
        return dot > 0 || underscore > 0 || !allowShort && dots <= 0 ? 0 : end;
    }

    /// <summary>
    /// Cuts a found address short: at a '<', then by trailing punctuation, unmatched closing
    /// parentheses and a trailing entity reference such as <c>&amp;amp;</c>, '&' included.
    /// </summary>
    private static int Delim(string s, int from, int length)
    {
        // The parenthesis count stops at an angle: text past it extends nothing.
        int open = 0, close = 0;
        for (int i = 0; i < length; i++)
            if (s[from + i] == '<') { length = i; break; }
            else if (s[from + i] == '(') open++;
            else if (s[from + i] == ')') close++;
        while (length > 0)
            switch (s[from + length - 1])
            {
                case ')':
                    if (close <= open) return length;
                    close--;
                    length--;
                    break;
                case '!' or ',' or '.' or ':' or ';' or '?' or '"' or '\'' or '*' or '_' or '~':
                    if (s[from + length - 1] == ';')
                    {
                        // For a tail like "&amp;" the walk back over letters stops at '&', and the
                        // cut lands before it, dropping the whole reference.
                        int k = length - 2;
                        while (k > 0 && char.IsAsciiLetter(s[from + k])) k--;
                        if (k < length - 2 && s[from + k] == '&') { length = k; break; } // the '&' itself goes
                    }
                    length--;
                    break;
                default:
                    return length;
            }
        return length;
    }

    /// <summary>
    /// Finds email addresses outside links and replaces each with what <paramref name="make"/>
    /// builds; the target gets a 'mailto:' in front unless the text already spells it out.
    /// </summary>
    private static string EmailAddresses(string marked, Func<string, string, string> make)
    {
        StringBuilder? sb = null;
        int copied = 0, shut = 0;
        for (int at = 0; at < marked.Length; at++)
        {
            char c = marked[at];
            if (c == LinkOpen) { shut++; continue; }
            if (c == LinkEnd) { shut--; continue; }
            // Inside a link: no address is read there.
            if (shut > 0) continue;
            if (c is not '@') continue;
            int user = 0;
            bool gotProto = false;
            // The user part is read backwards from '@', but never into text already replaced.
            while (at - user - 1 >= copied)
            {
                char ch = marked[at - user - 1];
                if (char.IsAsciiLetterOrDigit(ch) || ch is '+' or '-' or '.' or '_') user++;
                else if (ch == ':' && Protocol(marked, at - user - 1, copied))
                {
                    gotProto = true;
                    user++;
                }
                else break;
            }
            if (user == 0) continue;
            int host = 0, labels = 0, inHost;
            for (inHost = 0; at + inHost < marked.Length; inHost++)
            {
                char ch = marked[at + inHost];
                if (char.IsAsciiLetterOrDigit(ch)) continue;
                // The loop starts on the '@' itself, so host is 1 for a single '@'. A second '@'
                // in the run rejects the address.
                if (ch == '@') host++;
                else if (ch == '.' && at + inHost < marked.Length - 1 && char.IsAsciiLetterOrDigit(marked[at + inHost + 1])) labels++;
                else if (ch is '-' or '_') continue;
                else break;
            }
            if (inHost < 2 || host != 1 || labels == 0) continue;
            if (!char.IsAsciiLetter(marked[at + inHost - 1]) && marked[at + inHost - 1] != '.') continue;
            int len = Delim(marked, at, inHost);
            if (len == 0) continue;
            int start = at - user;
            string address = marked[start..(at + len)];
            sb ??= new StringBuilder(marked.Length + 16);
            sb.Append(marked, copied, start - copied)
                .Append(make(gotProto ? address : "mailto:" + address, address));
            copied = at + len;
            at = copied - 1;
        }
        return sb is null ? marked : sb.Append(marked, copied, marked.Length - copied).ToString();
    }

    /// <summary>Whether the colon at <paramref name="colon"/> closes a 'mailto' that starts a word
    /// at or after <paramref name="floor"/>.</summary>
    private static bool Protocol(string s, int colon, int floor)
    {
        int from = colon + 1 - "mailto:".Length;
        // "mailto" must start the scanned run or follow a non-alphanumeric character, so
        // "xmailto:" does not count.
        return from >= floor && string.CompareOrdinal(s, from, "mailto:", 0, "mailto:".Length) == 0
            && (from == floor || !char.IsAsciiLetterOrDigit(s[from - 1]));
    }

    /// <summary>A character a host may hold: no stand-in, no space, and no punctuation;
    /// ASCII symbols are left out too, other symbols are allowed.</summary>
    private static bool IsHostChar(string s, int i)
    {
        char c = s[i];
        if (IsMark(c)) return false;
        // A low surrogate counts as a host character, since its high surrogate already decided the
        // category.
        if (char.IsLowSurrogate(c)) return true;
        if (c < 128)
            return c is not (' ' or '\t' or '\n' or '\u000C' or '\r')
                && !char.IsPunctuation(c) && !char.IsSymbol(c);
        var category = char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])
            ? System.Globalization.CharUnicodeInfo.GetUnicodeCategory(char.ConvertToUtf32(c, s[i + 1]))
            : System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
        return category != System.Globalization.UnicodeCategory.SpaceSeparator
            && (uint)(category - System.Globalization.UnicodeCategory.ConnectorPunctuation) > 6; // the punctuation categories
    }

    private static bool IsSpace(char c) => c is ' ' or '\t' or '\n' or '\u000B' or '\u000C' or '\r';

    /// <summary>One of the private-use stand-ins the passes put in.</summary>
    private static bool IsMark(char c) => c is >= '\uE000' and <= '\uE0FF';

    /// <summary>Words stashed by <see cref="Kept"/>.</summary>
    [GeneratedRegex("\uE005(\\d+)\uE006")] private static partial Regex KeptWords();

    [GeneratedRegex(@"\[([^\]]+)\]\(((?:[^()\s]|\([^()\s]*\))*)(?:\s+""[^""]*"")?\)")]
    private static partial Regex LinkAddress();
    [GeneratedRegex(@"\\([!-/:-@\[-`{-~])")] private static partial Regex Escape();
    /// <summary>A character a backslash wrote out, held as its code.</summary>
    [GeneratedRegex("\uE000(\\d+)\uE001")] private static partial Regex Escaped();
    /// <summary>A code span: a run of backticks no backslash escapes, closed by a run of the
    /// same length.</summary>
    [GeneratedRegex(@"(?<!(?<!\\)(?:\\\\)*\\)(?:(?<!`)|(?<=(?<!\\)(?:\\\\)*\\`))(`+)(?!`)(.+?)(?<!`)\1(?!`)", RegexOptions.Singleline)]
    private static partial Regex Code();

    private static string CodeWords(string words)
    {
        words = words.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        // One space is trimmed from each end only when both ends have one and the span is not all
        // spaces. A span of " `a` " gives "`a`", while one of only spaces stays as it is.
        return words.Length >= 2 && words[0] == ' ' && words[^1] == ' ' && words.Any(c => c != ' ')
            ? words[1..^1] : words;
    }

    [GeneratedRegex("\\uE002(\\d+)\\uE003")] private static partial Regex Coded();

    [GeneratedRegex(@"!\[([^\]]*)\]\((?:[^()\s]|\([^()\s]*\))*(?:\s+""[^""]*"")?\)")]
    private static partial Regex Image();
    [GeneratedRegex(@"\[([^\]]+)\]\((?:[^()\s]|\([^()\s]*\))*(?:\s+""[^""]*"")?\)")]
    private static partial Regex Link();
    [GeneratedRegex("""<((?:https?|mailto):[^>\s]+)>""")]
    private static partial Regex AutoLink();
    /// <summary>Pairs must run flush: no space just inside either mark.</summary>
    [GeneratedRegex(@"(\*\*|__)(?=\S)(.+?)(?<=\S)\1")] private static partial Regex Strong();
    [GeneratedRegex(@"~~(?=\S)(.+?)(?<=\S)~~")] private static partial Regex Struck();
    /// <summary>Side checks keep padded marks (<c>2 * 3 * 4</c>) literal.</summary>
    [GeneratedRegex(@"(?<!\*)\*(?=[^\s*])([^*]+?)(?<=[^\s*])\*(?!\*)")]
    private static partial Regex StarEmphasis();
    /// <summary>
    /// The trailing empty group is the $2 the replacements use, and it adds no text.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_])_(?=[^\s_])([^_]+?)(?<=[^\s_])_(?![\p{L}\p{N}_])()")]
    private static partial Regex UnderscoreEmphasis();
}
