using System.Security.Cryptography;
using System.Text;
using Valberix.Remote;
using Valberix.Setup.Install;

namespace Valberix.Setup.FirstRun;

// Trades the sign-in password just given for a key that then needs no password at all.
//
// What changes on the server is one line for that one login in the user's ~/.ssh/authorized_keys. Existing
// keys are read first and the new one only added when no stored blob is equal to it, so a key for this PC
// another program put in is left exactly as it was. That and the actual add are one script.
public static class PasswordOnce
{
    // The script ends with these: that the key went in at all, and how sudo answered.
    public const string KeyAdded = "valberix-key=added";
    /// <summary>
    /// The script follows this with root, nopasswd, password or refused.
    /// </summary>
    public const string SudoMark = "valberix-sudo=";

    // Printed by a login over the key once it is in.
    public const string KeyWorks = "valberix-key=works";
    public const string WorksProgram = "echo " + KeyWorks;

    // How long adding the key may take. ConnectTimeout only bounds the connect, so without this a
    // server that hangs mid-authentication would freeze the add indefinitely.
    internal static readonly TimeSpan KeyLimit = TimeSpan.FromSeconds(90);

    // How long one login gets to show the key works.
    internal static readonly TimeSpan WorksLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// When sudo is refused, the script exits before touching the file. A failed mkdir or append
    /// exits 1 before printing KeyAdded, which AddAsync reads as not added.
    /// </summary>
    public static string AddKey(string line)
    {
        return
            // umask before the first add rather than only when the file is new
            "umask 077; "
            // Root takes no password, passwordless sudo takes none, and everything else is tried with
            // the one given on standard input, forgetting any earlier login.
            + "if [ \"$(id -u)\" = 0 ]; then sudo=root; "
            + "elif sudo -n true >/dev/null 2>&1; then sudo=nopasswd; "
            + "elif sudo -S -k -p '' true >/dev/null 2>&1; then sudo=password; "
            + "else echo " + SudoMark + "refused; exit 0; fi; "
            + "key=" + InstallPlan.Quote(line) + "; "
            // The base64 body is the identity of the key, not the whole line, cut at the spaces
            // around it.
            + "blob=${key#* }; blob=${blob%% *}; "
            + "dir=\"$HOME/.ssh\"; file=\"$dir/authorized_keys\"; "
            + "[ -d \"$dir\" ] || mkdir -m 700 \"$dir\" || exit 1; "
            // A file left with no newline at its end gets one, so the key goes in on a line of its own
            + "if [ -s \"$file\" ] && [ -n \"$(tail -c 1 \"$file\")\" ]; then echo >> \"$file\"; fi; "
            + "grep -qF \"$blob\" \"$file\" 2>/dev/null || printf '%s\\n' \"$key\" >> \"$file\" || exit 1; "
            + "echo " + KeyAdded + "; echo \"" + SudoMark + "$sudo\"";
    }

    // The script the remote runs, with no password in it.
    public static string Program(string publicLine)
        => "/bin/sh -c " + InstallPlan.Quote(AddKey(publicLine));

    public static Task<Outcome> RunAsync(IRemote remote, InstallTarget target, ServerCheck.PasswordNeed need,
        char[] password, string publicLine, CancellationToken cancel = default)
    {
        // Any need other than Ssh logs in with the app key. With Ssh, the login gets its own
        // copy, because the array passed on may be cleared in AddAsync.
        RemoteLogin login = need != ServerCheck.PasswordNeed.Ssh
            ? new RemoteLogin.AppKey()
            : new RemoteLogin.PasswordOnce((char[])password.Clone());

        return AddAsync(remote, target, need, login, password, publicLine, cancel);
    }

    internal static async Task<Outcome> AddAsync(IRemote remote, InstallTarget target,
        ServerCheck.PasswordNeed need, RemoteLogin login, char[]? sudoPassword, string publicLine,
        CancellationToken cancel)
    {
        // This stays false on every refusal or throw, so the finally block clears the password.
        bool keeps = false;
        byte[]? input = null;

        try
        {
            // This is the password plus a newline for sudo -S, or null when there is none.
            input = Line(sudoPassword);
            var call = new RemoteCall(target.Remote, Program(publicLine), input, login, HostKeyRule.Known, RemoteCall.ConnectTimeout)
            {
                Limit = KeyLimit
            };
            RemoteResult result = await remote.RunAsync(call, cancel: cancel).ConfigureAwait(false);

            // Cancelling surfaces as an exception rather than a Refused outcome.
            if (result.Failure == RemoteFailure.Canceled)
            {
                throw new OperationCanceledException(cancel);
            }

            if (result.Failure is { } failed)
            {
                return new Outcome.Refused(Refusal(failed, login, target));
            }

            // Both streams are scanned because a marker may land on either.
            string[] lines = Lines(result.Output + "\n" + result.Errors);
            // The last marker wins. This is null when the script printed none.
            string? sudo = lines.LastOrDefault(l => l.StartsWith(SudoMark, StringComparison.Ordinal))
                ?[SudoMark.Length..];

            if (sudo == "refused")
            {
                return new Outcome.Refused(need == ServerCheck.PasswordNeed.Sudo
                    ? SudoRefused(target.Host)
                    : ServerCheck.NotRoot(target.User));
            }

            // Both the added marker and a known sudo answer are required.
            bool added = lines.Contains(KeyAdded)
                && (sudo is "root" or "nopasswd" or "password");

            if (!added)
            {
                return new Outcome.Refused(CannotAdd(target.User, target.Host));
            }

            // Checked only once the add went through, so a server that still asks for a password
            // is named rather than the setup.
            if (!await WorksAsync(remote, target, cancel).ConfigureAwait(false)
                && (need != ServerCheck.PasswordNeed.Sudo || login is RemoteLogin.KeyOnce))
            {
                // This is reached only when the key login failed and either no sudo password was
                // needed or the add used a one-off key. With Sudo and a password login, a failed
                // check does not stop setup.
                return new Outcome.Refused(StillAsks(target.Host, target.User));
            }

            // Kept only when sudo took the given password, and then only when there is one.
            keeps = sudo == "password" && (sudoPassword?.Length ?? 0) > 0;
            return new Outcome.Ready(keeps);
        }
        finally
        {
            if (input is not null)
            {
                CryptographicOperations.ZeroMemory(input);
            }

            // The caller's array survives only when Ready reports KeepsPassword.
            if (!keeps && sudoPassword is not null)
            {
                Array.Clear(sudoPassword);
            }
        }
    }

    // Logs in over the key alone, the way each later login will, and looks for the marker.
    internal static async Task<bool> WorksAsync(IRemote remote, InstallTarget target,
        CancellationToken cancel)
    {
        // This runs with no input and the app key only, exactly as later logins will.
        var call = new RemoteCall(target.Remote, InstallPlan.Command(WorksProgram, target, Runs.Login),
            null, new RemoteLogin.AppKey(), HostKeyRule.Known, RemoteCall.ConnectTimeout)
        {
            Limit = WorksLimit
        };
        RemoteResult result = await remote.RunAsync(call, cancel: cancel).ConfigureAwait(false);

        if (result.Failure == RemoteFailure.Canceled)
        {
            throw new OperationCanceledException(cancel);
        }

        // Unlike the add, only standard output is searched here.
        return result.Failure is null && Lines(result.Output).Contains(KeyWorks);
    }

    // A refused password and a refused key are told apart; anything else is the ordinary failure.
    internal static string Refusal(RemoteFailure failure, RemoteLogin login, InstallTarget target)
        => failure is RemoteFailure.LoginRefused && login is RemoteLogin.PasswordOnce
            ? ServerCheck.PasswordRefused(target.Host, target.User)
            : failure is RemoteFailure.LoginRefused && login is RemoteLogin.KeyOnce
                ? KeyNotTaken(target.Host, target.User)
                : ServerCheck.Failed(target.Host, target.Port, target.User, failure, login, firstRun: false);

    public static string SudoRefused(string server)
        => "sudo on " + server + " did not take that password.";

    public static string CannotAdd(string user, string server)
        => "This PC could not add its key to " + user + "'s ~/.ssh/authorized_keys on " + server + ".";

    public static string StillAsks(string server, string user)
        => server + " still asks for a password with this PC's key in " + user + "'s authorized_keys, so " +
           "its SSH server reads keys from elsewhere.";

    public static string KeyNotTaken(string server, string user)
        => server + " did not take that key for " + user + ".";

    /// <summary>
    /// A null sudo password means None and anything else means Sudo. The given key does the add.
    /// </summary>
    public static Task<Outcome> KeyAsync(IRemote remote, InstallTarget target, RemoteLogin.KeyOnce key,
        char[]? sudoPassword, string publicLine, CancellationToken cancel = default)
        => AddAsync(remote, target,
            (sudoPassword is null ? ServerCheck.PasswordNeed.Ssh : ServerCheck.PasswordNeed.Sudo),
            key, sudoPassword, publicLine, cancel);

    private static byte[]? Line(char[]? password)
    {
        // A null or empty password gives null, so nothing is written to standard input.
        if (password is not { Length: > 0 })
        {
            return null;
        }

        // There is one extra byte for the newline. For example, "pässword" has 8 chars and 9 UTF-8
        // bytes, so this makes a 10-byte buffer.
        var line = new byte[Encoding.UTF8.GetByteCount(password) + 1];
        Encoding.UTF8.GetBytes(password, 0, password.Length, line, 0);
        line[^1] = (byte)'\n';
        return line;
    }

    /// <summary>
    /// Trimming CR and spaces and dropping blank lines lets markers match exactly under CRLF
    /// output.
    /// </summary>
    private static string[] Lines(string text)
        => [.. text.Split('\n').Select(l => l.TrimEnd('\r').Trim()).Where(l => l.Length > 0)];

    // What the add came to: ready, possibly keeping the sudo password, or refused with what to tell the owner.
    public abstract record Outcome
    {
        /// <summary>
        /// When KeepsPassword is true, the sudo password array was left uncleared.
        /// </summary>
        public sealed record Ready(bool KeepsPassword) : Outcome;
        public sealed record Refused(string Says) : Outcome;
    }
}
