/*
 * Reads the free text that the server-side installer printed and turns it into an InstallCause,
 * and converts causes to and from fixed lower-case names. Of(string) normalises a saying, walks
 * the Rows table in order and takes the first phrase that matches. Of(Exception) first narrows a
 * failure to a Step InstallError that InstallStops reports as InstallerStopped. It then cuts out
 * what follows the stop mark and hands that text to Of(string). Name and Named read the separate
 * Names table, so a cause can be written out as a name and read back. Both tables are static and
 * read-only, so no call needs another to be made first.
 */
namespace Valberix.Setup.Install;

/// <summary>Names the cause of a failed install from what the installer said, as a <see cref="InstallCause"/>.</summary>
public static class InstallCauses
{
    /// <summary>Names the cause a saying of the installer on the server gives, or
    /// <see cref="InstallCause.Other"/> when no row matches it.</summary>
    public static InstallCause Of(string sentence)
    {
        // Trimming and lowering let the stored lower-case phrases match whatever the case or
        // surrounding whitespace: "  Timed Out\n" becomes "timed out", which equals the whole-line
        // row and gives HubNoAnswer, while "request timed out" matches no row and gives Other. An
        // empty saying also gives Other. A null sentence throws here, since Trim is called on it
        // directly. The invariant culture keeps the lowering the same on every machine.
        string said = sentence.Trim().ToLowerInvariant();

        // A whole row matches only a saying that is exactly its phrase; every other row
        // matches anywhere in the saying.
        return Rows.FirstOrDefault(row => row.Whole ? said == row.Part : said.Contains( row.Part , StringComparison.Ordinal ))?.Cause ?? InstallCause.Other;
    }

    /// <summary>The cause of a failed install step, read from what the installer said after its
    /// last stop mark. <see langword="null"/> when the failure is not one the installer stopped
    /// on, or it printed no stop mark.</summary>
    public static InstallCause? Of(System.Exception error)
    {
        // Only an InstallError of kind Step with a non-null Says passes, and only when
        // InstallStops also reports the stop as InstallerStopped. Any other exception, including a
        // null error, falls through to null. The pattern also binds says and failed for the steps
        // below.
        if (error is not InstallError { Kind: InstallErrorKind.Step, Says: { } says } failed || InstallStops.Of(failed) is not InstallStop.InstallerStopped)
        {
            // Null here means no cause was read at all. It is distinct from InstallCause.Other,
            // which is the answer for a stop reason that no row recognises.
            return null;
        }

        // The chosen mark is the first in StopMarks's own order that occurs anywhere in says, not
        // the one printed earliest in the text. Once one is found, the marks after it in the list
        // are not looked at.
        string? mark = InstallPlan.StopMarks.FirstOrDefault( m => says.Contains( m , StringComparison.Ordinal ) );

        // Only the text after the last occurrence of the chosen mark is classified. With a mark M,
        // the saying "x M y M run the line as root" yields " run the line as root", and that gives
        // NeedsRoot. When nothing follows the mark, the slice is empty and Of(string) answers
        // Other rather than null. Spaces or a newline after the mark do not matter, because
        // Of(string) trims the slice.
        return mark is null ? null : Of(says[(says.LastIndexOf(mark, StringComparison.Ordinal) + mark.Length)..]);
    }

    /// <summary>
    /// Pairs each listed cause with the fixed name that Name writes and Named reads back. Each name
    /// and each cause appears once, so a listed cause survives the round trip. Lookup is a linear
    /// first-match scan of this array, so renaming an entry here changes what Named accepts and
    /// what Name produces.
    /// </summary>
    private static readonly (InstallCause Cause,
                              string Name)[] Names =
        [
            (InstallCause.NeedsRoot,
             "needs_root"),
            (InstallCause.SystemNotSupported,
             "system_not_supported"),
            (InstallCause.NoSystemd,
             "no_systemd"),
            (InstallCause.HubNoAnswer,
             "hub_no_answer"),
            (InstallCause.CodeNotFetched,
             "code_not_fetched"),
            (InstallCause.JoinCodeRefused,
             "join_code_refused"),
            (InstallCause.JoinCodeExpired,
             "join_code_expired"),
            (InstallCause.ServerNameRefused,
             "server_name_refused"),
            (InstallCause.ServerNameUnread,
             "server_name_unread"),
            (InstallCause.HubBusy,
             "hub_busy"),
            (InstallCause.PrivateNetwork,
             "private_network"),
            (InstallCause.Firewall,
             "firewall"),
            (InstallCause.AgentUsers,
             "agent_users"),
            (InstallCause.Vault,
             "vault"),
            (InstallCause.Updates,
             "updates"),
            (InstallCause.Packages,
             "packages"),
            (InstallCause.Service,
             "service"),
            (InstallCause.HubClaim,
             "hub_claim"),
            (InstallCause.AgentProgram,
             "agent_program"),
            (InstallCause.Homebrew,
             "homebrew"),
            (InstallCause.WrongMacUser,
             "wrong_mac_user"),
            (InstallCause.Other,
             "other"),
        ];

    // Order decides which cause a saying that names two things gets: the first row that
    // matches wins.
    internal static readonly IReadOnlyList<Row> Rows =
            [ new("the server service did not start"
                            ,
                            InstallCause.Service),
                         new("did not answer, so the owner claim"
                            ,
                            InstallCause.HubClaim),
                         new("as the mac user that will run the agents"
                            ,
                            InstallCause.WrongMacUser),
                         new("run the line as root"
                            ,
                            InstallCause.NeedsRoot),
                         new("this system is "
                            ,
                            InstallCause.SystemNotSupported),
                         new("this system has no /etc/os-release"
                            ,
                            InstallCause.SystemNotSupported),
                         new(" is too old. use macos"
                            ,
                            InstallCause.SystemNotSupported),
                         new("systemd is required"
                            ,
                            InstallCause.NoSystemd),
                         new("homebrew is not installed"
                            ,
                            InstallCause.Homebrew),
                         new("homebrew could not install"
                            ,
                            InstallCause.Homebrew),
                         new("homebrew could not be downloaded"
                            ,
                            InstallCause.Homebrew),
                         new("homebrew's package has no valid signature"
                            ,
                            InstallCause.Homebrew),
                         new("homebrew did not install"
                            ,
                            InstallCause.Homebrew),
                         new("the owner claim did not finish"
                            ,
                            InstallCause.HubClaim),
                         new("before the option --manager-name"
                            ,
                            InstallCause.HubClaim),

                         new("cannot reach the valberix hub at"
                            ,
                            InstallCause.HubNoAnswer),
                         new("hub did not answer"
                            ,
                            InstallCause.HubNoAnswer),
                         new("urlopen error"
                            ,
                            InstallCause.HubNoAnswer),
                         new("remote end closed connection"
                            ,
                            InstallCause.HubNoAnswer),
                         new("timed out",
                             InstallCause.HubNoAnswer,
                             Whole: true), // Only when the whole line is that.

                         new("could not get the valberix repository"
                            ,
                            InstallCause.CodeNotFetched),
                         new("could not clone the valberix repository"
                            ,
                            InstallCause.CodeNotFetched),
                         new("could not be cloned from git://"
                            ,
                            InstallCause.CodeNotFetched),
                         new("join code is not valid"
                            ,
                            InstallCause.JoinCodeRefused),
                         new("join code was already used"
                            ,
                            InstallCause.JoinCodeRefused),
                         new("a newer join code replaced"
                            ,
                            InstallCause.JoinCodeRefused),
                         new("join code expired"
                            ,
                            InstallCause.JoinCodeExpired),
                         new("too many wrong join codes"
                            ,
                            InstallCause.JoinCodeRefused),
                         new("this server is in your fleet already"
                            ,
                            InstallCause.ServerNameRefused),
                         new("could not read this server's name in tailscale"
                            ,
                            InstallCause.ServerNameUnread),

                         new("and a server's name in fleet has"
                            ,
                            InstallCause.ServerNameRefused),

                         new("your fleet has a server named"
                            ,
                            InstallCause.ServerNameRefused),
                         new("keeps that name for itself"
                            ,
                            InstallCause.ServerNameRefused),
                         new("the hub cannot save the new server now"
                            ,
                            InstallCause.HubBusy),
                         new("could not install tailscale"
                            ,
                            InstallCause.PrivateNetwork),
                         new("no tailscale auth key"
                            ,
                            InstallCause.PrivateNetwork),
                         new("tailscale did not join"
                            ,
                            InstallCause.PrivateNetwork),
                         new("tailscale gave no address"
                            ,
                            InstallCause.PrivateNetwork),
                         new("tailscale's service did not start"
                            ,
                            InstallCause.PrivateNetwork),
                         new("this mac is not on your private network"
                            ,
                            InstallCause.PrivateNetwork),
                         new("package lists could not be updated"
                            ,
                            InstallCause.Packages),
                         new("the packages of this system could not be installed"
                            ,
                            InstallCause.Packages),
                         new("firewall of this"
                            ,
                            InstallCause.Firewall),
                         new("the firewall did not turn on"
                            ,
                            InstallCause.Firewall),
                         new("the root helpers of this machine's agent users"
                            ,
                            InstallCause.AgentUsers),
                         new("os users of this machine's agents"
                            ,
                            InstallCause.AgentUsers),
                         new("the os user "
                            ,
                            InstallCause.AgentUsers),
                         new("the user services of "
                            ,
                            InstallCause.AgentUsers),
                         new("the agents of this machine could not be read"
                            ,
                            InstallCause.AgentUsers),

                         new("vault of this"
                            ,
                            InstallCause.Vault),
                         new("its vault did not install"
                            ,
                            InstallCause.Vault),
                         new("fleet patch policy could not be written"
                            ,
                            InstallCause.Updates),
                         new("the server service of this server could not be made"
                            ,
                            InstallCause.Service),
                         new("could not write the fleet-"
                            ,
                            InstallCause.Service),
                         new("did not start. look at"
                            ,
                            InstallCause.Service),
                         new("fleet-hub is not running"
                            ,
                            InstallCause.Service),
                         new("the hub is installed but it does not answer"
                            ,
                            InstallCause.Service),
                         new("did not install for "
                            ,
                            InstallCause.AgentProgram),
                         new("claude code did not install"
                            ,
                            InstallCause.AgentProgram),
                         new("codex did not install"
                            ,
                            InstallCause.AgentProgram) ];

    /// <summary>A phrase a saying is matched against, and the cause it names. A
    /// <paramref name="Whole"/> row matches only a saying that is exactly its phrase.</summary>
    internal sealed record Row( string Part , InstallCause Cause , bool Whole = false );

    /// <summary>
    /// Looks the cause up in Names, so InstallCause.HubBusy gives "hub_busy". A cause value with no
    /// row there, such as an integer cast to the enum, makes First throw InvalidOperationException
    /// rather than return a default.
    /// </summary>
    public static string Name(this InstallCause cause) => Names.First(n => n.Cause == cause).Name;

    /// <summary>
    /// Reverses Name with exact, case-sensitive string equality. "hub_busy" gives HubBusy, while
    /// "Hub_Busy", an unknown name, an empty string or null all give Other.
    /// </summary>
    public static InstallCause Named(string name)
    {
        // Names holds value tuples, so when nothing matches, FirstOrDefault returns a default
        // tuple whose Cause is the enum's zero value and whose Name is null. The next line
        // therefore tests Name rather than Cause to tell a miss from a hit.
        var found = Names.FirstOrDefault(n => n.Name == name);

        // Every row in Names has a non-null Name, so a null Name marks only the no-match default.
        // The name "other" finds its own row and also gives Other, so both paths agree for that
        // case.
        return found.Name is null ? InstallCause.Other : found.Cause;
    }
}
