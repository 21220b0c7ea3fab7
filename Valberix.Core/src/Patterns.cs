using System.Text.RegularExpressions;

namespace Valberix.Core;

/// <summary>
/// Patterns shared by both sides. Kept in one place so the rules do not drift apart.
/// </summary>
internal static partial class Patterns
{
    /// <summary>A name an agent or a device may be given: lowercase letters, digits, - and _.</summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,63}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex AgentName();

    /// <summary>A device's own machine name. Kept to lowercase letters, digits and hyphens, and
    /// to at most 31 characters.</summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,30}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex DeviceName();

    /// <summary>A name an agent may store: uppercase letters, digits and _.</summary>
    [GeneratedRegex(@"\A[A-Z][A-Z0-9_]{0,59}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Variable();

    /// <summary>A reference to a stored credential, which is never the value itself.</summary>
    [GeneratedRegex(@"\Abws://[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex SecretReference();

    /// <summary>A version name: short, single-line, no path separators.</summary>
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9 ._+-]{0,40}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Version();

    /// <summary>A lowercase hex SHA-256.</summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Sha256Hex();

    /// <summary>A dotted system version: one to three numbers, nothing else.</summary>
    [GeneratedRegex(@"\A[0-9]{1,3}(\.[0-9]{1,3}){0,2}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex SystemVersion();

    /// <summary>A lowercase hex git object name of 40 characters.</summary>
    [GeneratedRegex(@"\A[0-9a-f]{40}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Revision();

    /// <summary>A three-part Windows version, numbers only, nothing appended to it.</summary>
    [GeneratedRegex(@"\A[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,6}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex WindowsVersion();

    /// <summary>An https address an agent may mention to the owner.</summary>
    [GeneratedRegex(@"\Ahttps://[A-Za-z0-9._~:/?#@!$&'()*+,;=%-]{1,400}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex NotesAddress();

    /// <summary>One word of a name as the owner would say it out loud.</summary>
    [GeneratedRegex(@"\A[A-Za-z][A-Za-z0-9-]*\z", RegexOptions.CultureInvariant)]
    internal static partial Regex Spelling();
}
