namespace Valberix.Owner.Vault;

/// <summary>A machine whose buyer-server record is missing.</summary>
public sealed record VaultServerNeed(string Machine, string Reason);
