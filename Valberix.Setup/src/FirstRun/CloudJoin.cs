using Valberix.Setup.Cloud;
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// The wait for a server just made to join the fleet's Tailscale network: online as seen from this PC, only
/// listed by the tailnet, or not seen at all once the wait is over.
/// </summary>
public static class CloudJoin
{
    /// <summary>How long a new server is given to come up and join: it installs Tailscale on its first boot.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan ReadEvery = TimeSpan.FromSeconds(10);

    public abstract record End
    {
        private End()
        {
        }

        /// <summary>This PC sees the server online at this address.</summary>
        public sealed record Online(string Address) : End;

        /// <summary>The tailnet lists the server, but this PC does not see it online.</summary>
        public sealed record Listed(JoinedDevice Device) : End;

        /// <summary>Neither this PC nor the tailnet saw it within the window.</summary>
        public sealed record Unseen : End;
    }

    /// <summary>
    /// Reads this PC's status until the named device is online at an address that was not there before
    /// (<paramref name="before"/>), asking the tailnet each round whether it lists the device.
    /// </summary>
    public static async Task<End> WaitAsync(string name, DateTimeOffset began,
        Func<CancellationToken, Task<string>> status, Func<CancellationToken, Task<JoinedDevice?>> joined,
        Func<DateTimeOffset> now, Func<TimeSpan, CancellationToken, Task> pause, CancellationToken cancel,
        IReadOnlySet<string> before)
    {
        JoinedDevice? listed = null;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            if (PcNetwork.Online(name, await status(cancel).ConfigureAwait(false), before) is { } address)
                return new End.Online(address);
            listed = await joined(cancel).ConfigureAwait(false) ?? listed;
            if (now() - began >= Window)
                return listed is null ? new End.Unseen() : new End.Listed(listed);
            await pause(ReadEvery, cancel).ConfigureAwait(false);
        }
    }

    /// <summary>The words for a server that was made but never joined.</summary>
    public static string NotJoined(string name, CloudProvider provider) =>
        $"{name} was made at {provider.Name()}, but it did not join your Tailscale network within {(int)Window.TotalMinutes} minutes."
        + $" Look at it in {provider.Name()}'s console, or remove it there and try again.";
}

/// <summary>Which failures of a cloud build send the choice back to a fresh list, and which refuse the token.</summary>
public static class CloudStop
{
    /// <summary>
    /// The offer was gone or nothing fitted, once an order was really placed (<paramref name="ordered"/>): the
    /// list is read again so that the choice is made among what the provider offers now.
    /// </summary>
    public static bool ReadsListAgain(Exception why, bool ordered) =>
        ordered && why is CloudException { Failure: CloudFailure.Taken or CloudFailure.NoRoom or CloudFailure.Full };

    /// <summary>The provider no longer takes the token held for it.</summary>
    public static bool RefusesToken(Exception why) => why is CloudNeedsAuth
        || why is CloudException { Failure: CloudFailure.TokenNotAccepted or CloudFailure.ReadOnlyToken or CloudFailure.NoToken or CloudFailure.NotAToken };
}
