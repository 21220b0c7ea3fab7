using Valberix.Remote;
namespace Valberix.Setup.RootJobs;

/// <summary>
/// The words said of a round over the hub's vault: reading a machine's vault and
/// changing its key.
/// </summary>
internal static class VaultRoundWords
{
    public const string NoStatus = "Valberix has no current status of the hub.";

    public const string NoStatusOrKey = "Valberix has no current status of the hub, or no owner key for it.";

    public const string NoVault = "This hub has no central vault.";

    public const string NoFleet = "The hub did not say which fleet this is.";

    public const string NoProgram = "Valberix cannot write the install for this owner key.";

    /// <summary>What stands in place of the install's answer.</summary>
    public const string InstallAnswer = "the install's answer";

    /// <summary>
    /// The vault's printed fleet and the hub's fleet are set side by side as given, with no
    /// quoting.
    /// </summary>
    public static string OtherFleet(string machine, string printed, string fleet)
    {
        return "The vault on " + machine + " belongs to the fleet " + printed
            + ", and the hub is " + fleet + ". Valberix pinned nothing.";
    }

    /// <summary>
    /// The words in says follow the colon unchanged, so an empty says leaves the sentence ending at
    /// the colon.
    /// </summary>
    public static string InstallStopped(string machine, string says)
    {
        return "The install on " + machine + " stopped: " + says;
    }

    public static string KeyNotRead(string machine)
    {
        return "The hub has not read the vault on " + machine + " with the key its install printed.";
    }

    public static string ProgramNotRead(string machine)
    {
        return "The hub has not read the vault on " + machine + " with the program of its release.";
    }

    public static string NoKeyReported(string machine)
    {
        return "The hub reports no vault key for " + machine + " now.";
    }

    /// <summary>
    /// The code goes in brackets at the end, e.g. 5 gives "... owner key now (5)."
    /// </summary>
    public static string KeyNotNow(int code)
    {
        return "This PC's key store did not give the owner key now (" + code + ").";
    }

    /// <summary>
    /// What to say for a machine that could not be read, by why it could not.
    /// A host key that changed and a host key that is unknown are each named;
    /// anything else is said as a vault that could not be read.
    /// </summary>
    public static string Unread(RemoteFailure? failure, string machine, string what)
    {
        // A null failure falls to the default, like any kind other than the two host key ones, and
        // names the vault as unreadable, with what saying what was being read.
        switch (failure)
        {
            case RemoteFailure.HostKeyChanged:
                return Install.ServerCheck.HostKeyChanged(machine, false);
            case RemoteFailure.HostKeyUnknown:
                return Install.ServerCheck.HostKeyUnknown(machine, false);
            default:
                return VaultPins.CannotRead(what, machine);
        }
    }
}
