using Valberix.Core;

namespace Valberix.Windows.Fleet;

/// <summary>Which key problem the hub reported for this PC, and what is said in its
/// place.
///
/// <para>The problems are: a PC that did not send its key, a PC's key that is not the one
/// the hub keeps, and a hub that takes no key from the PC at all.</para></summary>
internal static class OwnerKeyLine
{
    public const string Required = "The hub wants this PC's key and the PC sent none.";

    public const string Mismatch = "This PC's key is not the one the hub keeps.";

    public const string NotExpected = "The hub takes no key from this PC.";

    /// <summary>The connection line to show. For an owner whose hub reported a known key
    /// problem, and who has no key words, the problem's words replace
    /// <paramref name="line"/>; otherwise <paramref name="line"/> is kept.</summary>
    public static ConnectionLine Of(StoreState state, ConnectionLine? line)
    {
        // A missing line, or a PC that is not an owner, gets back exactly what was passed.
        if (line is null || state.Role != HubRole.Owner)
        {
            return line!;
        }

        if (state.AuthProblem is not { } name)
        {
            return line;
        }

        // Only these three names have words; any other problem keeps the given line.
        string? onlyWords = name switch
        {
            "owner_key_required" => Required,
            "owner_key_mismatch" => Mismatch,
            "key_not_expected" => NotExpected,
            _ => null,
        };

        // Words replace the line only when the state has no key words of its own.
        if (onlyWords is not null && state.KeyWords is null)
        {
            return new ConnectionLine(onlyWords, false);
        }

        return line;
    }
}
