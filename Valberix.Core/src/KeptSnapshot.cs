namespace Valberix.Core;

/// <summary>
/// snapshot.json: the last snapshot read, as the hub's body in base64, with the hub it came from,
/// its ETag and when it was read (seconds).
/// </summary>
internal sealed record KeptSnapshot(string Hub, string? ETag, double At, string Body);
