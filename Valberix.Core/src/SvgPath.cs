using System.Globalization;

namespace Valberix.Core;

/// <summary>
/// An SVG path ("d"), parsed and written back absolute: relative commands resolve
/// against the current point, `H` and `V` become the `L` they mean, smooth
/// curves get their reflected control point written out, and the whitespace and
/// comma runs SVG allows between numbers collapse to one space.
///
/// `Number` formats with InvariantCulture: a German machine would emit `10,5`,
/// and that comma is one of this grammar's own separators.
/// </summary>
public static class SvgPath
{
    public readonly record struct Segment(char Op, double[] Args);

    /// <summary>`d` as absolute parts, one per command — `L` for each point of a
    /// lineto continuation. Unknown letters throw, because a path this parser
    /// cannot read must not be shipped.</summary>
    public static string Absolute(string data) => Write(Parse(data));

    public static IReadOnlyList<Segment> Parse(string data)
    {
        var reader = new Reader(data);
        var parts = new List<Segment>();
        double x = 0, y = 0;             // current point
        double startX = 0, startY = 0;   // the subpath's start, for `Z`
        double curveX = 0, curveY = 0;   // the last control point, for `S` and `T`
        var last = ' ';
        // The point starts at the origin, so a leading relative `m` is read as absolute.
        var first = reader.Command() ?? throw new FormatException("a path with no command");
        if (first != 'M' && first != 'm')
        {
            throw new FormatException($"a path that starts with {first}");
        }
        var command = first;
        while (true)
        {
            var relative = char.IsLower(command);
            var op = char.ToUpperInvariant(command);
            if (op == 'Z')
            {
                // `last` is cleared, so an S or T right after Z uses the current point as its
                // control point.
                parts.Add(new Segment('Z', []));
                (x, y) = (startX, startY);
                last = ' ';
            }
            else
            {
                do
                {
                    // The offsets are taken again for each group, so repeated relative groups
                    // chain from the point the previous group reached.
                    var dx = relative ? x : 0;
                    var dy = relative ? y : 0;
                    switch (op)
                    {
                        case 'M':
                            (x, y) = (dx + reader.Number(), dy + reader.Number());
                            parts.Add(new Segment('M', [x, y]));
                            (startX, startY) = (x, y);
                            // From here on the pairs are lineto, and `relative` keeps its value,
                            // so "m10 10 5 5" becomes M10 10 L15 15.
                            op = 'L'; // implicit lineto, and for the next pair of a lineto run
                            break;
                        case 'L':
                            (x, y) = (dx + reader.Number(), dy + reader.Number());
                            parts.Add(new Segment('L', [x, y]));
                            break;
                        case 'H':
                            x = dx + reader.Number();
                            parts.Add(new Segment('L', [x, y]));
                            break;
                        case 'V':
                            y = dy + reader.Number();
                            parts.Add(new Segment('L', [x, y]));
                            break;
                        case 'C' or 'S':
                            double c1x, c1y;
                            // When the previous part was a cubic, the current point (10,0) and its
                            // last control point (8,2) give (12,-2). Otherwise the first control
                            // point is the current point itself.
                            if (op == 'S')
                            {
                                // The previous cubic's second control point, reflected.
                                (c1x, c1y) = last == 'C' ? (2 * x - curveX, 2 * y - curveY) : (x, y);
                            }
                            else
                            {
                                (c1x, c1y) = (dx + reader.Number(), dy + reader.Number());
                            }
                            var c2x = dx + reader.Number();
                            var c2y = dy + reader.Number();
                            (x, y) = (dx + reader.Number(), dy + reader.Number());
                            (curveX, curveY) = (c2x, c2y);
                            parts.Add(new Segment('C', [c1x, c1y, c2x, c2y, x, y]));
                            break;
                        case 'Q' or 'T':
                            double cqx, cqy;
                            if (op == 'T')
                            {
                                (cqx, cqy) = last == 'Q' ? (2 * x - curveX, 2 * y - curveY) : (x, y);
                            }
                            else
                            {
                                (cqx, cqy) = (dx + reader.Number(), dy + reader.Number());
                            }
                            (x, y) = (dx + reader.Number(), dy + reader.Number());
                            (curveX, curveY) = (cqx, cqy);
                            parts.Add(new Segment('Q', [cqx, cqy, x, y]));
                            break;
                        case 'A':
                            // rx ry phi large-arc sweep x y — the flags are single
                            // 0/1 digits that may run together with no separator.
                            var rx = Math.Abs(reader.Number());
                            // Negative radii count as their absolute value.
                            var ry = Math.Abs(reader.Number());
                            var rotation = reader.Number();
                            var large = reader.Flag();
                            var sweep = reader.Flag();
                            (x, y) = (dx + reader.Number(), dy + reader.Number());
                            parts.Add(new Segment('A', [rx, ry, rotation, large, sweep, x, y]));
                            break;
                        default:
                            throw new FormatException($"an unknown command {command}");
                    }
                    // Only C and Q are remembered. S and T are written as C and Q, so a chain of
                    // smooth curves keeps reflecting. Any other command ends the reflection.
                    last = parts[^1].Op is 'C' or 'Q' ? parts[^1].Op : ' ';
                } while (reader.NumberNext());
            }
            var next = reader.Command();
            if (next is null)
            {
                break;
            }
            command = next.Value;
        }
        return parts;
    }

    /// <summary>The parts, written once: each command letter followed by its
    /// numbers, single-spaced, in one fixed number format.</summary>
    public static string Write(IEnumerable<Segment> segments)
        => string.Join(" ", segments.Select(s =>
            $"{s.Op}{string.Join(" ", s.Args.Select(Number))}"));

    public static string Number(double value)
    {
        // NaN and infinities throw, because no SVG number can hold them.
        if (!double.IsFinite(value))
        {
            throw new FormatException("a number that is not finite");
        }
        var rounded = Math.Round(value, 4);
        // Anything that rounds to zero, including negative zero, prints as "0" rather than "-0".
        // For example, 1.23456 prints as "1.2346", 2.5 as "2.5" and 3 as "3".
        return (rounded == 0 ? 0 : rounded).ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>A rectangle with rounded corners ("rx"/"ry", neither = square), as
    /// path parts rather than the SVG element.</summary>
    public static IReadOnlyList<Segment> Rect(
        double x, double y, double width, double height, double? rx, double? ry)
    {
        // A missing radius takes the other axis's radius, then each is capped at half the side.
        // With width 10 and rx 8, the horizontal radius is 5.
        var (ox, oy) = (Math.Min(rx ?? ry ?? 0, width / 2), Math.Min(ry ?? rx ?? 0, height / 2));
        // One corner arc: radius (ox, oy), no rotation, small arc, clockwise
        // (y grows downward), from the current point to (toX, toY).
        Segment Corner(double toX, double toY) => new('A', [ox, oy, 0, 0, 1, toX, toY]);
        var (right, bottom) = (x + width, y + height);
        // A zero or negative radius on either axis gives square corners.
        if (ox <= 0 || oy <= 0)
        {
            return [
                new Segment('M', [x, y]), new Segment('L', [right, y]),
                new Segment('L', [right, bottom]), new Segment('L', [x, bottom]),
                new Segment('Z', []),
            ];
        }
        // Four straight sides, each followed by its corner arc.
        return [
            new Segment('M', [x + ox, y]), new Segment('L', [right - ox, y]), Corner(right, y + oy),
            new Segment('L', [right, bottom - oy]), Corner(right - ox, bottom),
            new Segment('L', [x + ox, bottom]), Corner(x, bottom - oy),
            new Segment('L', [x, y + oy]), Corner(x + ox, y),
            new Segment('Z', []),
        ];
    }

    /// <summary>An ellipse as two arcs, as path parts rather than the SVG
    /// element.</summary>
    public static IReadOnlyList<Segment> Ellipse(double cx, double cy, double rx, double ry)
        => [
            new Segment('M', [cx - rx, cy]),
            new Segment('A', [rx, ry, 0, 1, 1, cx + rx, cy]),  // the top half
            new Segment('A', [rx, ry, 0, 1, 1, cx - rx, cy]),   // and back
            new Segment('Z', []),
        ];

    /// <summary>A polygon's points ("x,y x,y …") as `M … L … Z`.</summary>
    public static IReadOnlyList<Segment> Polygon(string points)
    {
        var reader = new Reader(points);
        var parts = new List<Segment>();
        // An odd count of numbers throws on the missing y.
        while (reader.NumberNext())
        {
            parts.Add(new Segment(parts.Count == 0 ? 'M' : 'L',
                [reader.Number(), reader.Number()]));
        }
        // With fewer than three points there is no area to close.
        if (parts.Count < 3)
        {
            throw new FormatException("a polygon of fewer than three points");
        }
        parts.Add(new Segment('Z', []));
        return parts;
    }

    /// <summary>A rotation about (cx, cy) — clockwise on a screen whose y grows
    /// downward. An arc's x-axis rotation turns with the path.</summary>
    public static IReadOnlyList<Segment> Rotated(
        IEnumerable<Segment> segments, double degrees, double cx, double cy)
    {
        // Degrees are converted to radians. Rotating (1,0) by 90 about (0,0) gives (0,1), which is
        // downward on screen and so clockwise.
        var (cos, sin) = (Math.Cos(degrees * Math.PI / 180), Math.Sin(degrees * Math.PI / 180));
        return Mapped(segments, (x, y) => (
            cx + (x - cx) * cos - (y - cy) * sin,
            cy + (x - cx) * sin + (y - cy) * cos), arc => arc[2] += degrees);
    }

    /// <summary>The left-right mirror: a reflection reverses rotation, so an
    /// arc's sweep flips with its rotation to stay the same ellipse.</summary>
    public static IReadOnlyList<Segment> Mirrored(IEnumerable<Segment> segments, double side)
        => Mapped(segments, (x, y) => (side - x, y), arc =>
        {
            arc[2] = -arc[2];
            // A flag of 0 becomes 1 and a flag of 1 becomes 0.
            arc[4] = 1 - arc[4];
        });

    private static IReadOnlyList<Segment> Mapped(
        IEnumerable<Segment> segments,
        Func<double, double, (double X, double Y)> point, Action<double[]> arc)
        => segments.Select(s =>
        {
            // Args is an array, so it is cloned to leave the caller's segments unchanged.
            var args = (double[])s.Args.Clone();
            // An arc maps only its end point (indices 5 and 6). Radii, rotation and flags are left
            // for `arc` to adjust.
            for (var i = s.Op == 'A' ? 5 : 0; i + 1 < args.Length; i += 2)
            {
                (args[i], args[i + 1]) = point(args[i], args[i + 1]);
            }
            if (s.Op == 'A')
            {
                arc(args);
            }
            return s with { Args = args };
        }).ToArray();

    /// <summary>A path's text, read left to right.</summary>
    private sealed class Reader(string text)
    {
        private int at;

        private void Skip()
        {
            // Commas count as separators just like whitespace, so runs of either are skipped
            // together.
            while (at < text.Length && (char.IsWhiteSpace(text[at]) || text[at] == ','))
            {
                at++;
            }
        }

        public char? Command()
        {
            Skip();
            if (at == text.Length)
            {
                return null;
            }
            var c = text[at];
            if ("MmLlHhVvCcSsQqTtAaZz".IndexOf(c) < 0)
            {
                throw new FormatException($"'{c}' where a command should stand, at {at}");
            }
            at++;
            return c;
        }

        public bool NumberNext()
        {
            Skip();
            // Only a sign, a digit or a dot starts a number, so a command letter ends the run.
            return at < text.Length && (char.IsAsciiDigit(text[at]) || text[at] is '+' or '-' or '.');
        }

        /// <summary>One number, in the SVG grammar: optional sign, digits,
        /// optional fraction and exponent.</summary>
        public double Number()
        {
            Skip();
            var start = at;
            if (at < text.Length && text[at] is '+' or '-')
            {
                at++;
            }
            var digits = Digits();
            // A second dot starts a new number, so "1.5.5" reads as 1.5 and then .5. Both "5." and
            // ".5" are accepted.
            if (at < text.Length && text[at] == '.')
            {
                at++;
                digits += Digits();
            }
            // A bare sign or dot with no digits throws.
            if (digits == 0)
            {
                throw new FormatException($"no number at {start}");
            }
            // The exponent is taken only when a digit follows it, optionally after a sign: "2e3"
            // reads as 2000. In "1e" the `e` is left unread, and the next command read throws.
            if (at + 1 < text.Length && text[at] is 'E' or 'e'
                && (char.IsAsciiDigit(text[at + 1])
                    || (at + 2 < text.Length && text[at + 1] is '+' or '-'
                        && char.IsAsciiDigit(text[at + 2]))))
            {
                // This skips the `e` and one more character, which is either the sign or the first
                // digit; Digits reads the rest.
                at += 2;
                Digits();
            }
            return double.Parse(text.AsSpan(start, at - start),
                NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>One arc flag: a single `0` or `1`, so flags that run
        /// together with no separator are read one digit each.</summary>
        public double Flag()
        {
            Skip();
            if (at == text.Length || text[at] is not ('0' or '1'))
            {
                throw new FormatException($"no arc flag at {at}");
            }
            // Converts the character '0' or '1' to the value 0 or 1.
            return text[at++] - '0';
        }

        private int Digits()
        {
            var start = at;
            while (at < text.Length && char.IsAsciiDigit(text[at]))
            {
                at++;
            }
            return at - start;
        }
    }
}
