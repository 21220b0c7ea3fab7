using System.Text.RegularExpressions;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Vault;

/// <summary>The shapes of the names the vault speaks of: a login's reference (bws:// and a
/// lowercase UUID), an agent, a machine, an owner device, a fleet and the vault program.</summary>
public static partial class VaultIds
{
    public static bool IsReference(string? text) => text is not null && Reference().IsMatch(text);

    public static bool IsAgent(string? text) => text is not null && Agent().IsMatch(text);

    public static bool IsMachine(string? text) => ServerNames.IsMachine(text);

    public static bool IsDevice(string? text) => text is not null && Device().IsMatch(text);

    /// <summary>Sixteen lowercase hex digits, as the vault install prints its fleet.</summary>
    public static bool IsFleet(string? text) => text is not null && Fleet().IsMatch(text);

    /// <summary>The vault program a release names: its lowercase hex SHA-256.</summary>
    public static bool IsProgram(string? text) => text is not null && Program().IsMatch(text);

    /// <summary>A reference for a login the owner adds now.</summary>
    public static string NewReference() => "bws://" + Guid.NewGuid().ToString("D");

    [GeneratedRegex(@"\Abws://[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Reference();

    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Agent();

    [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Device();

    [GeneratedRegex(@"\A[0-9a-f]{16}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Fleet();

    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Program();
}
