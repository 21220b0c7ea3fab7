using System.Text.Json;

namespace Valberix.Core;

/// <summary>One colour from the catalogue, held as the <c>0..1</c> floats the vector runtime computes in (see
/// AESTHETIC.md, “colour arithmetic”).</summary>
public readonly record struct Rgb(double Red, double Green, double Blue)
{
    /// <summary>The colour as it is written: an RGB triple of bytes, in upper case hexadecimal.</summary>
    public string Hex => $"#{Byte(this.Red):X2}{Byte(this.Green):X2}{Byte(this.Blue):X2}";

    /// <summary>A neutral grey, the same value in every channel.</summary>
    public static Rgb Grey(double white) => new(white, white, white);

    /// <summary>
    /// Clamps before scaling, so an out-of-range channel writes as 00 or FF. For example, 0.62 ×
    /// 255 = 158.1 rounds to 158, which is 9E.
    /// </summary>
    private static int Byte(double part) => (int)System.Math.Round(System.Math.Clamp(part, 0, 1) * 255);
}

/// <summary>
/// An agent or skill's unique glyph — one of the shapes in the catalogue, in one of its tones (see AESTHETIC.md for
/// the catalogue and its pairings).
/// </summary>
/// <remarks>
/// The outer shape is the identity, in a pop colour; the core shape sits behind it in a quiet fill.
/// </remarks>
public sealed record GlyphLook
{
    /// <summary>The CSS opacity of a core — one place, so the renderers and the specification's contrast arithmetic agree.</summary>
    public const double CoreOpacity = 0.38;

    /// <summary>Build the look a name derives to — deterministic, and collision-nudged with <paramref name="attempt" />.</summary>
    public GlyphLook(string name, int attempt = 0)
    {
        // FNV-1a over the name gives the indices: the outer shape, which names the agent, and its tone.
        ulong hash = 0xcbf29ce484222325;
        // Names are lower-cased first, so names differing only in case derive the same look.
        // Attempt 0 adds no suffix, so it matches the plain name. Changing the prefix reshuffles
        // every mark.
        foreach (var b in System.Text.Encoding.UTF8.GetBytes("fleet-glyph-13675:" + name.ToLowerInvariant() + (attempt == 0 ? "" : "#" + attempt)))
        {
            // Relies on ulong multiplication wrapping modulo 2^64, C#'s default unchecked
            // arithmetic. A checked context would throw here.
            hash = (hash ^ b) * 0x100000001b3;
        }

        // Assumes GlyphKind's values run 0..KindCount-1. Adding a kind changes the modulus and so
        // moves existing names to other kinds.
        Kind = (GlyphKind)(int)(hash % (ulong)KindCount);
        // Shifting by 20 bits keeps the tone from being a function of the same low-order remainder
        // that picks the kind. Adding a tone reshuffles every name's tone.
        Tone = (int)((hash >> 20) % (ulong)Tones.Length);
        (Light, Deep) = Tones[Tone];
        // The range is 0 to 6.282. For example, a remainder of 3141 gives 3.141.
        Phase = (hash % 6283) / 1000.0; // roughly 2π, so each member's motion starts part-way round its cycle from the very first render
    }

    /// <summary>The shape of the outer figure.</summary>
    public GlyphKind Kind { get; }

    /// <summary>The index of this look's tone in the catalogue.</summary>
    public int Tone { get; }

    /// <summary>The pop colour: the outer shape's fill where the work is not happening, its stroke where it is.</summary>
    public Rgb Light { get; }

    /// <summary>The pop colour where the work is happening: the outer stroke and the core's fill.</summary>
    public Rgb Deep { get; }

    /// <summary>Where this member's motion starts within its cycle, in radians.</summary>
    public double Phase { get; }

    /// <summary>How many tones the catalogue holds.</summary>
    public static int ToneCount => Tones.Length;

    /// <summary>
    /// Give a team a look each: names in order, kinds distinct until the catalogue runs out of kinds, and tones recorded
    /// with what the team already wears so neighbouring members do not share one (see AESTHETIC.md, “the collision nudge”).
    /// </summary>
    public static IReadOnlyDictionary<string, GlyphLook> Team(IEnumerable<string> names)
    {
        // The result depends on the order of names. Any name that needed a nudge wears a different
        // look here than new GlyphLook(name) gives it alone.
        var looks = new Dictionary<string, GlyphLook>();
        var kinds = new HashSet<GlyphKind>();
        var tones = new HashSet<int>();
        foreach (var name in names)
        {
            // Only a name's first occurrence is kept. The comparison is case-sensitive, so case
            // variants get separate entries even though they hash alike.
            if (looks.ContainsKey(name))
            {
                continue;
            }

            // The catalogue run out — a team larger than it holds — starts the rounds afresh, kinds and tones both.
            if (kinds.Count == KindCount)
            {
                // Kinds and tones wrap independently. Kinds reset after KindCount members and
                // tones after nine, not necessarily on the same member.
                kinds.Clear();
            }

            if (tones.Count == Tones.Length)
            {
                tones.Clear();
            }

            // Takes the first of attempts 0..199 whose kind and tone are both unused in this
            // round. If none qualifies, it falls back to attempt 0 even though that repeats a kind
            // or tone.
            var look = Enumerable.Range(0, 200).Select(attempt => new GlyphLook(name, attempt)).FirstOrDefault(candidate => !kinds.Contains(candidate.Kind) && !tones.Contains(candidate.Tone)) ?? new GlyphLook(name);
            looks[name] = look;
            kinds.Add(look.Kind);
            tones.Add(look.Tone);
        }
        return looks;
    }

    /// <inheritdoc cref="GlyphMotion" />
    public GlyphMotion Motion => MotionOf(this.Kind);

    /// <summary>The motion a kind declares, whatever tone wears it (see <see cref="GlyphMotion" />).</summary>
    public static GlyphMotion MotionOf(GlyphKind kind) => kind switch
    {
        GlyphKind.Sparkle or GlyphKind.Clover or GlyphKind.Flower or GlyphKind.Burst => GlyphMotion.Turn,
        GlyphKind.Squircle or GlyphKind.Hexagon or GlyphKind.Circle or GlyphKind.Drop => GlyphMotion.Breathe,
        _ => GlyphMotion.Rock,
    };

    /// <summary>
    /// The core's anchor on its displaced shape, per kind, as fractions of the mark's size (see AESTHETIC.md, “the
    /// core's anchors”).
    /// </summary>
    public static (double X, double Y) CoreAnchor(GlyphKind kind) => kind switch
    {
        GlyphKind.Moon => (0.71, 0.32),
        GlyphKind.Drop => (0.39, 0.68),
        GlyphKind.Triangle => (0.5, 0.57),
        _ => (0.5, 0.5),
    };

    /// <summary>The kind's name, in lower case.</summary>
    public static string Name(GlyphKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>Every animated mark this look draws, at its position in its cycle — the specification's numbers, one each.</summary>
    public IReadOnlyList<GlyphMove> Moves()
    {
        // Speed runs from 0.9 at phase 0 up to just under 1.1, and it scales durations, so a
        // larger phase means a slower mark. The figure's six-second turn becomes 5.4 to 6.6
        // seconds.
        var speed = 0.9 + 0.2 * Phase / (2 * System.Math.PI);
        // Drop breathes like the other rounded kinds but swings its core instead of turning an
        // orbit.
        return this.Motion switch
        {
            GlyphMotion.Turn =>
            [
                GlyphMove.Turn(GlyphPart.Figure, 2 * System.Math.PI, 6 * speed),
                GlyphMove.Swing(GlyphPart.Figure, GlyphProperty.Scale, 0.86, 1, 1, 0.95 * speed),
                GlyphMove.Turn(GlyphPart.Orbit, -2 * System.Math.PI, 3 * speed),
                GlyphMove.Swing(GlyphPart.Core, GlyphProperty.Scale, 0.75, 1.25, 1, 0.8 * speed),
            ],
            GlyphMotion.Breathe => this.Kind != GlyphKind.Drop
                ? [GlyphMove.Swing(GlyphPart.Figure, GlyphProperty.Scale, 0.8, 1, 1, 0.85 * speed), GlyphMove.Turn(GlyphPart.Orbit, 2 * System.Math.PI, 2.2 * speed)]
                : [GlyphMove.Swing(GlyphPart.Figure, GlyphProperty.Scale, 0.8, 1, 1, 0.85 * speed), GlyphMove.Swing(GlyphPart.Core, GlyphProperty.Scale, 0.6, 1.4, 1, 0.7 * speed)],
            _ =>
            [
                GlyphMove.Swing(GlyphPart.Figure, GlyphProperty.Rotation, -0.3, 0.3, 0, 0.95 * speed),
                GlyphMove.Swing(GlyphPart.Figure, GlyphProperty.Scale, 0.88, 1, 1, 0.95 * speed),
                GlyphMove.Swing(GlyphPart.Core, GlyphProperty.Scale, 0.7, 1.3, 1, 0.7 * speed),
            ],
        };
    }

    /// <summary>The kinds: the catalogue this space draws from.</summary>
    private static readonly int KindCount = System.Enum.GetValues<GlyphKind>().Length;

    /// <summary>The tones, each a light fill with the same pairing's deep colour: the nine pairings of AESTHETIC.md.</summary>
    private static readonly (Rgb Light, Rgb Deep)[] Tones =
    [
        (new Rgb(1, 0.62, 0.54), new Rgb(0.94, 0.34, 0.28)), (new Rgb(1, 0.81, 0.40), new Rgb(0.95, 0.60, 0.09)), (new Rgb(0.79, 0.92, 0.44), new Rgb(0.50, 0.74, 0.17)), (new Rgb(0.47, 0.92, 0.76), new Rgb(0.12, 0.71, 0.53)), (new Rgb(0.49, 0.86, 0.97), new Rgb(0.11, 0.62, 0.83)),
        (new Rgb(0.56, 0.71, 0.99), new Rgb(0.08, 0.44, 0.72)), (new Rgb(0.90, 0.76, 0.58), new Rgb(0.68, 0.45, 0.22)), (new Rgb(0.83, 0.61, 0.98), new Rgb(0.68, 0.16, 0.78)), (new Rgb(0.98, 0.60, 0.81), new Rgb(0.88, 0.27, 0.60)),
    ];
}

/// <summary>
/// One glyph's motion: which element moves, by which rule, over what angles or scales and how long (see
/// AESTHETIC.md, “the motion design”).
/// </summary>
public sealed record GlyphMove(GlyphPart Part, GlyphProperty Property, double From, double To, double Rest, double Seconds, bool Turns)
{
    public const double Tween = 0.25;

    /// <summary>A rotation of <paramref name="part" /> from nought to <paramref name="angle" /> over <paramref name="seconds" />.</summary>
    public static GlyphMove Turn(GlyphPart part, double angle, double seconds) => new(part, GlyphProperty.Rotation, 0, angle, 0, seconds, true);

    /// <summary>A swing between <paramref name="low" /> and <paramref name="high" />, starting from the end that is the rest pose.</summary>
    public static GlyphMove Swing(GlyphPart part, GlyphProperty property, double low, double high, double rest, double seconds)
    {
        // The comparison is exact. Any rest other than low, including one between the bounds,
        // starts from high. The rock rotation (-0.3..0.3, rest 0) therefore runs from 0.3 to -0.3.
        var from = rest == low ? low : high;
        return new(part, property, from, from == low ? high : low, rest, seconds, false);
    }
}

/// <summary>
/// The surface table of a kind in a tone (see AESTHETIC.md): the outer shape in the tone's colours, and the core at
/// its 38 % — every paint and its opacity, and whether the mark moves.
/// </summary>
public sealed record MarkLook
{
    /// <summary>The archived or offline mark: neutral greys in place of the pop colours.</summary>
    public static readonly Rgb AbsentLight = Rgb.Grey(0.62);

    /// <summary>
    /// 0.42 writes as #6B6B6B, darker than AbsentLight's #9E9E9E.
    /// </summary>
    public static readonly Rgb AbsentDeep = Rgb.Grey(0.42);

    /// <summary>The mark of an agent that is gone: no name's look, in the absent greys, still.</summary>
    public static readonly MarkLook Departed = Of(new GlyphLook(""), AgentState.Archived, false);

    /// <summary>The look this mark is drawn from.</summary>
    public GlyphLook Look { get; init; } = default!;

    /// <summary>The look's kind.</summary>
    public GlyphKind Kind => this.Look.Kind;

    /// <summary>The pop colour — the outer shape's stroke on the light surface.</summary>
    public Rgb Light { get; init; }

    /// <inheritdoc cref="GlyphLook.Deep" />
    public Rgb Deep { get; init; }

    /// <summary>The core's fill. A moon core is the pop colour — the crescent's gap is the card, showing through.</summary>
    public Rgb CoreFill { get; init; }

    /// <inheritdoc cref="GlyphLook.CoreOpacity" />
    public double CoreOpacity { get; init; }

    /// <summary>The setup mark draws its outer stroke dashed (see <see cref="Dash" />).</summary>
    public bool Dashed { get; init; }

    /// <summary>The working mark moves by its kind's rule; every rest pose moves nothing.</summary>
    public bool Moves { get; init; }

    /// <summary>The dash pattern, in proportion to the mark's size (see AESTHETIC.md).</summary>
    public static (double On, double Off1, double On2, double Off2) Dash(double size) => (System.Math.Max(1.2, size * 0.06), size * 0.13, size * 0.11, size * 0.05);

    /// <summary>
    /// Derive the surface table of <paramref name="look" /> in an agent's lifecycle state: every paint and its opacity,
    /// and whether motion is alive (see AESTHETIC.md).
    /// </summary>
    public static MarkLook Of(GlyphLook look, AgentState state, bool moves = true)
    {
        // Only archived and offline marks lose their tone. Every other state keeps the pop
        // colours.
        var absent = state is AgentState.Archived or AgentState.Offline;
        var light = absent ? AbsentLight : look.Light;
        var deep = absent ? AbsentDeep : look.Deep;
        // A moon's core takes the (possibly grey) light colour at full opacity. Every other core
        // is white at CoreOpacity. Motion needs both the caller's flag and the Working state.
        return new MarkLook
        {
            Look = look,
            Light = light,
            Deep = deep,
            CoreFill = look.Kind == GlyphKind.Moon ? light : Rgb.Grey(1),
            CoreOpacity = look.Kind == GlyphKind.Moon ? 1 : GlyphLook.CoreOpacity,
            Dashed = state == AgentState.Setup,
            Moves = moves && state == AgentState.Working,
        };
    }
}
