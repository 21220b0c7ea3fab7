using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace Valberix.Core;

// The shared canonical encoding. One text per value (no blank, tab or return
// outside a string; keys sorted by code point; a floating number in the short
// form Python writes), so a signed text can be checked by writing what arrived
// again and comparing.
//
// A number that takes no fraction or exponent is a whole number, and a
// floating one is written as the shortest decimal text that reads back to
// itself.
//
// A string is written with a backslash and a quotation mark escaped, and
// control characters escaped too.
public static class CanonicalJson
{
    /// <summary>
    /// The outermost value is at depth 0, and Write and Read refuse any value found deeper than 64.
    /// </summary>
    private const int Deepest = 64;  // nesting is capped

    /// <summary>The sorted-key text of a value: objects, lists, strings, whole
    /// numbers, floating numbers, booleans and null, in the canonical form.</summary>
    public static string Write(object? value)
    {
        var output = new StringBuilder();
        Append(output, value, 0);
        return output.ToString();
    }

    /// <summary>The value of a canonical text, as Write produces it: objects as
    /// case-sensitive dictionaries, lists, strings, whole and floating numbers,
    /// booleans and null. A number with no fraction or exponent is taken as
    /// whole; one with either is taken floating, so the value gives back what
    /// was written.</summary>
    public static object? Read(string json)
    {
        // Utf8JsonReader works on UTF-8 bytes, so the text is encoded first.
        var bytes = Encoding.UTF8.GetBytes(json);

        // A comment in the text makes the reader throw rather than being skipped.
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow });
        if (!reader.Read()) throw new JsonException("no value");
        var result = ReadValue(ref reader, 0);
        // A second value after the first is refused, so one text holds exactly one value.
        if (reader.Read()) throw new JsonException("more after the value");
        return result;
    }

    /// <summary>True if the text is in the one canonical encoding - what gets written
    /// back out is the same text again. Text that does not even parse is not that
    /// text either.</summary>
    public static bool IsCanonical(string text)
    {
        // Parsing and writing again is the whole check. A text with a blank, a key out of order,
        // an escaped slash or "1.50" parses fine but writes back differently, so it is not
        // canonical.
        try { return Write(Read(text)) == text; }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or FormatException)
        { return false; }
    }

    /// <summary>One text, quoted as a canonical JSON string - any quotation mark or
    /// backslash in it escaped.</summary>
    public static string Quote(string text)
    {
        var output = new StringBuilder(text.Length + 2);
        AppendString(output, text);
        return output.ToString();
    }

    // Python compares dictionary keys as their code points, not as the
    // culture's text rules (culture varies by machine and orders differently).
    private static int CompareCodePoints(string? a, string? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        // A null key sorts before every string.
        if (a is null) return -1;
        if (b is null) return 1;

        // a surrogate stands for a code point above every other UTF-16 unit, so
        // surrogates are moved above the units from U+E000 up before comparing
        var count = Math.Min(a.Length, b.Length);
        for (var position = 0; position < count; position++)
        {
            int x = a[position], y = b[position];
            if (x != y)
            {
                // For example, U+E000 becomes 0xD800 and the unit 0xD83D becomes 0xF83D, so a
                // character written as a pair sorts after U+E000, as its code point does.
                if (x >= 0xD800) x += x < 0xE000 ? 8192 : -2048;
                if (y >= 0xD800) y += y < 0xE000 ? 8192 : -2048;
                return x.CompareTo(y);
            }
        }
        // When one key is the start of the other, the shorter one sorts first.
        return a.Length.CompareTo(b.Length);
    }

    private static void Append(StringBuilder output, object? value, int depth)
    {
        if (depth > Deepest)
            throw new ArgumentException("the value is nested too deep");
        switch (value)
        {
            case null: output.Append("null"); break;
            case string text: AppendString(output, text); break;
            case bool truth: output.Append(truth ? "true" : "false"); break;
            // whole numbers are written as whole numbers, and a floating number
            // the way Python writes one
            case int whole: output.Append(whole.ToString(CultureInfo.InvariantCulture)); break;
            case long whole: output.Append(whole.ToString(CultureInfo.InvariantCulture)); break;
            case BigInteger whole: output.Append(whole.ToString(CultureInfo.InvariantCulture)); break;
            // Only int, long, BigInteger and double are taken as numbers here. Float, decimal,
            // short and the like match no case and are refused by the default.
            case double floating: output.Append(PythonRepr(floating)); break;
            // keys sorted by their code points (Python compares strings that way)
            case IEnumerable<KeyValuePair<string, object?>> pairs:
                // The pairs are copied, so the caller's collection is never reordered. Any
                // sequence of pairs is taken, so a key can arrive twice.
                var items = new List<KeyValuePair<string, object?>>(pairs);
                // List.Sort is not stable, but that cannot show in the output, since equal keys
                // end up side by side and are refused below.
                items.Sort((x, y) => CompareCodePoints(x.Key, y.Key));
                output.Append('{');
                for (var index = 0; index < items.Count; index++)
                {
                    if (index > 0)
                    {
                        // a key given twice has no single canonical text
                        if (items[index].Key == items[index - 1].Key)
                            throw new ArgumentException("one key twice");
                        output.Append(',');
                    }
                    AppendString(output, items[index].Key);
                    output.Append(':');
                    Append(output, items[index].Value, depth + 1);
                }
                output.Append('}');
                break;
            // Only a sequence of reference-type items matches here. A List<int>, say, is not an
            // IEnumerable<object?> and is refused by the default.
            case IEnumerable<object?> elements:
                output.Append('[');
                var first = true;
                foreach (var item in elements)
                {
                    if (!first) output.Append(',');
                    first = false;
                    Append(output, item, depth + 1);
                }
                output.Append(']');
                break;
            default:
                throw new ArgumentException("a canonical text holds no " + value.GetType().Name);
        }
    }

    private static void AppendString(StringBuilder output, string text)
    {
        output.Append('"');
        for (var position = 0; position < text.Length; position++)
        {
            var letter = text[position];
            switch (letter)
            {
                case '"': output.Append("\\\""); break;
                case '\\': output.Append("\\\\"); break;
                // the named escapes Python takes (no slash escape - none is taken)
                case '\n': output.Append("\\n"); break;
                case '\r': output.Append("\\r"); break;
                case '\t': output.Append("\\t"); break;
                case '\b': output.Append("\\b"); break;
                case '\f': output.Append("\\f"); break;
                default:
                    // every other control character takes its four-digit escape
                    if (letter < ' ')
                        output.Append("\\u").Append(((int)letter).ToString("x4", CultureInfo.InvariantCulture));
                    // anything else is written as itself, a surrogate only as
                    // part of a whole pair
                    else if (char.IsHighSurrogate(letter))
                    {
                        // the low half must follow
                        if (position + 1 >= text.Length || !char.IsLowSurrogate(text[position + 1]))
                            throw new ArgumentException("a lone surrogate");
                        // The index moves past the low half so it is not looked at again.
                        output.Append(letter).Append(text[++position]);
                    }
                    else
                    {
                        // the low half of a pair is never a character on its own
                        if (char.IsLowSurrogate(letter)) throw new ArgumentException("a lone surrogate");
                        output.Append(letter);
                    }
                    break;
            }
        }
        output.Append('"');
    }

    /// <summary>The canonical text of a floating number: the shortest round-trip text
    /// (.NET's "R"), set the way Python's repr sets it - its own words for the
    /// values JSON has no word for, and the positional form from 0.0001 up to below
    /// 1e16, where the exponent form takes over.</summary>
    public static string PythonRepr(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsPositiveInfinity(value)) return "Infinity";
        if (double.IsNegativeInfinity(value)) return "-Infinity";

        var negative = double.IsNegative(value);
        // The sign is taken off and put back by hand so the digits can be reworked alone. "R"
        // gives forms such as "1E+16" or "1.5E-05".
        var text = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        // pulled apart into its digits and its decimal place
        var exponent = 0;
        var split = text.IndexOfAny(['E', 'e']);
        if (split >= 0)
        {
            // The exponent keeps its sign, as in "+16" or "-05".
            exponent = int.Parse(text.AsSpan(split + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            text = text[..split];
        }
        var point = text.IndexOf('.');
        var whole = point >= 0 ? text[..point] : text;
        var fraction = point >= 0 ? text[(point + 1)..] : "";
        var digits = whole + fraction;
        // This counts the digits that stand before the decimal point. For "1.5E-05" it is 1 + -5 =
        // -4.
        var position = whole.Length + exponent;           // the decimal place
        var leading = 0;
        while (leading < digits.Length && digits[leading] == '0') leading++;
        digits = digits[leading..];
        // Leading zeros shift the place: "0.0001" gives digits "00001" at place 1, then "1" at
        // place -3.
        position -= leading;
        // Trailing zeros carry no value: 100 gives "1" at place 3.
        digits = digits.TrimEnd('0');
        var sign = negative ? "-" : "";
        // Only a zero leaves no digits, and -0.0 keeps its sign.
        if (digits.Length == 0) return sign + "0.0";
        // the positional form runs while the place's exponent stays between -4
        // and 15 (the lead digit's own exponent, place - 1 - Python's repr)
        if (position > -4 && position <= 16)
        {
            // 0.0001 has place -3 and is written "0.0001".
            if (position <= 0) return sign + "0." + new string('0', -position) + digits;
            // 1e15 has place 16 and is written as a 1 with 15 zeros and ".0".
            if (position >= digits.Length) return sign + digits + new string('0', position - digits.Length) + ".0";
            return sign + digits[..position] + "." + digits[position..];
        }
        // 1e16 has place 17 and becomes "1e+16". 1.5e-05 has place -4 and becomes "1.5e-05".
        var mantissa = digits.Length > 1 ? digits[..1] + "." + digits[1..] : digits;
        var point2 = position - 1;
        // The exponent takes at least two digits, as in "e-05" and "e+308".
        return sign + mantissa + "e" + (point2 < 0 ? "-" : "+") + Math.Abs(point2).ToString("00", CultureInfo.InvariantCulture);
    }

    private static object? ReadValue(ref Utf8JsonReader reader, int depth)
    {
        if (depth > Deepest) throw new JsonException("nested too deep");
        switch (reader.TokenType)
        {
            case JsonTokenType.Null: return null;
            case JsonTokenType.True: return true;
            case JsonTokenType.False: return false;
            case JsonTokenType.String: return reader.GetString();
            case JsonTokenType.Number:
                {
                    // a number with no fraction or exponent is a whole number; one
                    // with either is floating
                    var text = Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan);
                    // Only these three letters make a number floating. "1E5" reads as 100000.0,
                    // while "-0" reads as the whole zero and writes back as "0".
                    if (text.AsSpan().IndexOfAny(['.', 'e', 'E']) < 0)
                        return BigInteger.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                    return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
            case JsonTokenType.StartArray:
                {
                    var list = new List<object?>();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                        list.Add(ReadValue(ref reader, depth + 1));
                    return list;
                }
            case JsonTokenType.StartObject:
                {
                    var map = new Dictionary<string, object?>(StringComparer.Ordinal);
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                    {
                        var key = reader.GetString();
                        // This moves from the key onto its value.
                        reader.Read();
                        // A key given twice keeps its last value, so such a text never writes back
                        // the same and is not canonical.
                        map[key!] = ReadValue(ref reader, depth + 1);
                    }
                    return map;
                }
            default:
                throw new JsonException("not a JSON value");
        }
    }

    /// <summary>
    /// This is the same order Write sorts keys by, for callers that need it.
    /// </summary>
    public static readonly IComparer<string> CodePointOrder = Comparer<string>.Create(CompareCodePoints);
}
