namespace Valberix.Setup.Agents;

/// <summary>
/// The request to write one key: which provider's store
/// variable and which site it rides, and the credential itself.
/// </summary>
public sealed class AddAgentKeySaveRequest
{
    public AddAgentKeySaveRequest(
        Valberix.Owner.Reads.ModelProvider provider,
        string variable,
        string site,
        char[] apiKey)
    {
        Provider = provider;
        Variable = variable;
        Site = site;
        // This keeps the caller's array itself, not a copy, so clearing that array also clears
        // this key.
        ApiKey = apiKey;
    }

    public Valberix.Owner.Reads.ModelProvider Provider { get; }

    public string Variable { get; }

    public string Site { get; }

    /// <summary>
    /// The caller's buffer is not this object's.
    /// </summary>
    public char[] ApiKey { get; }

    /// <summary>
    /// Only Provider and Variable are printed, so the key never reaches this text.
    /// </summary>
    public override string ToString()
        => $"AddAgentKeySaveRequest {{ Provider = {Provider}, "
           + $"Variable = {Variable} }}";
}

/// <summary>
/// What one save came back with: a vault reference, or an
/// error line. A failure is a result here rather than an
/// exception.
/// </summary>
public sealed record AddAgentKeySaveResult(
    string? Reference,
    string? Error = null)
{
    /// <summary>
    /// A non-null reference that fails the vault check still counts as not saved.
    /// </summary>
    public bool IsSaved =>
        Reference is not null
        && Valberix.Owner.Vault.VaultIds.IsReference(Reference);

    public static AddAgentKeySaveResult Saved(string reference)
        => new(reference);

    public static AddAgentKeySaveResult Failed(string error)
        => new(null, error);
}
