using Valberix.Remote;

namespace Valberix.Setup.Install;

/// <summary>A step the installer could not carry out, and the words to show for it.</summary>
public sealed class InstallError : Exception
{
    public InstallErrorKind Kind { get; }

    public string? Title { get; }

    public string? Says { get; }

    public string? User { get; }

    /// <summary>For <see cref="InstallErrorKind.NeedsPassword"/>: what the password was asked for.</summary>
    public ServerCheck.PasswordNeed? Need { get; }

    public RemoteFailure? Failure { get; }

    /// <summary>The port the server was reached over, for <see cref="InstallErrorKind.Step"/> only.</summary>
    public int Port { get; }

    public bool FirstRun { get; }

    /// <summary>
    /// The policy passed on to the wording of a failure to reach the server;
    /// <see langword="null"/> where none was given.
    /// </summary>
    public ServerCheck.PolicyPlace? Policy { get; }

    /// <summary>
    /// Port defaults to 22 and FirstRun to true for every kind. Only Remote passes its own values.
    /// </summary>
    private InstallError( InstallErrorKind kind ,
                           string?         title     = null ,
                           string?         says      = null ,
                           string?         user      = null ,
                           ServerCheck.PasswordNeed? need  = null ,
                           RemoteFailure?  failure   = null ,
                           int             port      = 22 ,
                           bool            firstRun  = true ,
                           ServerCheck.PolicyPlace? policy = null )
        : base( null )
    {
        Kind = kind; Title = title; Says = says; User = user; Need = need; Failure = failure; Port = port; FirstRun = firstRun;
        Policy = policy;
    }

    /// <summary>
    /// The installer could not start, and <paramref name="says"/> is what it printed.
    /// </summary>
    public static InstallError CannotStart( string says )
        => new( InstallErrorKind.CannotStart , says: says );

    public static InstallError Step( string title , string says )
        => new( InstallErrorKind.Step , title: title , says: says );

    /// <summary>
    /// Also of kind Step, so Plain treats it as a step failure. The Failure it carries makes Plain
    /// word a connection failure instead of naming the step.
    /// </summary>
    public static InstallError Remote( string        title   ,
                                        string       says    ,
                                        RemoteFailure failure ,
                                        int           port    ,
                                        string        user    ,
                                        bool firstRun = true ,
                                        ServerCheck.PolicyPlace? policy = null )
        => new( InstallErrorKind.Step , title: title , says: says , failure: failure , port: port , user: user , firstRun: firstRun ,
                 policy: policy );

    public static InstallError NotRoot( string user )
        => new( InstallErrorKind.NotRoot , user: user );

    public static InstallError TimedOut( string title )
        => new( InstallErrorKind.TimedOut , title: title );

    public static InstallError NoClaimCode()
        => new( InstallErrorKind.NoClaimCode );

    public static InstallError NoChecklist()
        => new( InstallErrorKind.NoChecklist );

    public static InstallError CheckStopped( string says )
        => new( InstallErrorKind.CheckStopped , says: says );

    public static InstallError NeedsPassword( ServerCheck.PasswordNeed need )
        => new( InstallErrorKind.NeedsPassword , need: need );

    /// <summary>
    /// The base message is given as null, so this override is what logs and exception handlers
    /// show.
    /// </summary>
    public override string Message => Description;

    /// <summary>
    /// The last arm covers NeedsPassword and any kind not listed above. A missing Need reads as the
    /// default PasswordNeed value.
    /// </summary>
    public string Description => Kind switch
                                 {
                                     InstallErrorKind.CannotStart or InstallErrorKind.CheckStopped => Says ?? "",
                                     InstallErrorKind.Step                                         => $"{Title}: {Says}",
                                     InstallErrorKind.NotRoot                                      => ServerCheck.NotRoot( User ?? "" ) ,
                                     InstallErrorKind.TimedOut                                     => $"{Title} took too long. The server is still working, or it cannot be reached.",
                                     InstallErrorKind.NoClaimCode                                  => "The installer did not print a link code for this PC. Try again.",
                                     InstallErrorKind.NoChecklist                                  => "The server did not answer its checks. Nothing was installed twice.",
                                     _ => Need.GetValueOrDefault() == ServerCheck.PasswordNeed.Sudo
                                              ? "sudo on that server asks for a password."
                                              : "That server does not take this PC's SSH key, and asks for a password.",
                                 };

    /// <summary>
    /// What the installer said after the last stop mark it printed, without leading or
    /// trailing spaces and tabs. <see langword="null"/> when it printed no stop mark, or
    /// nothing after it.
    /// </summary>
    internal static string? StopReason(string says)
    {
        string? mark = InstallPlan.StopMarks.FirstOrDefault( m => says.Contains( m , StringComparison.Ordinal ) );

        if (mark is null)
        {
            return null;
        }

        // Only spaces and tabs are trimmed, so a trailing line break stays part of the reason.
        string rest = says[(says.LastIndexOf(mark, StringComparison.Ordinal) + mark.Length)..].Trim( [ ' ' , '\t' ] );

        // Null when only blanks follow the mark, so Plain goes on to its other wordings.
        return rest.Length == 0 ? null : rest;
    }

    /// <summary>
    /// The same failure, said to someone who only wants to get installed. <see cref="Description"/>
    /// is what the log says; this is what a window says in its place.
    /// </summary>
    public string Plain( string host )
    {
        // Only step failures are reworded; every other kind shows its Description unchanged.
        if (Kind != InstallErrorKind.Step)
        {
            return Description;
        }

        // An empty host is named "the server" in the wording.
        string says = Says ?? "" , server = host.Length == 0 ? "the server" : host;

        // The installer's own reason for stopping, printed after its stop mark.
        string? stopped = StopReason( says );

        if (stopped is not null)
        {
            // StopReason never returns an empty string, so the first character exists. Only that
            // character is upper-cased.
            return char.ToUpperInvariant( stopped[0] ) + stopped[ 1.. ];
        }

        // The installer's own stop reason is checked first, so it wins over the connection
        // failure's wording.
        if (Failure is { } failure)
        {
            return ServerCheck.Failed( server , Port , User ?? "" , failure , new RemoteLogin.AppKey() , FirstRun , Policy );
        }

        // A saying of this installer's own is shown as it is; any other names the step it
        // stopped at.
        return OwnWords.Contains( says ) ? says : StoppedAt( Title! ) ;
    }

    /// <summary>
    /// Sayings of this installer's own, shown as they are in place of the step's title.
    /// </summary>
    internal static readonly IReadOnlyList<string> OwnWords =
        [ InstallPlan.HubSystems ,
          InstallPlan.JoinSystems ,
          "It did not answer which user this is." ,
          "The installer printed an address that is not on your own network." ,
          "The link was not approved in time." ,
          "Tailscale did not start on this server." ,
          "Your hub answered, and it does not serve its pages to this PC." ,
          "The hub refused the link code." ,
          "The join did not reach the checks of this server." ];

    public static string StoppedAt( string title ) => $"It stopped at “{title}”.";
}
