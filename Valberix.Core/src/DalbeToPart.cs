namespace Valberix.Core;

/// <summary>
/// One drawn part of the soft wordmark. "Soft" is what the program calls a drawing, as opposed
/// to a picture: no clip art and no font are used, so the mark stays sharp at any size.
///
/// Data is SVG path data — one or more subpaths drawn with the even-odd fill rule, so a letter
/// drawn as a large shape with a small one cut out of its middle needs no separate shape for
/// the hole.
/// </summary>
public sealed record DalbeToPart(
    DalbeToLayer Layer,
    DalbeToShape Shape,
    string Data);
