/*
 * Turns JSON readings reported for a machine into immutable records of its security state, remote
 * access, needs and agent resource use. Each record's static Read checks the element's kind and
 * pulls fields through JsonRead helpers. When the JSON has the wrong shape, Read returns either
 * null or a record whose fields are null. Nested vault and desktop sections are handed to their
 * own Read methods.
 */
using System.Text.Json;

namespace Valberix.Owner.Servers;

public sealed record MachineSecurity(
    bool? UnattendedUpgrades = null,
    long? PendingSecurity = null,
    bool? RebootRequired = null,
    string? Firewall = null,
    bool? Tailscale = null,
    MachineVaultSecurity? Vault = null,
    MachineDesktopSecurity? Desktop = null)
{
    public static MachineSecurity Read(JsonElement value)
    {
        // A non-object yields a record with every field null, not null itself, so this Read always
        // returns a MachineSecurity.
        if (value.ValueKind != JsonValueKind.Object)
            return new MachineSecurity(null, null, null, null, null, null, null);

        return new MachineSecurity(
            JsonRead.Bool(value, "unattended_upgrades"),
            JsonRead.Int64(value, "pending_security"),
            JsonRead.Bool(value, "reboot_required"),
            JsonRead.String(value, "firewall"),
            JsonRead.Bool(value, "tailscale"),
            MachineVaultSecurity.Read(JsonRead.Property(value, "vault")),
            MachineDesktopSecurity.Read(JsonRead.Property(value, "desktop")));
    }
}

public sealed record MachineSshAccess(string User, int Port, bool? Available = null);

public sealed record MachineScreenSharingAccess(bool? Available = null);

public sealed record MachineAccess(MachineSshAccess? Ssh = null, MachineScreenSharingAccess? ScreenSharing = null)
{
    public static MachineAccess? Read(JsonElement? value)
    {
        // A missing, null or non-object value gives null. An object gives a record even when both
        // parts are absent.
        if (value is not { ValueKind: JsonValueKind.Object } access)
            return null;
        MachineSshAccess? ssh = null;
        // SSH is kept only when both user and port are present. "available" is optional and stays
        // null when missing.
        if (JsonRead.Property(access, "ssh") is { ValueKind: JsonValueKind.Object } sshValue &&
            JsonRead.String(sshValue, "user") is { } user &&
            JsonRead.Int32(sshValue, "port") is { } port)
        {
            ssh = new MachineSshAccess(user, port, JsonRead.Bool(sshValue, "available"));
        }
        MachineScreenSharingAccess? screenSharing = null;
        if (JsonRead.Property(access, "screen_sharing") is { ValueKind: JsonValueKind.Object } screenSharingValue)
            screenSharing = new MachineScreenSharingAccess(JsonRead.Bool(screenSharingValue, "available"));
        return new MachineAccess(ssh, screenSharing);
    }
}

public sealed record MachineNeeds(bool Browser, bool ChatGpt)
{
    /// <summary>
    /// Both flags must be present booleans. If either is missing, the whole result is null rather
    /// than partly filled.
    /// </summary>
    public static MachineNeeds? Read(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.Object } needs &&
        JsonRead.Bool(needs, "browser") is { } browser &&
        JsonRead.Bool(needs, "chatgpt") is { } chatGpt
            ? new MachineNeeds(browser, chatGpt)
            : null;
}

public sealed record AgentUse(double? CpuPercent, double? Memory)
{
    /// <summary>
    /// Caps the reading at 100: a CpuPercent of 250 gives Cpu 100, while CpuPercent itself keeps
    /// 250.
    /// </summary>
    public double? Cpu => CpuPercent is { } cpu ? Math.Min(cpu, 100) : null;

    public static AgentUse? Read(JsonElement? value)
    {
        // An absent value or JSON null means no reading and returns null. Any other non-object
        // value gives a record with both figures null.
        if (value is null or { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined })
            return null;
        if (value.Value.ValueKind != JsonValueKind.Object)
            return new AgentUse(null, null);
        return new AgentUse(JsonRead.NonNegativeDouble(value.Value, "cpu_percent"), JsonRead.NonNegativeDouble(value.Value, "memory"));
    }
}

public sealed record SecurityPart(string Name, bool? On, string? Words);
