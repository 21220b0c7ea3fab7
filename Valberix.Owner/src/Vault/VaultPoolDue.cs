namespace Valberix.Owner.Vault;

/// <summary>Whether one pool member is in, by login.</summary>
public sealed record VaultPoolDue(string Login, bool In);
