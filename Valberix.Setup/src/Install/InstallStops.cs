/*
 * Gives each way an install can stop a fixed name for scripts, reads such names back, and sorts
 * exceptions into those stops. Of tries its arms in order and takes the first match, so the narrow
 * Step cases sit above the bare Step arm that yields StepFailed: the exact hub message, a stop
 * reason found in Says, and the unreachable and login failure groups. A NeedsPassword error maps
 * to the sudo stop only when Need is Sudo, and to the SSH one otherwise. A HubException is
 * HubUnreached for NoAnswer and HubRefused otherwise, an HttpRequestException is HubUnreached, and
 * anything else is Other.
 */
using System;
using System.Linq;
using System.Net.Http;
using Valberix.Core;
using Valberix.Remote;

namespace Valberix.Setup.Install;

/// <summary>
/// What an install stopped at, in words a script can branch on
/// without parsing ours. One name each.
/// </summary>
public static class InstallStops
{
	/// <summary>
	/// Every InstallStop value needs a row here, since Name uses First and throws
	/// InvalidOperationException for a value with none; Named compares names with ==, so ordinally
	/// and case-sensitively.
	/// </summary>
	static readonly (InstallStop value, string name)[] Names =
	[
		(InstallStop.CannotStart, "cannot_start"),
		(InstallStop.InstallerStopped, "installer_stopped"),
		(InstallStop.ServerUnreached, "server_unreached"),
		(InstallStop.LoginRefused, "login_refused"),
		(InstallStop.StepFailed, "step_failed"),
		(InstallStop.HubNotOurs, "hub_not_ours"),
		(InstallStop.NotRoot, "not_root"),
		(InstallStop.TimedOut, "timed_out"),
		(InstallStop.NoClaimCode, "no_claim_code"),
		(InstallStop.NoChecklist, "no_checklist"),
		(InstallStop.CheckStopped, "check_stopped"),
		(InstallStop.NeedsSudoPassword, "needs_sudo_password"),
		(InstallStop.NeedsSshPassword, "needs_ssh_password"),
		(InstallStop.NetworkKeyRefused, "network_key_refused"),
		(InstallStop.HubRefused, "hub_refused"),
		(InstallStop.HubUnreached, "hub_unreached"),
		(InstallStop.MacRefused, "mac_refused"),
		(InstallStop.MacUnreachable, "mac_unreachable"),
		(InstallStop.MacUnreadable, "mac_unreadable"),
		(InstallStop.Other, "other"),
	];

	public static string Name(this InstallStop stop) => Names.First(n => n.value == stop).name;

	public static InstallStop Named(string name)
	{
		// On a miss FirstOrDefault gives the default tuple, whose name is null, and that null is
		// how a miss is told apart from a match.
		var found = Names.FirstOrDefault(n => n.name == name);
		// Unknown names, and null, come back as Other rather than throwing; for example
		// Named("hub_gone") is Other.
		return found.name is null ? InstallStop.Other : found.value;
	}

	/// <summary>
	/// What this error means for the script that started the
	/// install: begin again, on the same PC or a signed-in one,
	/// or something a person has to look at.
	/// </summary>
	public static InstallStop Of(Exception error) => error switch
	{
		InstallError { Kind: InstallErrorKind.CannotStart } => InstallStop.CannotStart,
		InstallError { Kind: InstallErrorKind.Step, Says: "Your hub answered, and it does not serve its pages to this PC." } => InstallStop.HubNotOurs,
		InstallError { Kind: InstallErrorKind.Step } install when InstallError.StopReason(install.Says ?? "") != null => InstallStop.InstallerStopped,
		InstallError { Kind: InstallErrorKind.Step } install when install.Failure is RemoteFailure.NoAnswer or RemoteFailure.NotFound or RemoteFailure.Refused or RemoteFailure.TimedOut or RemoteFailure.Closed => InstallStop.ServerUnreached,
		InstallError { Kind: InstallErrorKind.Step } install when install.Failure is RemoteFailure.LoginRefused or RemoteFailure.LoginNotOffered => InstallStop.LoginRefused,
		InstallError { Kind: InstallErrorKind.Step } => InstallStop.StepFailed,
		InstallError { Kind: InstallErrorKind.NotRoot } => InstallStop.NotRoot,
		InstallError { Kind: InstallErrorKind.TimedOut } => InstallStop.TimedOut,
		InstallError { Kind: InstallErrorKind.NoClaimCode } => InstallStop.NoClaimCode,
		InstallError { Kind: InstallErrorKind.NoChecklist } => InstallStop.NoChecklist,
		InstallError { Kind: InstallErrorKind.CheckStopped } => InstallStop.CheckStopped,
		InstallError { Kind: InstallErrorKind.NeedsPassword, Need: ServerCheck.PasswordNeed.Sudo } => InstallStop.NeedsSudoPassword,
		InstallError { Kind: InstallErrorKind.NeedsPassword } => InstallStop.NeedsSshPassword,
		HubException { Kind: HubErrorKind.NoAnswer } => InstallStop.HubUnreached,
		HubException => InstallStop.HubRefused,
		HttpRequestException => InstallStop.HubUnreached,
		_ => InstallStop.Other,
	};
}
