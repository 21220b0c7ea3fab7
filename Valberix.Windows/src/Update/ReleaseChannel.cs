using System.Globalization;
using Valberix.Core;

namespace Valberix.Windows.Update;

/// <summary>Where this build reads its updates, and the proofs' build that ends before its first good start.</summary>
internal static class ReleaseChannel
{
    /// <summary>The tester channel: the one a tester setup's manifest is signed for.</summary>
    public const string Tester = "https://platform.valberix.example";

    /// <summary>The channel this build reads: every Windows build is a tester build (<see cref="BuildKind.Tester"/>).</summary>
    public static string Address => BuildKind.Tester ? Tester : WindowsUpdate.DefaultChannel;

    /// <summary>
    /// The build that exits with code 3 before any window opens, so the launcher's way back (a
    /// staged build that never starts well is marked failed) can be proved; null unless the proofs
    /// name one (VALBERIX_ENDS_BEFORE_GOOD_START).
    /// </summary>
    public static long? EndsBeforeGoodStart { get; } =
        long.TryParse(Proofs.Variable("VALBERIX_ENDS_BEFORE_GOOD_START"), NumberStyles.None, CultureInfo.InvariantCulture, out var build)
            ? build : null;
}
