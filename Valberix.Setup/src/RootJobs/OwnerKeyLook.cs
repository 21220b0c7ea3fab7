using Valberix.Core;

namespace Valberix.Setup.RootJobs;

/// <summary>What a look for the owner key found.</summary>
/// <remarks>
/// The key when there is one, and otherwise a code and the reason why it came back empty.
/// </remarks>
public readonly record struct OwnerKeyLook(
    OwnerKeyFound Found,
    IOwnerKey Key = null,
    int Code = 0,
    string Why = "");

/// <summary>Whether the fleet's record covers a Mac's vault, and which recipient it holds.</summary>
public sealed record MacVaultPin(bool Covered, string Record)
{
    /// <summary>Reads the fleet record for one Mac's vault entry.</summary>
    /// <remarks>Covered when the machine is a Mac, reports macOS, or already has a record.</remarks>
    public static MacVaultPin Of(string kind, IReadOnlySet<string> os, string record) =>
        new(kind == "mac" || os.Contains("macOS") || record is not null, record);

    /// <summary>A key may be read from the machine only when there is no record or the record is this one.</summary>
    public bool MayRead(string bound) => Record is null || Record == bound;

    /// <summary>The statement becomes cosign-ready only through <paramref name="found"/>, the recipient it says it pins, and that record.</summary>
    public string Signs(string found, string bound) =>
        found == bound && (Record is null || Record == found) ? found : null;

    /// <summary>Whether the record keeps this vault.</summary>
    public bool Keeps => Covered;
}
