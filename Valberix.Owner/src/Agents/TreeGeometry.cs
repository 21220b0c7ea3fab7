/*
 * Value types for a 2-D point and an axis-aligned rectangle, whose Contains accepts inner
 * rectangles that touch its edges.
 */
namespace Valberix.Owner.Agents;
public readonly record struct TreePoint(double X,double Y);
public readonly record struct TreeRect(double X,double Y,double Width,double Height)
{public double MinX=>X;public double MinY=>Y;public double MaxX=>X+Width;public double MaxY=>Y+Height;public bool Contains(TreeRect inner)=>inner.X>=X&&inner.Y>=Y&&inner.MaxX<=MaxX&&inner.MaxY<=MaxY;}
