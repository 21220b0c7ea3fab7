using System.Collections.Generic;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// A search for read-only lists, which have no IndexOf of their own. Shared here
/// rather than copied into every model that finds itself in a sequence.
/// </summary>
internal static class Lists
{
    /// <summary>The first item equal to this one, by the type's default equality.</summary>
    public static int IndexOf<T>(this IReadOnlyList<T> list, T item)
    {
        // A linear scan from the start, so with duplicates the lowest index is returned.
        for (var index = 0; index < list.Count; index++)
            if (EqualityComparer<T>.Default.Equals(list[index], item))
                return index;

        // Not found gives -1, which Progress filters out with its >= 0 test.
        return -1;
    }
}
