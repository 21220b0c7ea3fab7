#nullable enable
using System;

namespace Valberix.Remote;

/// <summary>
/// Everything it takes to run one thing somewhere else once: where, by whom, with what key check, and
/// what to send for standard input.
/// </summary>
public sealed record RemoteCall(RemoteTarget Target, string Program, byte[]? Input, RemoteLogin Login,
                                HostKeyRule HostKey, TimeSpan Connect)
{
    /// <summary>The default limit of a call: ten minutes.</summary>
    public static readonly TimeSpan DefaultLimit = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long to wait for the connection to be made and negotiated before it is given up on:
    /// 20 seconds. It is not the whole of the run, that is <see cref="Limit"/>.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The most the run may take, connect and the program together.
    /// </summary>
    public TimeSpan Limit { get; init; } = DefaultLimit;

    /// <summary>
    /// Only the target is printed. The generated record text would list every member, the program
    /// among them, so this keeps the program, input and login out of any text made from a call.
    /// </summary>
    public override string ToString() => $"RemoteCall {{ Target = {Target} }}";
}
