namespace Valberix.Core;

/// <summary>What a chat says in place of a reply while nothing has come back yet: working on it, at its
/// usage limit, or not answering. Says is the words, Moving marks a wait that changes on its own, and
/// Detail is the line under the words.</summary>
public sealed record ChatWaiting(string Says, bool Moving, string? Detail = null)
{
    /// <summary>
    /// Symbol compares Says with Limited, so any wait whose text equals it shows the hourglass.
    /// </summary>
    public const string Working = "Thinking";
    public const string Limited = "Usage limit";

    // The word the hub sends when it offers answers to a manager's turns.
    public const string AnswersFeature = "chat_waits_answers";

    /// <summary>The icon on the bubble: an hourglass at the usage limit, the clock otherwise.</summary>
    public string Symbol => Says == Limited ? "hourglass" : "clock";

    // Whether the turn was sent no later than the moment the last turn ended.
    public static bool TurnIsOver(double sent, double? turnEndedAfter) => turnEndedAfter is { } a && sent <= a;

    // Whether reports are taken as answers: only when the feature is offered and only in a manager's chat.
    public static bool WaitsOnAnswers(string role, bool offered) => offered && role == "manager";

    /// <summary>What is owed for the last message: nothing when a report replies to it by its key, spoken
    /// since when an unaddressed report came after it, turn over when its turn has ended, otherwise
    /// waiting. Pushed reports balance nothing.</summary>
    public static ChatPending Pending(IReadOnlyList<MobileChatItem> items, double? turnEndedAfter = null, bool answers = false)
    {
        // Messages that answer a need are only counted when answers are taken.
        var message = items.LastOrDefault(i => i.Kind == "message" && (answers || i.AnswerTo is null));
        // With no message counted, nothing is owed, even if reports exist.
        if (message is null) return ChatPending.None;
        var thinking = items.Where(i => i.Kind == "report" && !i.IsPushed).ToList();
        // A reply by key ends the wait whatever its stamp. This check comes before the
        // spoken-since check.
        if (thinking.Any(r => string.Equals(r.InReplyTo, message.Key, StringComparison.OrdinalIgnoreCase)))
            return ChatPending.None;
        // Equal stamps count as after, so a report stamped with the message counts.
        if (thinking.Any(r => r.InReplyTo is null && r.Ts >= message.Ts)) return ChatPending.SpokenSince;
        return TurnIsOver(message.Ts, turnEndedAfter) ? ChatPending.TurnOver : ChatPending.Waiting;
    }

    // When the answer is late, a report spoken since does not end the wait.
    public static ChatPending Late(ChatPending pending, bool? late) =>
        late == true && pending == ChatPending.SpokenSince ? ChatPending.Waiting : pending;

    /// <summary>What a team's chat shows at its end: nothing when nothing is owed and it is not sending,
    /// otherwise the usage limit (and until when, when known), that it is not answering, or that it is
    /// working. The reset time is written by until.</summary>
    public static ChatWaiting? Of(
        string agent, ChatPending pending, bool sending, RuntimeLimit? limit, bool offline, AgentBook names, Func<double, string> until)
    {
        // Only Waiting shows anything by itself. SpokenSince and TurnOver show the wait only while
        // sending.
        if (pending != ChatPending.Waiting && !sending) return null;
        string says = names.Label(agent);
        // The usage limit takes precedence over not answering, which takes precedence over
        // working.
        if (limit is not null)
            return new ChatWaiting(Limited, false,
                limit.ResetKnown ? $"{says} is at its usage limit until {until(limit.Until)}." : $"{says} is at its usage limit.");
        if (offline) return new ChatWaiting("Not answering", false,
            $"{says} is not answering. Your message is kept and reaches it when it is back.");
        return new ChatWaiting(Working, true);
    }

    // Whether a team's chat is thinking: only for the current agent while it is active, not limited,
    // recently heard from and its chat delivered; then either the hub's own wait or what the chat's items
    // still owe.
    public static bool Thinks(
        MobileAgent agent, IReadOnlyList<MobileChatItem> items, double time, bool hubSays, bool current, bool answers = false)
    {
        // A null Active counts as active, and a null ChatUndelivered counts as delivered.
        if (!(current && agent.Active != false && agent.Limit is null && agent.HelperIsRecent(time) && agent.ChatUndelivered != true))
            return false;
        // When the hub reports the wait, the items are not consulted at all.
        if (hubSays) return agent.WaitsSince is { } since && !TurnIsOver(since, agent.TurnEndedAfter);
        // The loaded items must reach the agent's last stamp within 0.001. For example, with a
        // last stamp of 100, a newest item at 99.9995 passes and one at 99.99 does not.
        if (agent.Last is not { } last || items.Count == 0
            || items.Max(i => i.Ts) < last.Ts - 0.001) return false;
        return Pending(items, agent.TurnEndedAfter, answers) == ChatPending.Waiting;
    }
}
