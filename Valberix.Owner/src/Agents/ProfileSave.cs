using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// PUT /ui/profiles/{agent}: the edited sections and the base SHA-256 of the
/// file they were read from.
/// </summary>
public sealed record ProfileSaveAsk(string BaseSha256, IReadOnlyList<ProfileSection> Sections);

/// <summary>The hub's receipt for a profile save.</summary>
public sealed partial record ProfileReceipt(
    bool Ok,
    string RequestId,
    string Agent,
    string Sha256,
    string Revision,
    bool Unchanged,
    string? Commit = null,
    string? Client = null,
    bool? Replayed = null,
    IReadOnlyList<string>? UpdatesRequested = null)
{
    /// <summary>
    /// Lowercase hex only and anchored, so an uppercase hash or a trailing newline fails the
    /// receipt.
    /// </summary>
    [GeneratedRegex("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ShaShape();
    [GeneratedRegex("\\A[a-f0-9]{40}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex RevisionShape();

    /// <summary>
    /// The receipt is for this save request and well formed: the agent and
    /// request id are echoed back, the hash and revision have their shapes, and
    /// a receipt that changed the file names its commit.
    /// </summary>
    public bool Matches(string agent, Guid requestId) =>
        Ok && string.Equals(RequestId, requestId.ToString("D"), StringComparison.OrdinalIgnoreCase)
        && Agent == agent
        && ShaShape().IsMatch(Sha256)
        && RevisionShape().IsMatch(Revision)
        && (Unchanged || Commit is not null && RevisionShape().IsMatch(Commit))
        && (UpdatesRequested ?? Enumerable.Empty<string>()).All(u => u is not null);
}
