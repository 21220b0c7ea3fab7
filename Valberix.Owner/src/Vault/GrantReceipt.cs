namespace Valberix.Owner.Vault;

/// <summary>The hub's receipt of one access change: the agent, the grant it now holds (null when
/// taken back), whether anything changed, and the vault access step when the receipt names one.</summary>
public sealed record GrantReceipt(string Agent, SecretGrant? Grant, bool Changed, VaultAccess? Vault);

/// <summary>An agent's vault access step as a grant receipt names it: the step before and after
/// the change (<c>broker</c> once it reads through the vault), and the reasons still missing.</summary>
public sealed record VaultAccess(string Before, string After, IReadOnlyList<string> Missing);
