using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Setup.Cloud;

/// <summary>
/// Valberix's own made-servers file.
/// </summary>
internal sealed class MadeServersFile
{
    /// <summary>
    /// Null when the file omits this key, since deserialization leaves an absent property at its
    /// default.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>>? Kept { get; set; }
    public Dictionary<string, Dictionary<string, string>>? Swept { get; set; }
}

/// <summary>
/// Valberix's own install-ends file.
/// </summary>
internal sealed class InstallEndsFile
{
    public Dictionary<string, Dictionary<string, string>>? Ended { get; set; }
}
