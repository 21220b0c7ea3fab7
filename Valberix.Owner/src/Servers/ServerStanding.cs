using System.Text;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Servers;

/// <summary>
/// The one word a server owes the owner about itself.
///
/// Valberix never knows whether a server is fine. It knows the last
/// thing the *server's own* Valberix said about itself, how long ago
/// that was, and whether the app could reach the hub to ask. Those are
/// the only honest things there are to say; anything else is the app
/// making up reassurance from absence of bad news.
/// </summary>
public sealed record ServerStanding(
	string Words,
	string Says,
	string? Fix,
	bool Attention,
	bool Working,
	bool NeedsRestart,
	bool NeedsUpdate,
	IReadOnlyList<VerifyCheck> Failing,
	bool Settled)
{
	/// <summary>
	/// The symbol shown beside the standing: busy, needing attention, or fine.
	/// </summary>
	public string Symbol => Working
		? "clock.arrow.circlepath"
		: Attention
			? "exclamationmark.triangle.fill"
			: "checkmark.circle.fill";

	/// <summary>
	/// Which of the picture's checks did not hold, as the checklist
	/// itself judges them with <paramref name="lookedNow"/>.
	///
	/// <c>null</c> when there is no picture to reason about.
	/// </summary>
	public static VerifyChecklist? Found(VerifyChecklist? checklist, bool lookedNow)
		=> VerifyChecklist.Found(checklist, lookedNow);

	/// <summary>
	/// What a server that says it is waiting on a restart says about
	/// itself, given how many installed security updates are
	/// <paramref name="pending"/> that restart.
	/// </summary>
	public static string RestartSays(long? pending)
		=> pending is null or <= 0
			? "Its system installed security updates that take effect after a restart."
			: pending == 1
				? "1 security update is installed and waiting for a restart."
				: $"{pending} security updates are installed and waiting for a restart.";

	/// <summary>
	/// What a server that owes an update says about itself.
	/// </summary>
	public static string UpdateSays(
		IReadOnlyList<string> agents,
		AgentBook? names = null)
		=> agents.Count == 1
			? "Valberix on it is behind for "
				+ (names ?? AgentBook.Empty).Label(agents[0]) + "."
			: $"Valberix on it is behind for {agents.Count} agents.";

	/// <summary>
	/// <paramref name="restarting"/> and <paramref name="updating"/> are
	/// what to say about a restart or an update the owner has started
	/// from this app and that has not yet been seen to end - nil when
	/// nothing of either is in flight. While one is, the server itself
	/// says nothing else about how it is: going down and coming back is
	/// the machine doing what was just asked of it, not a fault.
	/// </summary>
	public static ServerStanding Of(
		ServerEntry server,
		MachineConnection connected,
		double now,
		VerifyChecklist? checklist = null,
		bool lookedNow = false,
		bool looking = false,
		string? restarting = null,
		double? restartedAt = null,
		string? failure = null,
		IReadOnlyList<string>? behind = null,
		string? updating = null,
		ScreenContext? context = null)
	{
		// A server is still waiting on a restart only while its reading
		// is newer than the restart the owner last started; an older
		// report that still carries the marker predates that restart.
		var reportedAt = server.Reading?.ReportedAt ?? 0;
		// Macs never count as waiting on a restart. With a restart started at 1000, a reading
		// reported at 900 that still carries the marker does not count, but one reported at 1100
		// does; with no restart started, the marker alone decides.
		var restart = !server.IsMac
			&& server.Reading?.Security?.RebootRequired is true
			&& (restartedAt is not double since || reportedAt > since);

		// Null or empty means no update is owed.
		var update = behind is { Count: > 0 };

		// The order of these early returns sets precedence: restarting, then updating, then
		// looking, then waiting. Each still carries the restart and update flags but no failing
		// checks.
		if (restarting is not null)
			return new(
				"Restarting", restarting,
				Fix: null, Attention: false, Working: true, restart, update, [], false);

		if (updating is not null)
			return new(
				"Updating", updating,
				Fix: null, Attention: false, Working: true, restart, update, [], false);

		if (looking)
			return new(
				connected.Words,
				$"Valberix is looking closer at {server.Name}…",
				Fix: null, Attention: false, Working: true, restart, update, [], false);

		// A question still unanswered shows as busy, not as needing attention.
		if (connected is MachineConnection.Waiting)
			return new(
				connected.Words,
				connected.Says(server.Name, now, context),
				Fix: null, Attention: false, Working: true, restart, update, [], false);

		// Checks are read only after the in-flight cases; no checklist means nothing failing.
		var failing = Found(checklist, lookedNow)?.Failing ?? [];

		if (connected.IsConnected)
		{
			// Looking closer names the one thing that did not hold.
			if (failing.Count == 1)
				return new(
					connected.Words, failing[0].Says, failing[0].Fix,
					Attention: true, Working: false, restart, update, [], false);

			// A single failing check travels as the line and its fix with an empty list; several
			// travel in Failing with no fix.
			if (failing.Count > 1)
				return new(
					connected.Words,
					$"Valberix looked closer and found {failing.Count} things to put right.",
					Fix: null, Attention: true, Working: false, restart, update, failing, false);

			// This is the only place a standing is settled: connected, nothing in flight, nothing
			// failing.
			return new(
				connected.Words,
				connected.Says(server.Name, now, context),
				Fix: null, Attention: false, Working: false, restart, update, [], Settled: true);
		}

		// Every server that is not connected needs attention; a failure is appended after the
		// connection line with one space.
		var said = connected.Says(server.Name, now, context);
		var grounded = failure is null
			? said
			: $"{said} {failure}";
		return new(
			connected.Words, grounded,
			Fix: null, Attention: true, Working: false, restart, update, failing, false);
	}

	/// <inheritdoc />
	public bool Equals(ServerStanding? other)
		=> other is not null
			&& Words == other.Words
			&& Says == other.Says
			&& Fix == other.Fix
			&& Attention == other.Attention
			&& Working == other.Working
			&& NeedsRestart == other.NeedsRestart
			&& NeedsUpdate == other.NeedsUpdate
			&& Settled == other.Settled
			&& Failing.SequenceEqual(other.Failing);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// Failing is hashed item by item to match the sequence comparison in Equals rather than
		// the list's reference.
		var hash = new HashCode();
		hash.Add(Words);
		hash.Add(Says);
		hash.Add(Fix);
		hash.Add(Attention);
		hash.Add(Working);
		hash.Add(NeedsRestart);
		hash.Add(NeedsUpdate);
		hash.Add(Settled);
		foreach (var check in Failing)
			hash.Add(check);
		return hash.ToHashCode();
	}

	/// <inheritdoc />
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("ServerStanding");
		sb.Append(" { ");
		if (PrintMembers(sb))
		{
			sb.Append(' ');
		}
		sb.Append('}');
		return sb.ToString();
	}
}
