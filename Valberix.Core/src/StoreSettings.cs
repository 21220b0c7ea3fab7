using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;using System.Threading;

namespace Valberix.Core;

/// <summary>The hub heads remembered on this machine. Only an owner's own hub records
/// its role: a device holds no account at one, and the absent role is what says so.</summary>
internal sealed record KeptHub(string Hub, string? Role = null)
{
    /// <summary>The role that owns hubs, stored as the hub's own word.</summary>
    public const string OwnerRole = "owner";

    /// <summary>
    /// Every role but Owner is stored as null, so RoleThere reads it back as Device. Of(hub, Owner)
    /// gives Role "owner" and any other role gives null.
    /// </summary>
    public static KeptHub Of(Uri hub, HubRole role) =>
        new(hub.ToString(), role == HubRole.Owner ? OwnerRole : null);

    /// <summary>The role the machine claims to hold there.</summary>
    public HubRole RoleThere() => Role == OwnerRole ? HubRole.Owner : HubRole.Device;
}

/// <summary>A file the user has staged to send or received back from another device. Once
/// uploaded, the <see cref="MessageAttachment"/> is the reference every client gets.</summary>
public sealed record StagedFile
{
    public required Guid RequestId { get; init; }

    public required string Name { get; init; }

    public required string Mime { get; init; }

    public required long Size { get; init; }

    public MessageAttachment? File { get; init; }

    public string? Failure { get; init; }

    /// <summary>Whether the file is an app's zip.</summary>
    public bool AppZip { get; init; }

    /// <summary>Where the downloaded file sits, set once it has been saved.</summary>
    public string? Place { get; init; }

    /// <summary>When the file is due to be sent again; cleared when its upload starts over.</summary>
    public double? RetryBy { get; init; }

    /// <summary>
    /// Id is null until the file is uploaded, and IsOnHub is true exactly when File is set.
    /// </summary>
    public long? Id => File?.Id;

    public bool IsOnHub => File is not null;
}
