using Valberix.Core;

namespace Valberix.Setup.Install;

/// <summary>
/// Claiming a hub from this PC with the code its launch printed, and checking whether a
/// hub serves the key this PC holds.
/// </summary>
public static class Claim
{
    public const string Title = "Claim the hub";

    /// <summary>Where a hub listens.</summary>
    public const int HubPort = 8765;

    /// <summary>A plain HTTP claim address on the claim network, with nothing after the
    /// claim path.</summary>
    public static bool IsTarget(Uri claim) =>
        claim.IsAbsoluteUri && claim.Scheme == Uri.UriSchemeHttp
            && OwnerPcKey.IsClaimAddress(claim.Host)
            && claim.AbsolutePath == "/claim"
            && claim.Query.Length == 0 && claim.Fragment.Length == 0 && claim.UserInfo.Length == 0;

    /// <summary>
    /// An address that fails IsTarget is answered with this message, and nothing is sent.
    /// </summary>
    public static Task<string?> SendAsync(HubClient http, ISecretBox box, Uri claim,
        string code, CancellationToken cancel = default) =>
        IsTarget(claim)
            ? OwnerPcKey.ClaimAsync(http, box, claim, code, cancel)
            : Task.FromResult<string?>("The installer printed an address that is not on your own network.");

    /// <summary>
    /// Whether a hub serves the key this PC already has. The kept key is tried first, and
    /// the waiting one as well when the hub refuses the kept one.
    /// </summary>
    public static async Task<HubRead> ReadHubAsync(HubClient http, ISecretBox box,
        Uri hub, CancellationToken cancel = default)
    {
        string? kept = null;
        string? waiting = null;
        // Both keys are read in one block. If reading the kept key throws, the waiting one is
        // never read, and the hub is asked with no key.
        try
        {
            kept = OwnerPcKey.Read(box, hub);
            waiting = OwnerPcKey.Waiting(box, hub);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
        var read = await ReadOnceAsync(http, hub, kept ?? waiting, cancel);
        // A second try happens only after a refusal and only with a different waiting key. With no
        // kept key, the waiting one was already the first tried.
        if (read == HubRead.Refuses && kept is not null && waiting is not null && waiting != kept)
            read = await ReadOnceAsync(http, hub, waiting, cancel);
        return read;
    }

    private static async Task<HubRead> ReadOnceAsync(HubClient http, Uri hub, string? key,
        CancellationToken cancel)
    {
        try
        {
            await http.SnapshotAsync(hub, key, null, null, cancel: cancel);
            return HubRead.Serves;
        }
        catch (HubException e) when (e.Kind == HubErrorKind.Refusal && e.Status == 403)
        {
            return HubRead.Refuses;
        }
        catch (Exception e) when (e is not OutOfMemoryException
            && (e is not OperationCanceledException || !cancel.IsCancellationRequested))
        {
            return HubRead.Silent;
        }
    }
}
