/*
 * An immutable path of tool keys, where Open appends a key not yet held and Up drops the last one;
 * Task is the empty path.
 */
using System.Collections.Immutable;
using Valberix.Core;

namespace Valberix.Windows.Pages;

/// <summary>The chain of opened tools, from the outermost to the deepest.</summary>
internal sealed record ChildPath(ImmutableList<ToolKey> Keys)
{
    public static readonly ChildPath Task = new(ImmutableList<ToolKey>.Empty);

    public ToolKey? Deepest => Keys.Count > 0 ? Keys[Keys.Count - 1] : null;

    public bool Holds(ToolKey key) => Keys.Contains(key);

    /// <summary>
    /// Opening a key that is already on the path, even in the middle, returns this same path
    /// unchanged.
    /// </summary>
    public ChildPath Open(ToolKey key) => Holds(key) ? this : new ChildPath(Keys.Add(key));

    public ChildPath Up() => Keys.Count > 0 ? new ChildPath(Keys.RemoveAt(Keys.Count - 1)) : this;
}
