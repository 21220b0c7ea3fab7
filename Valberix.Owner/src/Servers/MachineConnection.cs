using System.Text;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Servers;

/// <summary>
/// Whether the owner's app has heard from a server recently enough to
/// say it is doing something that matters.
/// </summary>
public abstract record MachineConnection
{
	/// <summary>
	/// The private constructor means only the records nested here can derive, so these four cases
	/// are the whole set.
	/// </summary>
	private MachineConnection()
	{
	}

	/// <summary>
	/// Which of the cases below this is.
	/// </summary>
	public abstract MachineConnectionKind Kind { get; }

	/// <summary>
	/// The app has heard from this server recently.
	/// </summary>
	public sealed record Connected(double? LastSeen = null) : MachineConnection
	{
		/// <inheritdoc />
		public override MachineConnectionKind Kind => MachineConnectionKind.Connected;
	}

	/// <summary>
	/// The app has heard from the server only a long time ago, if at all.
	/// </summary>
	/// <param name="Detail">
	/// What the last report says about whether the server has been heard
	/// from - such as a helper for a connected agent going offline - when
	/// the server could still answer. Null when nothing in the last report
	/// speaks of the server itself.
	/// </param>
	public sealed record NotConnected(string? Detail = null) : MachineConnection
	{
		/// <inheritdoc />
		public override MachineConnectionKind Kind => MachineConnectionKind.NotConnected;
	}

	/// <summary>
	/// The read this was made from looked old, so what it said is no
	/// longer known.
	/// </summary>
	public sealed record Unknown : MachineConnection
	{
		/// <inheritdoc />
		public override MachineConnectionKind Kind => MachineConnectionKind.Unknown;
	}

	/// <summary>
	/// The app has just asked the server a question it has not yet
	/// answered at all - there is nothing to say about it yet.
	/// </summary>
	public sealed record Waiting : MachineConnection
	{
		/// <inheritdoc />
		public override MachineConnectionKind Kind => MachineConnectionKind.Waiting;
	}

	/// <summary>
	/// Whether, as far as the app knows, that server reached the app
	/// recently. This is the same Connected/Not Connected decision
	/// <see cref="Words"/> already makes from the same record - exposed
	/// here too so the owner's app can ask it without first having to
	/// read those words back.
	/// </summary>
	public bool IsConnected => this is Connected;

	/// <summary>
	/// What the owner's screen says about this.
	/// </summary>
	public string Words => this switch
	{
		Connected => "Connected",
		NotConnected => "Not answering",
		Unknown => "Not known",
		Waiting => "Reading…",
		_ => "Not known",
	};

	/// <summary>
	/// A line about whether the app has heard from <paramref name="machine"/>
	/// where the owner would notice it.
	/// </summary>
	public string Says(string machine, double now, ScreenContext? context = null) => this switch
	{
		Connected(var lastSeen) when lastSeen is double at and > 0
			=> $"Valberix on {machine} reported {TimeWords.Age(at, now, context ?? ScreenContext.Local).ToLowerInvariant()}.",

		Connected
			=> $"Valberix on {machine} reports to the hub.",

		NotConnected(var detail) => detail ?? $"The hub has heard nothing from {machine}.",

		Unknown => $"Valberix cannot reach your hub, so it cannot say whether {machine} is connected.",

		Waiting => $"Valberix is asking the hub about {machine}.",

		_ => $"Valberix cannot reach your hub, so it cannot say whether {machine} is connected.",
	};

	/// <summary>
	/// Derives the connection state of a server from the helpers for its
	/// agents, or else from its own recorded reading. A helper that has
	/// stopped reading is precise about one agent on the server; it
	/// should not let an old reading masquerade as a clean server then.
	/// </summary>
	/// <param name="fresh">
	/// <c>false</c> when the overview this was derived from could not be
	/// read recently enough to be believed, which means there is
	/// nothing it can honestly say - even about a server already
	/// remembered.
	/// </param>
	public static MachineConnection Of(
		ServerEntry server,
		IReadOnlyList<HealthHelper> helpers,
		double time,
		bool fresh,
		IReadOnlyList<HealthWarning>? warnings = null)
	{
		// A stale overview outranks everything below, even helpers or a reading that would
		// otherwise say Connected.
		if (!fresh)
			return new Unknown();

		var helpersForAgents = new List<HealthHelper>();
		foreach (var agent in server.Agents)
		{
			// Only the first helper naming an agent is used; agents with no helper add nothing.
			var helper = helpers.FirstOrDefault(h => h.Agent == agent);
			if (helper is not null)
				helpersForAgents.Add(helper);
		}
		if (helpersForAgents.Count > 0)
		{
			// One offline helper is enough to call the whole server not connected, even if its
			// other helpers are reporting.
			var offline = helpersForAgents.Where(h => h.Offline).ToList();
			if (offline.Count > 0)
				return new NotConnected(HubSaid(
					offline.Select(h => h.Agent).ToList(),
					warnings));

			// The newest helper time wins: helpers last seen at 100 and 250 give 250. If none has
			// a time this stays null, and Says uses the line without an age.
			double? latest = null;
			foreach (var helper in helpersForAgents)
				if (helper.LastSeen is double at && (latest is null || at > latest.Value))
					latest = at;
			return new Connected(latest);
		}

		// A hub that has not joined another and keeps no reading of its
		// own is the one answering; it has been heard from by being what
		// is answering.
		if (server.Hub && !server.Joined && server.Reading is null)
			return new Connected(time);

		// With no helper and no reading there is nothing to go on, and no detail to show.
		if (server.Reading is not { } reading)
			return new NotConnected();

		// A recorded reading is kept until the server reports again,
		// so it counts only while it is still current; an old one does
		// not stand in for a server that has stopped reporting.
		if (server.Reading is not null && !reading.IsCurrent(time))
			return new NotConnected(HubSaid(server.Agents, warnings));

		// Reaching here means the reading is current, so its report time is when the server was
		// last heard from.
		return new Connected(reading.ReportedAt);
	}

	/// <summary>
	/// What the hub's warnings say about the given agents having gone
	/// quiet - a helper that is offline or a machine that is stale - or
	/// null when none of them speaks of those agents.
	/// </summary>
	private static string? HubSaid(
		IReadOnlyList<string> agents,
		IReadOnlyList<HealthWarning>? warnings)
	{
		// Null here makes Says fall back to its own line naming the machine.
		if (warnings is null || warnings.Count == 0 || agents.Count == 0)
			return null;
		// Warnings are searched in the order given and the first matching one wins; warnings of
		// any other kind are ignored.
		return warnings
			.FirstOrDefault(w =>
				(w.Kind == "helper_offline" || w.Kind == "machine_stale")
				&& w.Agent is not null
				&& agents.Contains(w.Agent))
			?.Detail;
	}

	/// <inheritdoc />
	public override string ToString()
	{
		var sb = new StringBuilder();
		sb.Append("MachineConnection");
		sb.Append(" { ");
		if (PrintMembers(sb))
		{
			sb.Append(' ');
		}
		sb.Append('}');
		return sb.ToString();
	}
}
