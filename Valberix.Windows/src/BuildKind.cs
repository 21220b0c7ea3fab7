/*
 * Valberix for Windows — the Windows build profile.
 *
 * WHAT
 *   Every surface that asks "can this build be unlocked" reads
 *   BuildKind.Tester, so the answer lives in one place.
 */

namespace Valberix.Windows;

/// <summary>
/// Being const, every check of Tester compiles to a fixed true.
/// </summary>
public static class BuildKind
{
    /// <summary>Every Windows build is a tester build.</summary>
    public const bool Tester = true;
}
