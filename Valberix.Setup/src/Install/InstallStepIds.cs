using System.Collections.Generic;
using System.Linq;

namespace Valberix.Setup.Install;

/// <summary>
/// The name of each step an install can run, in words a script
/// can branch on. The wording belongs to the people; the name
/// belongs to us and never changes once it has gone out.
/// </summary>
public static class InstallStepIds
{
	/// <summary>
	/// Same rules as InstallStops: one row per value and unique names. All keeps this row order.
	/// </summary>
	static readonly (InstallStepId value, string name)[] Names =
	[
		(InstallStepId.Read, "read"),
		(InstallStepId.Network, "network"),
		(InstallStepId.Code, "code"),
		(InstallStepId.Plan, "plan"),
		(InstallStepId.Start, "start"),
		(InstallStepId.WaitClaim, "wait_claim"),
		(InstallStepId.Claim, "claim"),
		(InstallStepId.WaitReady, "wait_ready"),
		(InstallStepId.Verify, "verify"),
		(InstallStepId.Join, "join"),
		(InstallStepId.Order, "order"),
		(InstallStepId.Other, "other"),
	];

	/// <summary>Every name a version of this build can give back.</summary>
	public static readonly IReadOnlyList<string> All =
		[.. Names.Select(n => n.name)];

	public static string Name(this InstallStepId id) => Names.First(n => n.value == id).name;

	public static InstallStepId Named(string id)
	{
		var found = Names.FirstOrDefault(n => n.name == id);
		// Unknown or differently cased names give Other.
		return found.name is null ? InstallStepId.Other : found.value;
	}
}
