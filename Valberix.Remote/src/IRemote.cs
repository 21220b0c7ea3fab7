using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Remote;

/// <summary>
/// Runs one <see cref="RemoteCall"/> on one host.
/// </summary>
/// <remarks>
/// A session, not a client. Create one per host you deploy to, use it for the
/// calls that host needs, and dispose it — that closes the connection it made.
/// </remarks>
public interface IRemote : IAsyncDisposable
{
    /// <summary>
    /// Runs <paramref name="call"/> on the host.
    /// </summary>
    /// <param name="line">
    /// Called once per line of the companion’s output, as it arrives.
    /// </param>
    /// <returns>
    /// The outcome of the call.
    /// </returns>
    Task<RemoteResult> RunAsync(RemoteCall call, Action<string>? line = null, CancellationToken cancel = default);
}
