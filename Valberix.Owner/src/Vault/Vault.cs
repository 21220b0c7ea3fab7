using System.Text.Json;

namespace Valberix.Owner.Vault;

/// <summary>The status the central vault publishes, as read by the owner.</summary>
public sealed record CentralStatus(bool Ok, string Recipient, string StoreRecipient, string? Fleet, long? OwnerKeys,
    IReadOnlyDictionary<string, CentralPin> Pins, string? Recovery, IReadOnlyList<CentralGrant> Grants, IReadOnlyList<string> Pool, long? Items, string? Source)
{
    /// <summary>The lossily decoded status, or null if the document is not an object.</summary>
    public static CentralStatus? Read(JsonElement value)
    {
        // Only a non-object document yields null; bad fields never fail the read.
        if (value.ValueKind != JsonValueKind.Object) return null;
        var pins = new Dictionary<string, CentralPin>(StringComparer.Ordinal);
        // A pin is kept only if it is an object with a string recipient and a numeric at; anything
        // else is skipped. A repeated pin name keeps the last one.
        if (Lossy.Field(value, "pins") is { ValueKind: JsonValueKind.Object } p)
            foreach (var pin in p.EnumerateObject())
                if (pin.Value.ValueKind == JsonValueKind.Object && Lossy.Fits(pin.Value, "recipient", JsonValueKind.String) && Lossy.Fits(pin.Value, "at", JsonValueKind.Number))
                    pins[pin.Name] = new CentralPin(Lossy.Text(pin.Value, "recipient")!, Lossy.Number(pin.Value, "at"));
        var grants = new List<CentralGrant>();
        // A grant is dropped unless login, agent and machine are all text and the login passes
        // IsReference.
        if (Lossy.Field(value, "grants") is { ValueKind: JsonValueKind.Array } g)
            foreach (var grant in g.EnumerateArray())
                if (Lossy.Text(grant, "login") is { } login && Lossy.Text(grant, "agent") is { } agent && Lossy.Text(grant, "machine") is { } machine && VaultIds.IsReference(login))
                    grants.Add(new CentralGrant(login, agent, machine));
        // A fleet or source that fails its VaultIds check becomes null. A missing pool becomes an
        // empty list, and pool entries failing IsReference are dropped.
        return new CentralStatus(Lossy.True(value, "ok"), Lossy.Recipient(value, "recipient"), Lossy.Recipient(value, "store_recipient"),
            Lossy.Text(value, "fleet") is { } fleet && VaultIds.IsFleet(fleet) ? fleet : null, Lossy.Whole(value, "owner_keys"),
            pins, Lossy.Recipient(value, "recovery"), grants,
            (Lossy.Texts(value, "pool") ?? []).Where(VaultIds.IsReference).ToList(), Lossy.Whole(value, "items"),
            Lossy.Text(value, "source") is { } source && VaultIds.IsProgram(source) ? source : null);
    }
}

/// <summary>One pinned recipient on the central.</summary>
public sealed record CentralPin(string Recipient, double? At);

/// <summary>A login's grant on the central: the agent it unlocks and the machine it runs on.</summary>
public sealed record CentralGrant(string Login, string Agent, string Machine);
