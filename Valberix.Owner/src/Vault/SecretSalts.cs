using System.Text.Json;

namespace Valberix.Owner.Vault;

/// <summary>The salts the hub keeps for one login (GET ui/secrets/salts, Core's HubWireSecretSalts):
/// one goes in front of the password, one in front of the authenticator seed, before either is
/// fingerprinted.</summary>
public sealed record SecretSalts(string Login, string Password, string Totp)
{
    /// <summary>A reference login and two salts that are not empty.</summary>
    public bool IsValid => VaultIds.IsReference(Login) && Password.Length > 0 && Totp.Length > 0;

    /// <summary>The salts of an answer, or null when one of the three is no string.</summary>
    public static SecretSalts? Read(JsonElement value) =>
        Lossy.Text(value, "login") is { } login && Lossy.Text(value, "password") is { } password
        && Lossy.Text(value, "totp") is { } totp ? new SecretSalts(login, password, totp) : null;
}
