/*
 * Records holding one server's reported state (system, named runtimes, security settings, report
 * time), with a check of whether the report still counts as current.
 */
namespace Valberix.Owner.Reads;

public sealed record ServerReading(
	string Source,
	ReadingSystem Os,
	IReadOnlyDictionary<string, ReadingRuntime> Runtimes,
	double ReportedAt,
	bool Stale,
	string? Revision = null,
	bool? Current = null,
	ReadingSecurity? Security = null,
	string? User = null)
{
	/// <summary>
	/// Current only when not stale and time minus ReportedAt lies in [-5, 600). With ReportedAt
	/// 1000, times 995 and 1599 pass, while 994 and 1600 fail.
	/// </summary>
	public bool IsCurrent(double time) => !Stale && double.IsFinite(ReportedAt) && time - ReportedAt >= -5 && time - ReportedAt < 600;
}

public sealed record ReadingSystem(string? Name = null, string? Kernel = null);

public sealed record ReadingRuntime(string? Version = null, bool? SignedIn = null);

public sealed record ReadingSecurity(
	bool? UnattendedUpgrades = null,
	long? PendingSecurity = null,
	bool? RebootRequired = null,
	string? Firewall = null,
	bool? Tailscale = null,
	double? UpgradedAt = null,
	bool? SshKeysOnly = null,
	bool? NpmRule = null,
	bool? MemoryGuard = null,
	bool? RestartGuard = null);
