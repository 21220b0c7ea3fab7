using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Remote;

namespace Valberix.Setup.Install;

/// <summary>
/// Where the server sets itself up: an address reached over SSH and the user it reaches it with.
/// </summary>
public sealed partial record InstallTarget(
    string Host, string User = "root", int Port = 22, bool BecomeRoot = false)
{
    /// <summary>
    /// What is wrong with this, in one sentence, or null when the host, the user and the port are all well-formed.
    /// A host beginning with a dash would read as an option, so the shape is checked here.
    /// </summary>
    public string? Problem
    {
        get
        {
            // Checks run host, user, port, and only the first failure is returned, so a target
            // with several faults reports just the host. A host is 1 to 254 characters: one
            // leading, up to 252 middle, one trailing; "a" alone passes, an empty string fails.
            if (!HostShape().IsMatch(Host))
            {
                return "Enter the address or host name of the server, as you reach it over SSH.";
            }
            // A user is 1 to 32 characters, such as "root" or "_svc".
            if (!UserShape().IsMatch(User))
            {
                return "Enter the user you reach that server with: root, or a user that can become root.";
            }
            // Both bounds are inclusive: 0 is rejected, 65535 accepted.
            if (Port is < 1 or > 65535)
            {
                return "The SSH port is between 1 and 65535.";
            }
            return null;
        }
    }

    /// <summary>True when <see cref="Problem"/> is null.</summary>
    public bool IsValid => Problem is null;

    /// <summary>
    /// The --port this was asked with verbatim, or null when no port was given that way.
    /// </summary>
    public string? PortGivenFor { get; init; }

    /// <summary>The destination this answer names, in the shape the Remote seam consumes.</summary>
    public RemoteTarget Remote => new(Host, Port, User, PortGivenFor);

    /// <summary>
    /// Dashes and dots are a host name, colons an IPv6 address; none may lead or end it — a leading dash is an option.
    /// </summary>
    [GeneratedRegex(@"\A[a-zA-Z0-9]([a-zA-Z0-9.:-]{0,252}[a-zA-Z0-9])?\z", RegexOptions.CultureInvariant)]
    private static partial Regex HostShape();

    /// <summary>A POSIX user name, lower case and not opening with a dash or a digit.</summary>
    [GeneratedRegex(@"\A[a-z_][a-z0-9_-]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex UserShape();
}
