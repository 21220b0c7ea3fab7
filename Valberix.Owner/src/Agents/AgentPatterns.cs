namespace Valberix.Owner.Agents;

/// <summary>A point in the reporting tree, in pixels from the area's top-left.</summary>
public sealed record TreePoint(double X, double Y);

/// <summary>A rectangle in the reporting tree, in pixels from the area's top-left.</summary>
public sealed record TreeRect(double X, double Y, double Width, double MaxY);
