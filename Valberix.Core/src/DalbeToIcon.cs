/*
 * Describes an icon as an id, key, group, name, tone and a list of path parts, plus paint and
 * palette records used to colour such parts. Mirroring an icon rewrites only its parts' path data.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;

namespace Valberix.Core;

public sealed record DalbeToIcon(
    DalbeToIconId Id,
    string Key,
    string Group,
    string Name,
    DalbeToTone Tone,
    IReadOnlyList<DalbeToPart> Parts)
{
    /// <summary>
    /// Each part's Data is parsed, mirrored against DalbeToIcons.Side and written back as a string,
    /// while every other part field is kept as is.
    /// </summary>
    public DalbeToIcon Mirrored() =>
        this with
        {
            Parts = Parts
                .Select(p => p with { Data = SvgPath.Write(SvgPath.Mirrored(SvgPath.Parse(p.Data), DalbeToIcons.Side)) })
                .ToArray(),
        };
}

public readonly record struct DalbeToPaint(Rgb Top, Rgb Bottom, double Opacity, double Stroke)
{
    /// <summary>
    /// A single colour fills both Top and Bottom.
    /// </summary>
    public DalbeToPaint(Rgb color, double opacity = 1.0, double stroke = 0.0)
        : this(color, color, opacity, stroke) { }
}

public sealed record DalbeToPalette(
    (Rgb Violet, Rgb Indigo) Rest,
    Rgb Secondary,
    double SecondaryOpacity,
    Rgb Cut,
    (Rgb Violet, Rgb Indigo) Violet,
    (Rgb Violet, Rgb Indigo) Orange,
    (Rgb Violet, Rgb Indigo) Green,
    (Rgb Violet, Rgb Indigo) Red)
{
    /// <summary>
    /// Any other tone, including undeclared enum values, falls back to the Violet pair; each pair's
    /// first element becomes Top and its second becomes Bottom.
    /// </summary>
    public (Rgb Top, Rgb Bottom) Lit(DalbeToTone tone) =>
        tone switch
        {
            DalbeToTone.Orange => Orange,
            DalbeToTone.Green => Green,
            DalbeToTone.Red => Red,
            _ => Violet,
        };
}
