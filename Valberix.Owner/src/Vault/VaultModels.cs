using System.Linq;
using System.Text;
using System.Text.Json;
namespace Valberix.Owner.Vault;

/// <summary>One machine on the vault's pool, read from the vault file.</summary>
/// <remarks>
/// Read-shaped, never validated: a field that cannot be read is left empty instead of
/// failing the whole record.
/// </remarks>
public sealed record VaultMachine(
    string Machine,
    string? Carrier,
    string? BrokerRecipient,
    string? Pinned,
    bool Matches,
    IReadOnlyList<string> Missing,
    long? KeptPinAt,
    bool KeptPinKnown)
{
    /// <summary>The machine pinned the recipient the broker names, and the file says they match.</summary>
    public bool IsTrusted => Carrier != null && BrokerRecipient != null
        && Pinned == BrokerRecipient && Matches;

    /// <summary>The file names both keys and a valid machine id, so the panel may trust it
    /// even if the machine has pinned nothing yet.</summary>
    public bool CanBeTrusted => Carrier != null && BrokerRecipient != null
        && VaultIds.IsMachine(Machine);

    public static VaultMachine? Read(JsonElement value)
    {
        if (Lossy.Field(value, "machine") is not { ValueKind: JsonValueKind.String } machine)
            return null;

        // KeptPinKnown is true whenever the object has "kept_pin_at", even if its value is not a
        // whole number, so KeptPinAt can be null while KeptPinKnown is true.
        return new VaultMachine(
            machine.GetString()!,
            Lossy.Text(value, "carrier"),
            Lossy.Recipient(value, "broker_recipient"),
            Lossy.Recipient(value, "pinned"),
            Lossy.True(value, "matches"),
            Lossy.Texts(value, "missing") ?? [],
            Lossy.Whole(value, "kept_pin_at"),
            value.ValueKind == JsonValueKind.Object
                && value.TryGetProperty("kept_pin_at", out _));
    }
}

/// <summary>The broker's vault entry, decoded — or <see langword="null"/>.</summary>
/// <remarks>
/// Each field is checked on its own: one unreadable machine or entry is dropped without
/// blanking the rest. The file is not a vault at all without a <c>db</c> name, and a file
/// naming the same machine twice is refused whole.
/// </remarks>
public sealed record VaultReading(
    string? Db,
    string? Fleet,
    CentralStatus? Central,
    double? ReadAt,
    string? Error,
    IReadOnlyList<VaultMachine> Machines,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Held,
    string? Program,
    VaultHub? Hub)
{
    /// <summary>
    /// Returns null when "db" is not a string, and also when two machines share a name under
    /// ordinal comparison, so "a" and "A" count as different machines.
    /// </summary>
    public static VaultReading? Read(JsonElement value)
    {
        if (Lossy.Field(value, "db") is not { ValueKind: JsonValueKind.String } db)
            return null;

        var machines = new List<VaultMachine>();
        if (Lossy.Field(value, "machines") is { ValueKind: JsonValueKind.Array } list)
            foreach (var item in list.EnumerateArray())
                if (VaultMachine.Read(item) is { } machine)
                    machines.Add(machine);

        // One unreadable pool list drops them all: the held map is everything or nothing.
        var held = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (Lossy.Field(value, "held") is { ValueKind: JsonValueKind.Object } heldValue)
            foreach (var property in heldValue.EnumerateObject())
            {
                var texts = Lossy.Texts(heldValue, property.Name);
                if (texts == null)
                {
                    held.Clear();
                    break;
                }
                // Inside a readable list, an id that is not a reference is dropped alone. Only a
                // list that cannot be read at all clears the map.
                held[property.Name] = texts.Where(VaultIds.IsReference).ToList();
            }

        VaultHub? hub = null;
        if (Lossy.Field(value, "hub") is { ValueKind: JsonValueKind.Object } hubValue
            && Lossy.Text(hubValue, "machine") is { } hubMachine
            && VaultIds.IsMachine(hubMachine)
            && Lossy.Fits(hubValue, "address", JsonValueKind.String)
            && Lossy.Fits(hubValue, "ssh", JsonValueKind.Object))
        {
            // With no ssh object the hub is still built, with null user and port. A port that is
            // present but not a whole number drops the whole hub, not just the port.
            var ssh = Lossy.Field(hubValue, "ssh");
            if (ssh is not { } sshValue
                || Lossy.Fits(sshValue, "user", JsonValueKind.String)
                    && (Lossy.Field(sshValue, "port") == null || Lossy.Whole(sshValue, "port") != null))
            {
                hub = new VaultHub(
                    hubMachine,
                    Lossy.Text(hubValue, "address"),
                    ssh is { } sshUser ? Lossy.Text(sshUser, "user") : null,
                    ssh is { } sshPort ? Lossy.Whole(sshPort, "port") : null);
            }
        }

        // An entry counts only with a reference login and a JSON boolean "in". A string such as
        // "true" is skipped.
        var poolDue = new List<VaultPoolDue>();
        if (Lossy.Field(value, "standing") is { ValueKind: JsonValueKind.Object } standing
            && Lossy.Field(standing, "due") is { ValueKind: JsonValueKind.Array } due)
            foreach (var entry in due.EnumerateArray())
                if (Lossy.Text(entry, "login") is { } login && VaultIds.IsReference(login)
                    && Lossy.Field(entry, "in") is { ValueKind: JsonValueKind.True or JsonValueKind.False } inValue)
                    poolDue.Add(new VaultPoolDue(login, inValue.GetBoolean()));

        // A fleet or program of the wrong shape becomes null instead of refusing the reading.
        var fleet = Lossy.Text(value, "fleet");
        var program = Lossy.Text(value, "program");
        var reading = new VaultReading(
            db.GetString(),
            fleet != null && VaultIds.IsFleet(fleet) ? fleet : null,
            Lossy.Field(value, "central") is { } central ? CentralStatus.Read(central) : null,
            Lossy.Number(value, "read_at"),
            Lossy.Text(value, "error"),
            machines,
            held,
            program != null && VaultIds.IsProgram(program) ? program : null,
            hub)
        {
            // PoolDue is an init property outside the positional record, so it is set here.
            PoolDue = poolDue,
        };

        if (reading.Machines.Select(m => m.Machine).Distinct(StringComparer.Ordinal).Count()
            != reading.Machines.Count)
            return null;

        return reading;
    }

    /// <summary>
    /// False whenever central is not ok, has no source, or Program is null.
    /// </summary>
    public bool ProgramBehind
        => Central is { Ok: true, Source: { } source } && Program != null && source != Program;

    /// <summary>The fleet this panel is managing copies for, wherever it learned it from.</summary>
    public string? FleetId => Fleet ?? Central?.Fleet;

    /// <summary>The pools that are due, as the file names them. A malformed entry is skipped.</summary>
    public IReadOnlyList<VaultPoolDue> PoolDue { get; init; } = [];

    /// <summary>The recipient the central vouched for, if it equals <paramref name="pin"/>.
    /// Never a pin assembled locally.</summary>
    public string? Trusted(string? pin)
    {
        // A null pin never matches, because vouched must be non-null.
        if (Central is { Ok: true, Recipient: var vouched } && vouched != null && vouched == pin)
            return vouched;
        return null;
    }
}

/// <summary>What sealing declares <b>before it claims anything</b>.</summary>
/// <remarks>
/// <c>Key</c> is only ever the recipient the central vouched for and this panel pinned.
/// </remarks>
public sealed record VaultSealKey(SealKeyState State, string? Key = null)
{
    /// <summary>Everything this panel already knows, before it faces the vault at all.</summary>
    public static VaultSealKey Of(VaultReading? reading, bool served, string? pin)
    {
        // The checks run in order: NoVault, NoPin, OtherKey, NoRecovery. Each state is reported
        // only once every earlier check passes. FleetId may come from the central alone.
        if (!served || reading?.FleetId == null || reading.Central is not { Ok: true } central)
            return new VaultSealKey(SealKeyState.NoVault);

        if (pin == null)
            return new VaultSealKey(SealKeyState.NoPin);

        // This panel's own vouched key, never one named elsewhere.
        if (reading.Trusted(pin) is not { } key)
            return new VaultSealKey(SealKeyState.OtherKey);

        // Even a vouched, pinned key is withheld while the central names no recovery.
        if (central.Recovery == null)
            return new VaultSealKey(SealKeyState.NoRecovery);

        return new VaultSealKey(SealKeyState.Key, key);
    }
}

/// <summary>What backs the panel's vault-recipient pin.</summary>
public static class CentralVaultPin
{
    /// <summary>The refusal, or <see langword="null"/> if this panel's own vouched key may be
    /// printed. Before set-up, a held key that differs from the printed one is refused.
    /// Still a refusal, never a copier: neither value is written anywhere.</summary>
    public static string? Refusal(string? printed, string? held, bool setUp)
        => !setUp && held is { } h && h != printed
            ? "The hub names another vault key than the one this PC pinned."
            : null;
}
