using System.Text.RegularExpressions;

namespace Valberix.Setup.Install;

/// <summary>
/// The manager's name, as the page asks for it and as it may end up being used.
///
/// The page suggests a name. <see cref="AgentName"/> gives null for a name this cannot
/// use, and <see cref="Fallback"/> is the name to use instead.
/// </summary>
public static partial class ManagerName
{
    /// <summary>
    /// What the page suggests, in the field at first.
    /// </summary>
    public const string Suggested = "Juno";

    /// <summary>
    /// The name used when the box is empty, or holds something this cannot accept.
    /// </summary>
    public const string Fallback = "manager";

    /// <summary>
    /// Names already in use: a manager can never take one.
    /// </summary>
    internal static readonly string[] Taken =
        ["owner", "hub", "agents", "channels", "chats", "checks", "git", "pilot", "server", "vault", "watch", "work"];

    /// <summary>
    /// Reservations naming a whole family of names: nothing may even start with them.
    /// </summary>
    internal static readonly string[] TakenStarts = ["login-", "vault-"];

    /// <summary>
    /// The name as the box holds it: cut of the spaces round it, nothing else changed.
    /// Blank when the box is.
    /// </summary>
    public static string Shown(string typed) => typed.Trim();

    /// <summary>
    /// The name the manager is to be made under, in lower case, or null when the name does
    /// not have the agreed shape or is taken.
    /// </summary>
    public static string? AgentName(string typed)
    {
        // Lower-casing first makes "Owner" and "VAULT-x" fall to the same checks as "owner" and
        // "vault-x". Taken and TakenStarts hold lower-case text, so the exact comparisons below
        // depend on this.
        var name = typed.Trim().ToLowerInvariant();
        return Shape().IsMatch(name)
            && !Taken.Contains(name)
            && !TakenStarts.Any(s => name.StartsWith(s, StringComparison.Ordinal))
                ? name
                : null;
    }

    /// <summary>
    /// A letter, then 1 to 25 more letters, digits or dashes, so 2 to 26 characters in all. \z also
    /// turns away a trailing newline, which $ would let through.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,25}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Shape();
}
