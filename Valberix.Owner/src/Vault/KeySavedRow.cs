namespace Valberix.Owner.Vault;

/// <summary>
/// A row the user already saved: its words, whether it is done, and an optional detail and warning.
/// </summary>
public sealed record KeySavedRow(string Words, bool Done, string? Detail = null, string? Warning = null);
