using Valberix.Core;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// The welcome animation, stage by stage. The manager's mark sits at the top middle and six agents
/// spread along a curve below it. Each agent's spoke grows out from the middle outward, each agent
/// is sent in turn and makes its own move, and a dot travels along its line.
/// </summary>
internal static class WelcomePlan
{
    /// <summary>What the mark of an agent does once it has been sent.</summary>
    public enum Move { Breathe, Rock, QuarterTurn, SixthTurn, Holds }

    public readonly record struct Pose(double Scale, double Opacity, double Angle);

    public sealed record Agent(double Dx, GlyphKind Kind, int Tone, Move Move);

    public static readonly IReadOnlyList<Agent> Agents = [
        new(-360, GlyphKind.Burst, 4, Move.Breathe), new(-216, GlyphKind.Moon, 1, Move.QuarterTurn),
        new(-72, GlyphKind.Clover, 5, Move.Breathe), new(72, GlyphKind.Drop, 7, Move.Rock),
        new(216, GlyphKind.Hexagon, 0, Move.QuarterTurn), new(360, GlyphKind.Circle, 8, Move.SixthTurn)
    ];

    /// <summary>Nine tones, each a lighter colour for away and a deeper one for home.</summary>
    public static readonly IReadOnlyList<(Rgb Out, Rgb Home)> Tones = [
        (new(1, 0.62, 0.54), new(0.94, 0.34, 0.28)), (new(1, 0.81, 0.40), new(0.95, 0.60, 0.09)),
        (new(0.79, 0.92, 0.44), new(0.50, 0.74, 0.17)), (new(0.47, 0.92, 0.76), new(0.12, 0.71, 0.53)),
        (new(0.49, 0.86, 0.97), new(0.11, 0.62, 0.83)), (new(0.56, 0.71, 0.99), new(0.08, 0.44, 0.72)),
        (new(0.90, 0.76, 0.58), new(0.68, 0.45, 0.22)), (new(0.83, 0.61, 0.98), new(0.68, 0.16, 0.78)),
        (new(0.98, 0.60, 0.81), new(0.88, 0.27, 0.60))
    ];

    public const double ManagerSize = 100, AgentSize = 56;
    public const GlyphKind ManagerKind = GlyphKind.Sparkle;
    public const int ManagerTone = 3;

    /// <summary>When each agent's spoke starts to grow: nearest the middle first, then outward,
    /// seventy milliseconds apart.</summary>
    public static double Grows(int index)
    {
        // Ties in distance go to the lower index, so the order is 2, 3, 1, 4, 0, 5 and the spokes
        // start at 0.28, 0.35, 0.42, 0.49, 0.56 and 0.63 s.
        var order = Enumerable.Range(0, Agents.Count).OrderBy(i => Math.Abs(Agents[i].Dx)).ThenBy(i => i).ToList();
        return 0.28 + 0.07 * order.IndexOf(index);
    }

    /// <summary>The order in which the agents are sent.</summary>
    public static readonly IReadOnlyList<int> Turns = [2, 4, 0, 5, 1, 3];
    /// <summary>
    /// With the order 2, 4, 0, 5, 1, 3, agent 2 is sent at 2.0 s and agent 3 last at 4.25 s; an
    /// index missing from Turns would get 1.55 s.
    /// </summary>
    public static double Sent(int index) => 2.0 + 0.45 * Turns.ToList().IndexOf(index);

    /// <summary>When a mark grows in, when it makes its move and which move it makes. Without an
    /// agent it is the manager's mark, which grows at once and breathes.</summary>
    public static (double Grows, double Sent, Move Move) Times(int? agent) =>
        agent is not { } a ? (0, 1.75, Move.Breathe) :
        (Grows(a) + 0.34, Sent(a) + 0.72, Agents[a].Move);

    /// <summary>
    /// Never above 1 and never below LeastScale, even if the figure then overflows. A column of
    /// zero or less is ignored; a 600 wide column gives 600 / 776 ≈ 0.77.
    /// </summary>
    public static double Scale(double column, double? room, double words)
    {
        var scale = 1.0;
        if (column > 0) scale = Math.Min(scale, column / Width);
        if (room is { } h) scale = Math.Min(scale, (h - words - 1) / (Height + TeamGap + TitleGap));
        return Math.Max(LeastScale, scale);
    }

    /// <summary>The least the figure and its typography may be compressed to.</summary>
    public const double LeastScale = 0.4;

    /// <summary>A mark's scale, opacity and angle at a moment: grown in first, then its move.</summary>
    public static Pose PoseAt(int? agent, double t)
    {
        var (grows, sent, move) = Times(agent);
        var scale = t < grows ? 0.5 : Curves.Between(t, grows, 0.8, 0.5, 1, Curves.Arrive);
        var dots = t < grows ? 0 : Curves.Between(t, grows, 0.8, 0, 1, Curves.Arrive);
        var angle = 0.0;
        if (t >= sent)
        {
            var u = t - sent;
            switch (move)
            {
                case Move.Breathe:
                    // Swells to 1.14 over 0.45 s and settles back over 0.55 s, one second in all.
                    scale = u < 0.45 ? Curves.Between(u, 0, 0.45, 1, 1.14, Curves.EaseInOut)
                                     : Curves.Between(u, 0.45, 0.55, 1.14, 1.0, Curves.EaseInOut);
                    break;
                case Move.QuarterTurn or Move.SixthTurn:
                    var turn = move == Move.QuarterTurn ? 90.0 : 60.0;
                    // After 1.1 s the angle drops back to 0 rather than holding the turned
                    // measure.
                    angle = u < 1.1 ? Curves.Between(u, 0, 1.1, 0, turn, Curves.Turn) : 0;
                    break;
                case Move.Rock:
                    // Spans of 0.33, 0.44 and 0.33 s meet end to end, so the rock lasts 1.1 s and
                    // finishes level.
                    angle = u < 0.33 ? Curves.Between(u, 0, 0.33, 0, -9, Curves.EaseInOut)
                          : u < 0.77 ? Curves.Between(u, 0.33, 0.44, -9, 9, Curves.EaseInOut)
                                     : Curves.Between(u, 0.77, 0.33, 9, 0, Curves.EaseInOut);
                    break;
            }
        }
        return new(scale, dots, angle);
    }
    public static double Grown(int index, double t) => Curves.Between(t, Grows(index), 0.6, 0, 1, Curves.Draw);
    public static (double Position, double Opacity) Dot(int index, double t)
    {
        var sent = Sent(index);
        var position = t < sent ? 0 : Curves.Between(t, sent, 0.8, 0, 1, Curves.Travel);
        // Fades in to 0.9 over 0.096 s, holds, then fades over 0.12 s to vanish at 0.8 s, as the
        // travel ends.
        var opacity = t < sent ? 0
                    : t < sent + 0.096 ? Curves.Between(t, sent, 0.096, 0, 0.9, Curves.Linear)
                    : t < sent + 0.68 ? 0.9 : Curves.Between(t, sent + 0.68, 0.12, 0.9, 0, Curves.Linear);
        return (position, opacity);
    }

    public static double Words(double t) => Curves.Between(t, 0.9, 0.5, 0, 1, Curves.EaseOut);

    /// <summary>When every one of them is done: each agent's move finished and the last dot arrived.</summary>
    public static double Ends => Agents.Select((_, i) => Sent(i) + 0.72 + 1.15)
                                       .Append(Sent(Turns[^1]) + 0.8).Max();

    /// <summary>
    /// Fifty is half of ManagerSize, so the manager's mark touches the top edge.
    /// </summary>
    public static (double X, double Y) ManagerAt => (Width / 2, 50);
    /// <summary>
    /// Agents rise toward the ends: Dx 0 would sit at y 210, and Dx ±360 at 368 − 18.14 − 158 ≈
    /// 191.86.
    /// </summary>
    public static (double X, double Y) At(WelcomePlan.Agent agent) =>
        (Width / 2 + agent.Dx, 368 - 0.00014 * agent.Dx * agent.Dx - Top);
    public const double TeamGap = 48, TitleGap = 32;

    /// <summary>Spoke from the manager's mark to the agent's: both centres, and the points ninety-six
    /// below and above them where the line leaves and arrives.</summary>
    public static ((double X, double Y) From, (double X, double Y) Leaves, (double X, double Y) Arrives, (double X, double Y) To) Line(WelcomePlan.Agent agent)
    {
        var (x0, y0) = ManagerAt;
        var (x1, y1) = At(agent);
        return ((x0, y0), (x0, y0 + 96), (x1, y1 - 96), (x1, y1));
    }

    /// <summary>Where the dot sits inside a mark, as a fraction of its size, and how large it is.</summary>
    public static ((double X, double Y) Position, double Scale) DotOf(bool manager) => manager
        ? ((0.655, 0.345), 0.19) : ((0.5, 0.5), 0.18);
    private const double Top = 158;
    /// <summary>
    /// The outermost centres at ±360 plus half an agent on each side: 776.
    /// </summary>
    public static double Width => 2 * Agents.Max(a => Math.Abs(a.Dx)) + AgentSize;
    /// <summary>
    /// The lowest agent centre, 210, plus half an AgentSize.
    /// </summary>
    public static double Height => 238;
}
