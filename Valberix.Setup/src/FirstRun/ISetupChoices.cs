using System;
using System.Collections.Generic;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// Where this PC remembers the answers from one launch to the next. The setup window
/// and the agent settings window share one inside the app and a file in a container -
/// the same names in both, since each container is a machine of its own and stores what
/// this one stores. ("lastDismissedVersion" and the launch-folder name are this one's
/// too, though neither sits beside these names.)
/// </summary>
public interface ISetupChoices
{
    /// <param name="name">One of the <see cref="Choices"/> names.</param>
    string? Get(string name);

    /// <param name="name">One of the <see cref="Choices"/> names.</param>
    /// <param name="value">The answer to keep, or <c>null</c> to forget it.</param>
    void Set(string name, string? value);
}

/// <summary>
/// Kept in memory - for a setup window over some other form of storage, and for tests.
/// </summary>
public sealed class MemoryChoices : ISetupChoices
{
    /// <summary>
    /// Ordinal comparison, so names match exactly, case-sensitively and with no culture rules.
    /// </summary>
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public string? Get(string name) { lock (values) return values.GetValueOrDefault(name); }

    /// <inheritdoc />
    public void Set(string name, string? value)
    {
        // Get and Set take the same lock, so calls from different threads never interleave on the
        // dictionary.
        lock (values)
        {
            // Null removes the name, so a later Get returns null exactly as if it had never been
            // set.
            if (value is null) values.Remove(name);
            else values[name] = value;
        }
    }
}
