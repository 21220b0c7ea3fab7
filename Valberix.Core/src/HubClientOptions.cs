namespace Valberix.Core;
using System;


/// <summary>Bounds a hub client operation belonging to the hub's wire.</summary>
public sealed record HubClientOptions
{
    /// <summary>Latest acceptable pre-connection wait.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Latest acceptable connection, following, send, and response.</summary>
    public TimeSpan WaitTimeout { get; init; } = TimeSpan.FromSeconds(40);
    /// <summary>Latest acceptable post-response read of the completed knowledge.</summary>
    public TimeSpan KnowledgeTimeout { get; init; } = TimeSpan.FromSeconds(90);
    /// <summary>Latest acceptable completed-file response.</summary>
    public TimeSpan FileWhole { get; init; } = MessageAttachment.FileWhole;
    /// <summary>Tolerated read/write silence on a file response or upload.</summary>
    public TimeSpan FileIdle { get; init; } = MessageAttachment.FileIdle;
    /// <summary>
    /// A plain double, unlike the TimeSpan limits around it. Because the init accessor is internal,
    /// only code in this assembly can replace the 25,000 default through an initializer or
    /// with-expression.
    /// </summary>
    internal double UploadFloor { get; init; } = 25_000;
    /// <summary>Latest acceptable wait for one connection handshake.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
}
