/*
 * Builds the shell commands for a Tailscale sign-in on the server and reads what the polling
 * command prints. The start command runs tailscale up detached, logging its output and an end
 * marker with its exit code to Log. The look command, handed to the step with Every and Within,
 * echoes that log until the server is on the network. Read turns each batch of lines into On,
 * Ended with a message, or Waiting with any approval link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Valberix.Setup.Install;

/// <summary>
/// Tailscale sign-in for the target server: starts the sign-in in the
/// background and reads its log for the link to approve and the outcome.
/// </summary>
public sealed partial record NetworkSignIn(Uri Url, string? Server)
{
	internal const string Log = "/tmp/fleet-tailscale-up.log";

	internal const string OnMark = "fleet-on-network";

	internal const string EndMark = "fleet-sign-in-ended";

	internal const string NameMark = "fleet-machine-name=";

	internal const int WaitMinutes = 15;

	/// <summary>
	/// 15 * 60 + 60 = 960 seconds: the --timeout given to tailscale up plus one minute of slack.
	/// </summary>
	internal const double Within = WaitMinutes * 60 + 60;

	internal const double Every = 8;

	internal static StepAction Action(string install, IReadOnlyList<string> tags)
	{
		var advertise = tags.Count == 0 ? "" : "--advertise-tags=" + String.Join(",", tags) + " ";
		var up = $"tailscale up {advertise}--accept-dns=false --timeout={WaitMinutes}m";
		// Removing the old log keeps a stale end marker from being read, and a server already on
		// Tailscale exits here; setsid with & lets the command return while the sign-in runs on.
		var startOne = install + InstallPlan.TailscaleThere +
			"umask 077; rm -f /tmp/fleet-tailscale-up.log; " +
			"tailscale status >/dev/null 2>&1 && exit 0; " +
			$"setsid sh -c '{up}; echo {EndMark} $?' > {Log} 2>&1 < /dev/null &";
		// Prints the host name first. Once the backend is Running it prints OnMark and the IPv4
		// address and deletes the log; otherwise it dumps the log, and true keeps the exit status
		// zero.
		var look = "echo fleet-machine-name=$(hostname); " +
			"tailscale status --json 2>/dev/null | grep -q '\"BackendState\": \"Running\"' && " +
			"{ echo fleet-on-network; tailscale ip -4; rm -f /tmp/fleet-tailscale-up.log; exit 0; }; " +
			"cat /tmp/fleet-tailscale-up.log 2>/dev/null; true";
		return new StepAction.SignIn(startOne, look, Every, Within);
	}

	public static IReadOnlyList<string> Tags(string line)
	{
		var found = TagsWord().Match(line);
		if (!found.Success) return [];

		var tags = found.Value["--advertise-tags=".Length..].Split(',');
		// All or nothing: one tag failing Tag, such as tag:Web, yields an empty list.
		return tags.All(t => Tag().IsMatch(t)) ? tags : [];
	}

	internal static Reading Read(IReadOnlyList<string> lines)
	{
		if (lines.Contains(OnMark)) return new Reading.On();

		var ended = lines.FirstOrDefault(l => l.StartsWith(EndMark, StringComparison.Ordinal));
		if (ended != null)
		{
			// tailscale up exited 0 but Running was not yet seen, so keep waiting without a link.
			if (ended == EndMark + " 0") return new Reading.Waiting(null);

			var lower = lines.Select(l => l.ToLowerInvariant()).ToList();
			if (lower.Any(l => l.StartsWith("timeout waiting for tailscale", StringComparison.Ordinal)))
				return new Reading.Ended(NotApproved);
			return new Reading.Ended(lower.Any(l => l.Contains("requested tags", StringComparison.Ordinal))
				? NotOnNetwork
				: NotStarted);
		}

		return new Reading.Waiting(Found(lines));
	}

	public static NetworkSignIn? Found(IReadOnlyList<string> lines)
	{
		// The last whole-line link wins when the log holds several.
		var linkText = lines.LastOrDefault(l => SignInLink().IsMatch(l));
		if (linkText is null || !Uri.TryCreate(linkText, UriKind.Absolute, out var link)) return null;

		var marked = lines.FirstOrDefault(l => l.StartsWith(NameMark, StringComparison.Ordinal));
		var name = marked?[NameMark.Length..];
		// A host name outside ServerName, such as Web01, is dropped to null.
		return new NetworkSignIn(link, name is not null && ServerName().IsMatch(name) ? name : null);
	}

	[GeneratedRegex(@"--advertise-tags=[^ ;&|]+", RegexOptions.CultureInvariant)]
	private static partial Regex TagsWord();

	[GeneratedRegex(@"\Atag:[a-z0-9][a-z0-9-]{0,62}\z", RegexOptions.CultureInvariant)]
	private static partial Regex Tag();

	[GeneratedRegex(@"\Ahttps://login\.tailscale\.com/a/[0-9a-zA-Z]{6,64}\z", RegexOptions.CultureInvariant)]
	private static partial Regex SignInLink();

	[GeneratedRegex(@"\A[a-z][a-z0-9-]{1,30}\z", RegexOptions.CultureInvariant)]
	private static partial Regex ServerName();

	public const string NotOnNetwork = "This machine is not on your private network. Give the Tailscale key of your fleet.";

	public const string NotApproved = "The link was not approved in time.";

	public const string NotStarted = "Tailscale did not start on this server.";

	internal abstract record Reading
	{
		private Reading() { }

		internal sealed record On : Reading;

		internal sealed record Ended(string Says) : Reading;

		internal sealed record Waiting(NetworkSignIn? Link) : Reading;
	}
}
