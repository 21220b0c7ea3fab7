namespace Valberix.Core;

/// <summary>
/// Database-local state marker for a floor/global sync run.
/// </summary>
public sealed record StateCursor(
    string Database,
    long Seq);
