/*
 * Turns optional JSON nodes into immutable records that describe server SSH access, hub hardening
 * state, OS identity, and vault and desktop security flags. Each record has a static Read method
 * that maps a wrong shape to an empty or flagged result instead of throwing. Most fields are
 * pulled through JsonRead helpers.
 */
using System.Text.Json;

namespace Valberix.Owner.Servers;

public sealed record ServerAccess(ServerSsh? Ssh, bool IsRead)
{
    /// <summary>
    /// There are three outcomes: null when the node is absent or JSON null, IsRead false when the
    /// shape is malformed, and IsRead true when it parses.
    /// </summary>
    public static ServerAccess? Read(JsonElement? value)
    {
        if (
            value is not { } node
            || node.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        )
        {
            return null;
        }

        if (
            node.ValueKind != JsonValueKind.Object
            || !node.TryGetProperty("ssh", out var ssh)
        )
        {
            return new ServerAccess(null, false);
        }

        // An explicit "ssh": null is still a valid read. It means no SSH settings, unlike a
        // malformed value.
        if (ssh.ValueKind == JsonValueKind.Null)
        {
            return new ServerAccess(null, true);
        }

        if (ssh.ValueKind != JsonValueKind.Object)
        {
            return new ServerAccess(null, false);
        }

        string? user = null;
        int? port = null;

        // A missing or null user leaves user null. Any other non-string value rejects the whole
        // record, not just this field.
        if (
            ssh.TryGetProperty("user", out var userNode)
            && userNode.ValueKind != JsonValueKind.Null
        )
        {
            if (userNode.ValueKind != JsonValueKind.String)
            {
                return new ServerAccess(null, false);
            }

            user = userNode.GetString();
        }

        if (
            ssh.TryGetProperty("port", out var portNode)
            && portNode.ValueKind != JsonValueKind.Null
        )
        {
            // TryGetInt32 also fails on fractions and out-of-range numbers, so 22.5 or 3000000000
            // make the record unread.
            if (
                portNode.ValueKind != JsonValueKind.Number
                || !portNode.TryGetInt32(out var portNumber)
            )
            {
                return new ServerAccess(null, false);
            }

            port = portNumber;
        }

        return new ServerAccess(new ServerSsh(user, port), true);
    }
}

public sealed record HubHardening(
    bool? SshKeysOnly,
    bool? NpmRule,
    double? At,
    double? ClaimedAt,
    bool? MemoryGuard = null,
    bool? RestartGuard = null
)
{
    /// <summary>
    /// At counts as current when time minus At lies in [-5, 600). For example, with At = 1000, time
    /// 995 gives -5 (current) and time 1600 gives 600 (not current). A null At is never current.
    /// </summary>
    public bool IsCurrent(double time) =>
        At is { } value && time - value >= -5d && time - value < 600d;

    public static HubHardening? Read(JsonElement? value)
    {
        if (
            value is not { } node
            || node.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        )
        {
            return null;
        }

        // A present but non-object node still yields a record with every field null, so callers
        // can tell it apart from an absent node, which yields null.
        return node.ValueKind != JsonValueKind.Object
            ? new HubHardening(
                null,
                null,
                null,
                null,
                null,
                null
            )
            : new HubHardening(
                JsonRead.Bool(node, "ssh_keys_only"),
                JsonRead.Bool(node, "npm_rule"),
                JsonRead.FiniteDouble(node, "at"),
                JsonRead.FiniteDouble(node, "claimed_at"),
                JsonRead.Bool(node, "memory_guard"),
                JsonRead.Bool(node, "restart_guard")
            );
    }
}

public sealed record MachineOs(string? Name = null, string? Kernel = null)
{
    /// <summary>
    /// The element is not nullable, and a non-object yields an empty MachineOs rather than null.
    /// </summary>
    public static MachineOs Read(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object
            ? new MachineOs(
                JsonRead.String(value, "name"),
                JsonRead.String(value, "kernel")
            )
            : new MachineOs();
}

public sealed record MachineVaultSecurity(
    string? Mode = null,
    bool? Isolated = null,
    bool? Callers = null,
    bool? Creates = null
)
{
    /// <summary>
    /// Unlike ServerAccess, any non-object value yields null here, whether it is absent, null or
    /// malformed.
    /// </summary>
    public static MachineVaultSecurity? Read(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.Object } node
            ? new MachineVaultSecurity(
                JsonRead.String(node, "mode"),
                JsonRead.Bool(node, "isolated"),
                JsonRead.Bool(node, "callers"),
                JsonRead.Bool(node, "creates")
            )
            : null;
}

public sealed record MachineDesktopSecurity(
    bool? Locked = null,
    bool? Chrome = null,
    bool? Extension = null,
    bool? Browser = null,
    bool? ChatGpt = null,
    bool? ChatGptApp = null
)
{
    /// <summary>
    /// This follows the same rule: only a JSON object produces a record.
    /// </summary>
    public static MachineDesktopSecurity? Read(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.Object } node
            ? new MachineDesktopSecurity(
                JsonRead.Bool(node, "locked"),
                JsonRead.Bool(node, "chrome"),
                JsonRead.Bool(node, "extension"),
                JsonRead.Bool(node, "browser"),
                JsonRead.Bool(node, "chatgpt"),
                JsonRead.Bool(node, "chatgpt_app")
            )
            : null;
}
