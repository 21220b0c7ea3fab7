using System.Text.Json.Serialization;

namespace Valberix.Setup.RootJobs;

public sealed partial class KeptConnections
{
    /// <summary>
    /// Runs a read or a write of the file up to <see cref="Tries"/> times, <see cref="RetryWait"/> apart, while it fails
    /// for a passing reason (the file held open by another program); the last failure is thrown.
    /// </summary>
    private static T Retried<T>(Func<T> work) => RecordFiles.Retried(work, Tries, RetryWait);
}

/// <summary>One kept SSH connection: the host, user and port that reached a server, and the host the port was given for.</summary>
public sealed record KeptConnection(string Host, string User, int Port, string? PortGivenFor);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Dictionary<string, KeptConnection>))]
internal sealed partial class KeptJson : JsonSerializerContext;
