using System.Text.Json;

namespace Valberix.Owner.Vault;

/// <summary>One host the pool reaches the vault over.</summary>
public sealed record VaultHub(string Machine, string Address, string User, long? Port);
