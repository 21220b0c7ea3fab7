#nullable enable
using System.Collections.Generic;

namespace Valberix.Remote;

/// <summary>
/// What came back from running a line on a server: the exit status if there was one, the output, the
/// errors, and the failure if there was no exit status.
/// </summary>
public sealed record RemoteResult(int? ExitStatus, string Output, string Errors, RemoteFailure? Failure)
{
    /// <summary>
    /// Which login ways were tried, in order.
    /// </summary>
    public IReadOnlyList<string> LoginWays { get; init; }
}
