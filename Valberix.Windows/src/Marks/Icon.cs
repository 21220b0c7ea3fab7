namespace Valberix.Windows.Marks;

/// <summary>
/// One action badge glyph: the side of the viewport it was
/// authored for and its path geometry.
/// </summary>
public sealed record Icon(double Side, string Data);
