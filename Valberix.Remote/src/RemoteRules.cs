#nullable enable
using System;
using System.Text.RegularExpressions;

namespace Valberix.Remote;

/// <summary>
/// The checks a call has to pass before anything connects.
/// </summary>
public static partial class RemoteRules
{
    /// <summary>Checks a call before anything reaches a server.</summary>
    /// <exception cref="ArgumentException">A value of the call is not allowed.</exception>
    public static void Check(RemoteCall call)
    {
        // ArgumentNullException derives from ArgumentException, so catching the documented
        // exception also catches these null checks.
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(call.Target);
        ArgumentNullException.ThrowIfNull(call.Login);
        ArgumentNullException.ThrowIfNull(call.Program);

        // A host reaches the SSH library as a host and not as a file path, so a path in the host field
        // is refused here and not recorded as a connect failure.
        if (!HostPattern().IsMatch(call.Target.Host ?? ""))
        {
            throw new ArgumentException("The server's address is not one that SSH reaches.", nameof(call));
        }
        // `[a-z_][a-z0-9_-]{0,31}`, the shape a Linux user is. Done the same way as the host is above.
        if (!UserPattern().IsMatch(call.Target.User ?? ""))
        {
            throw new ArgumentException("The user is not one that a Linux server has.", nameof(call));
        }
        if (call.Target.Port is < 1 or > 65535)
        {
            throw new ArgumentException("The SSH port is between 1 and 65535.", nameof(call));
        }
        // The program is sent as text with line feeds only; an empty program, a carriage return or a
        // NUL is refused.
        if (call.Program.Length == 0)
        {
            throw new ArgumentException("The program is empty.", nameof(call));
        }
        if (call.Program.Contains('\r') || call.Program.Contains('\0'))
        {
            throw new ArgumentException("A program for a server has line feeds only, and no carriage return or NUL.", nameof(call));
        }
        // The connect time has to be more than nothing and no more than ten minutes.
        if (call.Connect <= TimeSpan.Zero || call.Connect > TimeSpan.FromMinutes(10))
        {
            throw new ArgumentException("The time to connect is between 0 and 10 minutes.", nameof(call));
        }
        // Limit is checked apart from Connect, so a connect time longer than the limit is not
        // refused.
        if (call.Limit <= TimeSpan.Zero || call.Limit > TimeSpan.FromHours(24))
        {
            throw new ArgumentException("The limit of a call is between 0 and 24 hours.", nameof(call));
        }
        if (call.Login is RemoteLogin.PasswordOnce p && p.Password is null)
        {
            throw new ArgumentException("A password login needs its password.", nameof(call));
        }
        if (call.Login is RemoteLogin.KeyOnce k && k.KeyFile is null)
        {
            throw new ArgumentException("A key login needs the bytes of its key's file.", nameof(call));
        }
    }

    /// <summary>
    /// \z and not $, since $ also matches before a final line feed. A host is 1 to 254 characters
    /// and starts and ends with a letter or digit. The colon lets an IPv6 form like fe80::1
    /// through, while a slash never matches.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9]([a-zA-Z0-9.:-]{0,252}[a-zA-Z0-9])?\z")]
    private static partial Regex HostPattern();

    /// <summary>
    /// The user is 1 to 32 characters long, and \z is used for the same reason as for the host.
    /// </summary>
    [GeneratedRegex(@"^[a-z_][a-z0-9_-]{0,31}\z")]
    private static partial Regex UserPattern();
}
