using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

/// <summary>
/// The owner's needs split into three lanes: open ones (held ones included), ones put off until
/// later, and ended ones grouped by the day they ended.
/// </summary>
public sealed record NeedsLane
{
	public IReadOnlyList<OwnerNeed> Open { get; }
	public IReadOnlyList<OwnerNeed> Later { get; }

	/// <summary>Ended needs grouped by day, the newest day first.</summary>
	public IReadOnlyList<Day> Ended { get; }
	/// <summary>
	/// This counts needs, not days.
	/// </summary>
	public int EndedCount { get; }

	/// <summary>
	/// Start is the day's start as Unix time, as given by the screen context.
	/// </summary>
	public sealed record Day(double Start, IReadOnlyList<OwnerNeed> Needs);

	public NeedsLane(
		IEnumerable<OwnerNeed> needs,
		double now,
		ScreenContext context,
		IReadOnlySet<long>? sent = null,
		IReadOnlySet<long>? held = null,
		IReadOnlyDictionary<long, double>? later = null)
	{
		// Missing sets and maps act as empty.
		sent ??= new HashSet<long>();
		held ??= new HashSet<long>();
		later ??= new Dictionary<long, double>();
		var all = needs.ToList();

		// A need counts as put off by its own later time, or by a local later entry while it is
		// still open.
		bool IsPutOff(OwnerNeed n) => n.IsLater(now) || n.IsOpen && later.ContainsKey(n.Id);
		bool InLater(OwnerNeed n) => !held.Contains(n.Id) && !sent.Contains(n.Id) && IsPutOff(n);
		// Held ids always land in Open, even when put off or already sent. InLater rejects held
		// and sent ids, so no need is in both lanes.
		bool InOpen(OwnerNeed n) => held.Contains(n.Id) || n.IsOpen && !IsPutOff(n) && !sent.Contains(n.Id);

		Open = all.Where(InOpen).OrderByDescending(n => n.Id).ToList();
		Later = all.Where(InLater)
			.OrderBy(n => later.TryGetValue(n.Id, out var until) ? until : n.LaterUntil ?? 0)
			.ThenByDescending(n => n.Id)
			.ToList();

		// Ended is whatever is in neither lane. A replaced need shows only if it was sent.
		var ended = all
			.Where(n => !InOpen(n) && !InLater(n) && (n.ReplacedBy is null || sent.Contains(n.Id)))
			.Select(n => (Need: n, At: n.Answered ?? (n.IsOpen ? now : n.Raised)))
			.OrderByDescending(e => e.At)
			.ThenByDescending(e => e.Need.Id)
			.ToList();

		var days = new List<Day>();
		// Days are merged only with the last one added. That relies on the descending order above,
		// which puts needs of one day side by side and keeps the newest day first.
		foreach (var (need, at) in ended)
		{
			var start = context.Unix(context.Day(at));
			if (days.Count > 0 && days[^1].Start == start)
				days[^1] = days[^1] with { Needs = [.. days[^1].Needs, need] };
			else
				days.Add(new Day(start, [need]));
		}
		Ended = days;
		EndedCount = ended.Count;
	}

	/// <summary>The next open id after the given one in the order, else the nearest open one
	/// before it. Null when the id is not in the order or no other one is open.</summary>
	public static long? Successor(long id, IReadOnlyList<long> order, IReadOnlySet<long> open)
	{
		var at = -1;
		for (var i = 0; i < order.Count; i++)
		{
			if (order[i] == id)
			{
				at = i;
				break;
			}
		}
		if (at < 0) return null;
		// Later ids in the order are preferred. Earlier ones are searched only when none after it
		// is open.
		for (var i = at + 1; i < order.Count; i++)
			if (open.Contains(order[i])) return order[i];
		for (var i = at - 1; i >= 0; i--)
			if (open.Contains(order[i])) return order[i];
		return null;
	}

	/// <summary>The question the open list highlights first when the card opens: the one at hand if
	/// it is still open, else the successor in the carried order, else the first open one.</summary>
	public static long? AtHand(long? chosen, IReadOnlyList<long> order, IReadOnlyList<long> open)
	{
		long? first = open.Count > 0 ? open[0] : null;
		if (chosen is not long at) return first;
		// When the chosen one is gone and has no open successor, the first open one is used.
		return open.Contains(at) ? at : Successor(at, order, open.ToHashSet()) ?? first;
	}

	/// <summary>Whoever waits for the answer: "Developer waits for this", "A and B wait for this".
	/// Empty when nobody waits.</summary>
	public static string WaitWords(IReadOnlyList<string> agents, AgentBook names) =>
		agents.Select(names.Label).ToList() switch
		{
			[] => "",
			[var only] => only + " waits for this",
			var all => $"{string.Join(", ", all.Take(all.Count - 1))} and {all[^1]} wait for this",
		};
}

/// <summary>The words the owner sees for a task's state and for whom a task waits on.</summary>
public static class TaskWords
{
	/// <summary>The word for a task's state as the owner sees it.</summary>
	public static string State(string state, long? accepted, string requester, AgentBook names, string waitingOn = null, bool stalled = false, bool reconnecting = false, TaskHold hold = null, bool limited = false) =>
		TaskConditions.Of(state, hold, limited, stalled, reconnecting) switch
		{
			TaskCondition.Stopping          => "Stopping…",
			TaskCondition.StopNotConfirmed  => "Stop not confirmed",
			TaskCondition.Paused            => "Paused",
			TaskCondition.Stopped           => "Stopped",
			TaskCondition.Limited           => "Usage limit",
			TaskCondition.Stalled           => "Stalled",
			TaskCondition.Reconnecting      => "Reconnecting",
			// An accepted turn reads Checked. An unchecked one keeps the state the agent ended it in.
			_ when state == "completed" && accepted == 1 => "Checked",
			_ when state == "completed" && accepted == 0 => "Not accepted",
			_ when !TaskConditions.IsOver(state) && !String.IsNullOrEmpty(waitingOn) => Waiting(waitingOn, requester, names),
			_ => state switch
			{
				"completed"      => "Awaiting check",
				// "Submitted" was the agent's word; to the owner the task is Queued.
				"submitted"      => "Queued",
				"working"        => "Working",
				"input-required" => WaitingFor(requester, names),
				"auth-required"  => "Sign-in needed",
				"canceled"       => "Canceled",
				""               => "",
				_ => char.ToUpperInvariant(state[0]) + state[1..],
			},
		};

	/// <summary>
	/// Released holds are ignored; the first other hold on the task is used.
	/// </summary>
	public static string State(MobileTaskHead task, MobileSnapshot snapshot, AgentBook names) =>
		State(task.State, task.Accepted, task.Requester, names, task.WaitingOn,
			stalled: TaskConditions.Stalled(task), reconnecting: TaskConditions.Reconnecting(task),
			hold: snapshot.Holds.FirstOrDefault(h => h.Task == task.Id && h.State != "released"),
			limited: TaskLimit.Of(snapshot, task) is not null);

	/// <summary>What a task that waits on its requester reads: "Waiting for you" when the owner
	/// asked, else "Waiting for" the requester's name.</summary>
	public static string WaitingFor(string requester, AgentBook names) =>
		requester == "owner" ? "Waiting for you" : $"Waiting for {names.Label(requester)}";

	/// <summary>The name of whoever a task waits on. Null when it waits on a reference (a run id
	/// or "its screen") rather than a name.</summary>
	public static string? Waiter(string waitingOn, AgentBook names) =>
		waitingOn is "its screen" || IsReference(waitingOn) ? null : names.Label(waitingOn);

	/// <summary>Who a task waits on, in words: the named one it waits on, else whoever asked it.</summary>
	internal static string Waiting(string waitingOn, string requester, AgentBook names) =>
		Waiter(waitingOn, names) is { } on ? $"Waiting on {on}" : WaitingFor(requester, names);

	/// <summary>A reference rather than a name: a run id (AGENT-3), or "its screen" for a wait outside
	/// the app.</summary>
	private static bool IsReference(string waitingOn) =>
		waitingOn == "its screen" || (waitingOn.IndexOf('-') is > 0 and var at && at < waitingOn.Length - 1 &&
			waitingOn[..at].All(c => c is >= 'A' and <= 'Z') && waitingOn[(at + 1)..].All(c => c is >= '0' and <= '9'));

}

/// <summary>One recorded card answer, whatever its shape.</summary>
public sealed record CardAnswer
{
	public CardAnswerKind Kind { get; private init; }
	/// <summary>
	/// -1 means no option was picked, which holds for every kind but Option.
	/// </summary>
	public int Choice { get; private init; } = -1;
	public ValueList<int> Ticks { get; private init; } = ValueList<int>.Empty;
	public string Words { get; init; } = "";
	public ValueList<int> Pressed { get; init; } = ValueList<int>.Empty;
	public double Until { get; private init; }

	public static CardAnswer Option(int choice) => new() { Kind = CardAnswerKind.Option, Choice = choice };
	/// <summary>
	/// Ticks are deduplicated and sorted, so ticking 3, 1, 3 records 1, 3.
	/// </summary>
	public static CardAnswer Ticked(IEnumerable<int> choices) => new() { Kind = CardAnswerKind.Ticks, Ticks = ValueList.Of(choices.Distinct().Order()) };
	/// <summary>
	/// Surrounding whitespace is dropped, so a reply of spaces becomes empty.
	/// </summary>
	public static CardAnswer Reply(string words) => new() { Kind = CardAnswerKind.Reply, Words = words.Trim() };
	public static CardAnswer Questions(IEnumerable<int> pressed) => new() { Kind = CardAnswerKind.Questions, Pressed = ValueList.Of(pressed) };
	public static CardAnswer Later(double until) => new() { Kind = CardAnswerKind.Later, Until = until };
	/// <summary>
	/// One shared instance. Words and Pressed have public init, so callers can make a copy with
	/// text through with while Kind stays Words.
	/// </summary>
	public static readonly CardAnswer Typed = new() { Kind = CardAnswerKind.Words };
}
