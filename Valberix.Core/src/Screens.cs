/*
 * Turns a StoreState into the view models for every screen: the first page to open, the sidebar of
 * agents, one agent's chat with its request cards, the needs list and the need at hand, the task
 * board and task page, settings, search, file tiles and chips, and the taskbar badge. Each public
 * method reads the store together with a current time and a ScreenContext, which supplies local
 * days and culture, and returns a new model record. Chat cards and needs steps share the same
 * pieces: Asked, Options, AnswerBox, AnsweredMark, Clarify and BodyOf. All time wording
 * (StampWords, MessageTime, ComingTime, DayWords, Age) compares local days through context.Day.
 * Where the store has a ScreenDB, its windows and task lists replace the lists computed from the
 * fleet snapshot, and EndedTasks is passed to the Activity counters only when no screen task list
 * exists.
 */
namespace Valberix.Core;

public static partial class Screens
{
    /// <summary>
    /// Default number of chat rows Chat keeps from the end of the conversation; older rows are cut
    /// and the "Earlier messages" line appears.
    /// </summary>
    public const int EarlierStep = 60;
    /// <summary>
    /// Limit in text elements, counted by Characters, at or below which a need's why counts as
    /// short enough to show in full without a fold.
    /// </summary>
    public const int NeedTalkWhy = 240;

    /// <summary>
    /// Chooses the opening page by falling through four checks in order: no hub, a hub still
    /// waiting for its first key, any open need, and finally the chat with the manager.
    /// </summary>
    public static Page FirstPage(StoreState s)
    {
        if (s.HasNoHub)
        {
            // The `is ... or ...` pattern binds to Search alone, so Welcome needs HasWelcome and a
            // search that is still looking or has found no hub; in every other no-hub case the
            // user goes straight to adding this PC.
            return s.HasWelcome && s.Search is HubSearch.Looking or HubSearch.NoHub ? Page.Welcome : Page.AddThisPc;
        }
        if (s.WaitsForItsFirstKey)
        {
            return Page.AddThisPc;
        }
        // Only needs that are open count here; answered needs in the snapshot do not send the user
        // to the needs page.
        if (s.Fleet is { } fleet && fleet.Needs.Any(n => n.IsOpen))
        {
            return Page.Needs;
        }
        return Page.Chat(ManagerName(s));
    }

    /// <summary>
    /// Picks the first agent whose role is exactly "manager"; with no fleet, or no agent in that
    /// role, it falls back to the literal name "manager", which is also the default recipient
    /// elsewhere in this class.
    /// </summary>
    public static string ManagerName(StoreState s) =>
        s.Fleet?.Agents.FirstOrDefault(a => a.Role == "manager")?.Name ?? "manager";

    /// <summary>
    /// No connection line is shown when the store has no words for an outage at this moment;
    /// otherwise the line also records whether its action leads to settings.
    /// </summary>
    public static ConnectionLine? Line(StoreState s, DateTimeOffset now)
    {
        var words = s.UnavailableWords(now);
        return words is null ? null : new ConnectionLine(words, s.OutageNeedsSettings);
    }

    /// <summary>
    /// Builds the sidebar: the needs entry with its count, one row per fleet agent, the selected
    /// section flags, and the badge for an answer held on another page.
    /// </summary>
    public static PaneModel Pane(StoreState s, Page page, DateTimeOffset now, ScreenContext context, bool reduceMotion = false)
    {
        var fleet = s.Fleet;
        // Needs whose answer or "later" choice is already on its way are counted as taken, so the
        // badge drops as soon as the owner acts, before the hub confirms. Example: NeedsYouCount
        // returns 3, one active open need has its answer in the outbox, so taken is 1 and the
        // count is 2; Math.Max stops it going below zero.
        var sent = s.AnswersOnTheirWay();
        var setAside = s.LaterOnTheirWay();
        var taken = fleet is null
            ? 0
            : fleet.Needs.Count(n => n.IsActiveOpen(fleet.Time)
                && (sent.Contains(n.Id) || setAside.ContainsKey(n.Id)));
        // When the screen database supplies the tasks, a copy of the fleet is counted with those
        // tasks and an empty Recent list, and EndedTasks is left out; without it the plain fleet
        // is counted together with the ended tasks.
        var screenTasks = s.ScreenDB?.TasksForNeeds(s);
        var countFleet = fleet is not null && screenTasks is not null
            ? fleet with { Tasks = screenTasks, Recent = Array.Empty<MobileTaskHead>() }
            : fleet;
        int raw = countFleet is null ? 0 : Math.Max(0, Activity.NeedsYouCount(countFleet,
            screenTasks is null ? s.EndedTasks : null) - taken);
        // Row times are measured against the hub's clock: the fleet snapshot's time when there is
        // one, otherwise the store's estimate of the hub's current time.
        double hubNow = fleet?.Time ?? s.HubNow(now);
        var rows = new List<AgentRow>();
        // With no fleet the loop runs zero times and the pane has no agent rows.
        foreach (var agent in fleet?.Agents ?? [])
        {
            var status = s.StatusOf(agent.Name, now);
            // A request waiting on this agent takes over the row: its title becomes the preview
            // and its time becomes the row time.
            var (request, lastItem) = WaitingRequest(s, agent);
            var slice = s.ScreenDB?.SidebarAgent(s, agent.Name);
            // Without a waiting request the preview comes from the screen database slice when
            // there is one, otherwise from the fleet's tasks and the agent's last message.
            string? preview = request?.Title
                ?? (slice is null
                    ? ChatLine.Preview(agent.Name, agent.Last, fleet!.Tasks, fleet.UiFeatures)
                    : ChatLine.Preview(slice.Doing, slice.Moved, agent.Last, fleet!.UiFeatures));
            var timed = request is not null ? ChatLine.RequestTime(request, lastItem) : ChatLine.LastTime(agent.Last);
            // What the agent is doing right now is shown only for a Working status that is not
            // marked Old, and it replaces the preview text.
            var doing = status.State == AgentState.Working && !status.Old
                ? (slice is null ? ChatLine.ActionNow(agent.Name, fleet!.Tasks) : slice.Action)
                : null;
            var text = doing ?? preview;
            // The row is flagged as needing the owner only when no current action is shown and a
            // request is waiting, so live work hides the flag on that row.
            var needsYou = doing is null && request is not null;
            // Splits a trailing count of the form " · +N" off the end of the line, so it can be
            // drawn apart from the text. Example: "Reading files · +3" gives LineText "Reading
            // files" and LineCount " · +3"; a line without that suffix keeps its full text and has
            // no count. Rows that need the owner are not split.
            var split = text is not null && !needsYou
                ? System.Text.RegularExpressions.Regex.Match(text, " · \\+[0-9]+\\z")
                : null;
            rows.Add(new AgentRow
            {
                Name = agent.Name,
                Label = s.Names.Label(agent.Name),
                Role = s.Names.Role(agent.Name),
                Line = text,
                LineText = split is { Success: true } ? text![..split.Index] : text,
                LineCount = split is { Success: true } ? split.Value : null,
                NeedsYou = needsYou,
                Time = timed is { } t ? TimeWords.RowTime(t, hubNow, context) : null,
                Mark = MarkLook.Of(s.MarkOf(agent.Name), status.MarkState,
                    moves: !reduceMotion && !status.Old),
                Status = status,
                ShowsDot = status.HasDot(reduceMotion),
                Unread = s.HasNewReply(agent.Name),
                LineMoves = status.State == AgentState.Working && !status.Old && !reduceMotion,
                Selected = page.Kind == PageKind.Chat && page.Agent == agent.Name,
            });
        }
        // The answer badge appears only when an answer is held on a page other than the one now
        // open, so the page that holds it does not show it twice.
        var held = s.HeldOnAPage();
        return new PaneModel
        {
            ShowsNeeds = raw > 0 || page.Kind == PageKind.Needs,
            NeedsCount = raw,
            NeedsHover = NeedsWords.Count(raw),
            NeedsSelected = page.Kind == PageKind.Needs,
            TasksSelected = page.Kind is PageKind.Tasks or PageKind.Task,
            SettingsSelected = page.Kind is PageKind.Settings or PageKind.AddThisPc,
            ShowsSearch = fleet is not null && !s.HasNoHub,
            Reading = s.ReadsTheHub,
            Agents = ValueList.Of(rows),
            Badge = held is not null && held.Place != page ? AnswerBadgeModel.Of(s, held) : null,
        };
    }

    /// <summary>
    /// Finds the request an agent is waiting on by looking only at its last 20 chat items, and also
    /// returns the last of those items so callers can time the row.
    /// </summary>
    internal static (OwnerNeed? Request, MobileChatItem? LastItem) WaitingRequest(StoreState s, MobileAgent agent)
    {
        var fleet = s.Fleet;
        if (fleet is null)
        {
            return (null, null);
        }
        var items = s.Items(agent.Name);
        // Example: 25 items gives a tail of items 5 to 24, so the tail is not the whole chat and
        // ChatLine is told so.
        var tail = items.Count <= 20 ? items : items.Skip(items.Count - 20).ToList();
        // The tail counts as the whole chat only when nothing was cut and the store's chat for
        // this agent is marked whole; with no chat entry, it counts as whole only for an agent
        // with no last message and no items.
        var whole = tail.Count == items.Count
            && (s.Chats.TryGetValue(agent.Name, out var chat) ? chat.Whole : agent.Last is null && items.Count == 0);
        return (ChatLine.WaitingRequest(agent.Name, tail, whole, fleet.Needs), tail.LastOrDefault());
    }

    /// <summary>
    /// Builds one agent's conversation: its chat items, the owner's send still on its way, answers
    /// sent in words, and the agent's requests placed in time, with day stamps between rows, then
    /// the waiting line, the composer and the agent panel.
    /// </summary>
    public static ChatModel Chat(StoreState s, string agent, DateTimeOffset now,
        ScreenContext context, bool reduceMotion = false, int shown = EarlierStep)
    {
        var fleet = s.Fleet;
        var entry = s.Agent(agent);
        var items = s.Items(agent);
        // The owner's own message still on its way to this agent, or the one just delivered; Chat,
        // ItemRow and WaitingLine all key off this same request.
        var waiting = OnItsWayTo(s, agent);
        // Requests raised by this agent, oldest first. Answered needs that still appear in the
        // open list are dropped from the answered list, so each id is drawn once.
        var requests = (fleet?.Needs ?? []).Where(n => n.By == agent)
            .OrderBy(n => n.Raised).ToList();
        var asked = requests.Select(n => n.Id).ToHashSet();
        var answered = (fleet?.AnsweredNeeds ?? [])
            .Where(n => n.By == agent && !asked.Contains(n.Id)).ToList();
        // The outbox requests that carry a need id are passed to Activity.Drawn along with the
        // requests, so it can decide which needs to draw.
        var drawn = Activity.Drawn(requests.Concat(answered),
            s.OutboxRequests.Where(r => r.NeedId.HasValue).Select(r => r.NeedId!.Value).ToHashSet()).ToList();
        var raw = items.ToList();
        // The pending send is added as a synthetic row only when the chat items do not already
        // hold it, which stops the same message appearing twice once the hub echoes it back.
        if (waiting is { } first && !OwnerStore.Holds(first, items))
        {
            raw.Add(OnItsWay(first));
        }
        // Answers the owner has typed as words appear in the conversation straight away, marked
        // with the need they answer and flagged as on their way.
        foreach (var pending in AnswersInWordsTo(s, drawn, items))
        {
            raw.Add(OnItsWay(pending) with { AnswerTo = pending.NeedId, OnItsWay = true });
        }
        // A shown value below 1 is treated as 1. Example: 75 rows with shown 60 keeps the last 60
        // rows and sets earlier, so the model carries "Earlier messages".
        bool earlier = raw.Count > Math.Max(shown, 1);
        if (earlier)
        {
            raw = raw.Skip(raw.Count - Math.Max(shown, 1)).ToList();
        }
        // A trimmed list is never whole; otherwise it is whole only when the store has marked this
        // chat whole.
        bool whole = !earlier && s.Chats.TryGetValue(agent, out var chat) && chat.Whole;
        // The drawn needs are placed among the message rows by time. The relation is keyed by need
        // id, and GroupBy keeps the first need for any id that appears twice.
        var place = ChatPlaces.InTime(drawn, raw, whole);
        var relation = drawn.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());
        var order = place.Rows(raw);
        // One time for each ordered row, with the needs' raised times supplied for rows that are
        // requests; the stamp decisions below rely on this list matching order index for index.
        var times = ChatPlaces.Times(order, relation.ToDictionary(p => p.Key, p => p.Value.Raised));
        var rows = new List<ChatRow>();
        double? time = null;
        // Each row may be preceded by a date stamp. The time carried forward is the previous row's
        // time, so the first row has none and always gets a stamp.
        for (int at = 0; at < order.Count; at++)
        {
            if (Stamp(time, times[at], Unix(now), context) is { } stamp)
            {
                rows.Add(new ChatRow { Key = "stamp-" + order[at].Id, Kind = ChatRowKind.Stamp,
                    Text = stamp, Time = times[at] });
            }
            time = times[at];
            if (order[at].Item is { } item)
            {
                rows.Add(ItemRow(s, item, waiting, now, context));
            }
            else if (relation.TryGetValue(order[at].Need!.Value, out var need))
            {
                rows.Add(RequestRow(s, need, items, now, context, spoken: place.Spoken.Contains(need.Id)));
            }
        }
        var waitLine = WaitingLine(s, agent, waiting, now, context);
        var status = s.StatusOf(agent, now);
        // The pill is drawn as working while the waiting line shows moving dots, even if the
        // agent's status says otherwise.
        bool moving = waitLine?.Shows == true && waitLine.Line?.Moving == true;
        bool working = fleet?.CanChat(agent) ?? false;
        // An empty chat reads as loading until the store has read this agent and a read can still
        // come; once read, it reads as empty only if the agent has no last message either.
        bool empty = items.Count == 0 && waiting is null && requests.Count == 0;
        return new ChatModel
        {
            Agent = agent,
            Label = s.Names.Label(agent),
            Role = s.Names.Role(agent),
            PillMark = MarkLook.Of(s.MarkOf(agent), moving ? AgentState.Working : status.MarkState,
                moves: !reduceMotion),
            PillWords = "Chat with " + s.Names.Label(agent),
            Rows = ValueList.Of(rows),
            Waiting = waitLine,
            WaitingMark = MarkLook.Of(s.MarkOf(agent), AgentState.Working,
                moves: !reduceMotion && moving),
            Earlier = earlier ? "Earlier messages" : null,
            EmptyWords = "No messages with " + s.Names.Label(agent) + " yet",
            Loading = empty && !s.HasRead(agent) && s.ReadCanCome,
            Empty = empty && s.HasRead(agent) && entry?.Last is null,
            Composer = Composer(s, agent, working, now),
            Panel = Panel(s, agent, now, context, reduceMotion),
        };
    }

    /// <summary>
    /// Finds the owner's plain message to this agent that is still pending or was just delivered.
    /// It must belong to the open hub and database, be neither a command nor a replacement, carry
    /// no need id, and be addressed to this agent, where a missing recipient means "manager".
    /// </summary>
    static PendingRequest? OnItsWayTo(StoreState s, string agent)
    {
        bool Here(PendingRequest r) => r.Hub == s.Hub && r.Database == s.Fleet?.Db
            && r.Command is null && r.ReplacesRequestId is null && !r.NeedId.HasValue
            && (r.Recipient ?? "manager") == agent;
        // The pending request in the chat scope wins, but only if the hub has not refused it;
        // otherwise the last delivered request is used if it matches.
        if (s.PendingIn(s.ChatScope(agent)) is { } p && p.Refusal is null && Here(p))
        {
            return p;
        }
        return s.Delivered is { } d && Here(d) ? d : null;
    }

    /// <summary>
    /// Makes a chat item for a request that has not come back from the hub: a "message" timed at
    /// its creation in Unix seconds. Its Key is the request id text, which is what ItemRow compares
    /// against the waiting request.
    /// </summary>
    static MobileChatItem OnItsWay(PendingRequest request) => new(
        "message", request.CreatedAt.ToUnixTimeMilliseconds() / 1000.0, default,
        request.Text, request.Client, null, request.ReplacesRequestId,
        null, null, null, null, null, null, null, null)
    {
        Key = request.RequestIdText,
    };

    /// <summary>
    /// Returns no stamp when the previous row is at most an hour earlier and on the same local day.
    /// Example: 10:00 then 10:50 gives no stamp; 10:00 then 11:30 gives one; 23:50 then 00:10 gives
    /// one because the day changed. A row with no previous time is always stamped.
    /// </summary>
    static string? Stamp(double? previous, double time, double now, ScreenContext context)
    {
        if (previous is { } p && time - p <= 3600 && context.Day(p) == context.Day(time))
        {
            return null;
        }
        return StampWords(time, now, context);
    }

    /// <summary>
    /// Yields the owner's answers in words for the needs drawn in this chat, first those the store
    /// reports on their way per need, then the remaining taken answers, skipping any request id
    /// already yielded.
    /// </summary>
    static IEnumerable<PendingRequest> AnswersInWordsTo(StoreState s, IReadOnlyList<OwnerNeed> requests,
        IReadOnlyList<MobileChatItem> items)
    {
        var asked = requests.Select(n => n.Id).ToHashSet();
        var shown = new HashSet<Guid>();
        foreach (var need in asked)
        {
            if (s.AnswerOnItsWay(need) is { } p && Here(p))
            {
                shown.Add(p.RequestId);
                yield return p;
            }
        }
        foreach (var p in s.AnswersTaken.Values)
        {
            if (!shown.Contains(p.RequestId) && Here(p))
            {
                yield return p;
            }
        }

        // An answer belongs here only if it answers in words, names one of the drawn needs, is for
        // the open hub and database, and is not yet among the chat items.
        bool Here(PendingRequest r) => r.AnswersInWords && r.NeedId is { } id && asked.Contains(id)
            && r.Hub == s.Hub && r.Database == s.Fleet?.Db && !OwnerStore.Holds(r, items);
    }


    /// <summary>
    /// Milliseconds divided by 1000.0, so the result keeps fractions of a second, matching the
    /// double Unix-second times used on chat items and needs.
    /// </summary>
    static double Unix(DateTimeOffset time) => time.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Date stamp wording, counted in local calendar days rather than 24-hour spans: 0 gives
    /// "Today", 1 gives "Yesterday", 2 to 5 gives the weekday name. Anything else, including a date
    /// in the future, gives the culture's long date with the weekday removed and the month
    /// abbreviated. The culture's short time always follows.
    /// </summary>
    public static string StampWords(double time, double now, ScreenContext context)
    {
        var local = context.LocalTime(time);
        var days = (context.Day(now) - local.Date).Days;
        var format = context.Culture.DateTimeFormat;
        var day = days switch
        {
            0 => "Today",
            1 => "Yesterday",
            > 0 and < 6 => local.ToString("dddd", context.Culture),
            _ => local.ToString(
                format.LongDatePattern.Replace("dddd, ", "").Replace("dddd ", "").Replace("MMMM", "MMM"),
                context.Culture),
        };
        return day + " " + local.ToString(format.ShortTimePattern, context.Culture);
    }

    /// <summary>
    /// Time shown under a message: the short time alone today; the weekday and time for one to six
    /// days back, so yesterday reads as its weekday here, unlike StampWords; older or future times
    /// use TimeWords.DateAndTime.
    /// </summary>
    public static string MessageTime(double time, double now, ScreenContext context)
    {
        var local = context.LocalTime(time);
        var days = (context.Day(now) - local.Date).Days;
        var format = context.Culture.DateTimeFormat;
        if (days == 0)
        {
            return local.ToString(format.ShortTimePattern, context.Culture);
        }
        if (days is >= 1 and <= 6)
        {
            return local.ToString("dddd ", context.Culture) + local.ToString(format.ShortTimePattern, context.Culture);
        }
        return TimeWords.DateAndTime(time, context);
    }

    /// One message row: the owner's own or the agent's reply, with its time slot. The send still
    /// on its way reads "Sending…" in the slot; one the hub did not confirm reads its state, with
    /// the action the pending bar offers for it.
    static ChatRow ItemRow(StoreState s, MobileChatItem item, PendingRequest? waiting, DateTimeOffset now,
        ScreenContext context)
    {
        bool own = !item.IsFromAgent;
        // Only the row whose key equals the waiting request's id text is tied to that request;
        // every other row uses its own time words.
        var sent = waiting is not null && item.Key == waiting.RequestIdText ? waiting : null;
        // && binds before ||, so a row is sending when it was built as on its way, or when it is
        // the waiting request and the store is still sending in its scope.
        bool sending = item.OnItsWay || sent is not null && s.IsSendingIn(sent.Scope);
        // The waiting request's row is unconfirmed when it is no longer sending and is not the one
        // the hub confirmed as delivered; the slot then warns.
        bool unconfirmed = !sending && sent is not null && s.Delivered?.RequestId != sent.RequestId;
        // The slot replaces the time: "Sending…" while sending, otherwise for an unconfirmed row
        // the hub's refusal text, or "Not sent". SlotAction below offers Discard for a refusal,
        // TryAgain when the store allows a retry now, and nothing otherwise.
        string? slot = sending ? "Sending…" : unconfirmed ? sent!.Refusal ?? "Not sent" : null;
        return new ChatRow
        {
            Key = "item-" + item.Id,
            Kind = own ? ChatRowKind.Message : ChatRowKind.Reply,
            Text = item.Text,
            Blocks = ValueList.Of(MessageBlock.Parse(item.Text)),
            Time = item.Ts,
            TimeWords = slot ?? MessageTime(item.Ts, Unix(now), context),
            SlotIsWarning = unconfirmed,
            SlotAction = !unconfirmed ? WriteAction.None
                : sent!.Refusal is not null ? WriteAction.Discard : s.CanRetry(now) ? WriteAction.TryAgain : WriteAction.None,
            SlotHoldsBack = sending,
            TimeHover = TimeWords.DateAndTime(item.Ts, context),
            AgeWords = slot ?? MessageAge(item.Ts, now, context),
            // Ages read in minutes, hours and days for a week; after that they are a date.
            AgeMoves = slot is null && Unix(now) - item.Ts < 604800,
            AgeHover = TimeWords.DateAndTime(item.Ts, context),
            Correction = own && item.Replaces is not null,
            Read = own && item.ReadAt is not null,
            Pushed = item.IsPushed,
            Files = ValueList.Of(item.Attachments),
            Hand = own ? OwnerHand.Of(s.Fleet?.UiFeatures, item.Hand, item.Runtime) : HandLook.His,
        };
    }

    /// <summary>
    /// Wraps a request card as a chat row, keyed by need id and timed at when the need was raised,
    /// so it sorts and stamps like a message.
    /// </summary>
    static ChatRow RequestRow(StoreState s, OwnerNeed need, IReadOnlyList<MobileChatItem> items, DateTimeOffset now,
        ScreenContext context, bool spoken) => new()
        { Key = "request-" + need.Id, Kind = ChatRowKind.Request, Time = need.Raised,
          Request = Card(s, need, items, now, context, spoken: spoken) };

    /// <summary>
    /// Builds a request card for the chat. The answer shown prefers the answer held on a page, then
    /// the one on its way, then one the store has taken. Any of these folds the card as ended even
    /// while the hub still lists the need as open.
    /// </summary>
    public static RequestCard Card(StoreState s, OwnerNeed need, IReadOnlyList<MobileChatItem> items,
        DateTimeOffset now, ScreenContext context, bool spoken = false)
    {
        var taken = s.AnswersTaken.GetValueOrDefault(need.Id);
        var onItsWayAt = s.AnswerHeldOn(need.Id)?.Shown ?? s.AnswerOnItsWay(need.Id) ?? taken;
        bool inWords = onItsWayAt?.AnswersInWords ?? need.AnsweredInWords;
        bool ended = !need.IsOpen || onItsWayAt is not null;
        // A need that asks for a secret or that gives has no to-do text here; BodyOf and Step
        // apply the same rule.
        string todo = need.AsksForSecret || need.Gives ? "" : need.Todo;
        // The why counts as short when the need has details or its why is at most NeedTalkWhy text
        // elements; "more" adds a fold whenever there are details, a long why or a to-do.
        bool short_ = need.Details is not null || Characters(need.Why) <= NeedTalkWhy;
        bool more = need.Details is not null || !short_ || todo.Length > 0;
        // Questions take over the card only once the owner has pressed through at least one,
        // because qat is 0 both with no questions and on the first question.
        var (asked, qat) = Asked(s, need, ended);
        bool questions = qat > 0;
        var mark = AnsweredMark(s, need, inWords, now);
        // The badge opens a task only while no answer is on its way; once one is, the card offers
        // no task link or pause.
        var opens = onItsWayAt is null ? MarkOpens(need, mark) : null;
        // The fold labels read "Script" when the details come from a door host, "Details" for
        // other details, and "Show all"/"Show less" for a long why or a to-do; they are absent
        // when nothing is folded or questions are showing.
        return new RequestCard
        {
            Id = need.Id,
            Title = questions ? asked[qat].Question : need.Title,
            Questions = CardQuestions.Marks(asked, qat),
            QuestionAtHand = qat,
            Folded = ended,
            AnswerWords = string.IsNullOrWhiteSpace(onItsWayAt?.Text ?? need.Answer ?? "") ? "Answered" : (onItsWayAt?.Text ?? need.Answer ?? "").Trim(),
            AnsweredInWords = inWords,
            AnswerMark = mark,
            MarkMoves = s.ShowsCurrent(now),
            Holds = s.AnswerHeldOn(need.Id) is { Leaving: false, Place.Kind: PageKind.Chat } held
                && held.Place!.Agent == need.By,
            OpensTask = opens,
            Pause = Pausable(s, mark, opens),
            PauseEnabled = Pausable(s, mark, opens) is { } pausedTask
                && s.CanWrite(OutboxScope.Task(pausedTask), now),
            Spoken = spoken,
            Answered = !need.IsOpen,
            Why = questions ? "" : need.Why,
            Short = short_ || questions,
            MoreClosed = !more || questions ? null : need.Details is not null
                ? need.DoorHost is not null ? "Script" : "Details" : "Show all",
            MoreOpen = !more || questions ? null : need.Details is not null
                ? need.DoorHost is not null ? "Script" : "Details" : "Show less",
            MoreChevron = need.Details is not null && !questions,
            Details = questions ? null : need.Details,
            DetailsIsCode = need.DoorScript is not null,
            Todo = todo.Length > 0 && !questions ? todo : null,
            TodoLabel = "What it needs from you",
            WhyBlocks = questions ? ValueList<NeedBody.Block>.Empty : ValueList.Of(NeedBody.Blocks(need.Why)),
            From = "From " + s.Names.Label(need.By) + " · " + Screens.MessageTime(need.Raised, Screens.Unix(now), context),
            Agent = need.By,
            Mark = s.Agent(need.By) is { } ? MarkLook.Of(s.MarkOf(need.By), s.StatusOf(need.By, now).MarkState) : null,
            Options = Options(s, need, now, ended, asked, qat),
            Answer = AnswerBox(s, need),
            AsksForSecret = need.AsksForSecret,
            Answers = need.AsksForSecret ? RequestAnswers.KeyForm : RequestAnswers.Options,
            SavedKey = need.AsksForSecret && !need.IsOpen && need.Secret?.Saved is not null,
            AnswerFiles = ValueList.Of(items.LastOrDefault(i => i.AnswerTo == need.Id)?.Attachments ?? []),
            Body = questions
                ? new RequestBody { Short = true }
                : BodyOf(need, step: false, names: s.Names),
            Talk = ended || questions ? ValueList<TalkLine>.Empty :
                ValueList.Of(s.TalkOf(need).Select(m => m.FromOwner
                    ? new TalkLine(true, m.Text, "owner", "You", null) { Hand = OwnerHandLooks.Look(m, s.Fleet) }
                    : new TalkLine(false, m.Text, m.Who, s.Names.Label(m.Who),
                        MarkLook.Of(s.MarkOf(m.Who), AgentState.Online)))),
            Clarify = ended || questions ? null : Clarify(s, need, now),
        };
    }

    /// <summary>
    /// Draws a need's questions, none once it has ended, and picks the one in hand as the number
    /// already pressed, capped at the last question. Example: 3 questions and 5 presses gives index
    /// 2; no questions gives 0.
    /// </summary>
    static (IReadOnlyList<CardQuestion> Questions, int At) Asked(StoreState s, OwnerNeed need, bool ended)
    {
        var questions = ended ? Array.Empty<CardQuestion>() : CardQuestions.Drawn(s, need);
        return (questions, questions.Count == 0 ? 0 : Math.Min(s.PressedOn(need.Id).Count, questions.Count - 1));
    }

    /// <summary>The need's thread with its agent, oldest first, for the decision box.</summary>
    static ValueList<TalkLine> Talk(StoreState s, OwnerNeed need) => ValueList.Of(
        s.TalkOf(need).Select(m => m.FromOwner
            ? new TalkLine(true, m.Text, "owner", "You", null) { Hand = OwnerHandLooks.Look(m, s.Fleet) }
            : new TalkLine(false, m.Text, m.Who, s.Names.Label(m.Who),
                MarkLook.Of(s.MarkOf(m.Who), AgentState.Online))));

    /// <summary>
    /// The box for writing back to the agent about a need, offered only when the need clarifies in
    /// this fleet. A draft entry, even an empty one, means the box is open.
    /// </summary>
    static ClarifyModel? Clarify(StoreState s, OwnerNeed need, DateTimeOffset now)
    {
        if (!need.Clarifies(s.Fleet))
        {
            return null;
        }
        // CanSend requires an open box, a writable outbox for this need, trimmed text within
        // NeedClarify.Most, no answer already taken for the need, and no key hold on the text.
        bool began = s.ClarifyDrafts.TryGetValue(need.Id, out var raw);
        string text = (raw ?? "").Trim();
        var held = began ? KeyHold.Of(s, KeyHold.Talk(need.Id), text, need.By) : null;
        return new ClarifyModel
        {
            Stands = began, Draft = raw ?? "",
            Given = s.ClarifyGiven.GetValueOrDefault(need.Id),
            Placeholder = "Message to " + s.Names.Label(need.By), KeyHold = held,
            CanSend = began && s.CanWrite(OutboxScope.Need(need.Id), now)
                && text.Length > 0 && NeedClarify.Length(text) <= NeedClarify.Most
                && !s.AnswersTaken.ContainsKey(need.Id) && held is null,
        };
    }

    /// <summary>
    /// An answer in words, a need still open, or one answered with a key or words gets the plain
    /// mark. Otherwise the mark comes from the need's task, and AllTasks is read only when the need
    /// has one.
    /// </summary>
    public static AnswerMark AnsweredMark(StoreState s, OwnerNeed need, bool inWords, DateTimeOffset now)
    {
        if (inWords || need.IsOpen || need.AnsweredWithKeyOrWords)
        {
            return AnswerMark.Plain;
        }
        var mark = AnswerMark.Of(need, s.Fleet, need.Task is null ? [] : s.AllTasks(), s.Names);
        // A Working mark naming an agent also gets that agent's badge for the current time.
        return mark?.Symbol == AnswerSymbol.Working && mark.Agent is { Length: > 0 } agent
            ? mark with { Badge = AgentBadge.Of(s, agent, now) }
            : mark;
    }

    /// The task the badge on a request opens.
    static long? MarkOpens(OwnerNeed need, AnswerMark? mark) =>
        mark is { Symbol: AnswerSymbol.Working, Agent.Length: > 0 }
            || mark?.Symbol is AnswerSymbol.Paused or AnswerSymbol.Check ? need.Task : null;

    /// The one row that offers the stop control: its task is the one this reply went to,
    /// it is still running, and no hold is on it.
    static long? Pausable(StoreState s, AnswerMark mark, long? opens)
    {
        // The stop control is offered only for a task the badge opens, a Working mark, and a hub
        // that offers task controls.
        if (opens is not { } task || mark.Symbol != AnswerSymbol.Working || !s.Offers("task_controls"))
        {
            return null;
        }
        // A task missing from the store, or one that has ended, offers no stop.
        if (s.AllTasks().FirstOrDefault(t => t.Id == task) is not { IsTerminal: false })
        {
            return null;
        }
        // Any hold on the task that is not released, such as one already requested, withdraws the
        // offer so it is not offered twice.
        return (s.Fleet?.Holds ?? []).Any(h => h.Task == task && h.State != "released") ? null : task;
    }

    /// <summary>
    /// Counts user-perceived characters rather than UTF-16 units, so an emoji or a letter with a
    /// combining accent counts as 1. Every length limit in this class uses this count.
    /// </summary>
    static int Characters(string text) => new System.Globalization.StringInfo(text).LengthInTextElements;

    /// <summary>
    /// The options under a request. Drawn questions take precedence and show the current question's
    /// options as presses; otherwise the need's own choices decide the kind.
    /// </summary>
    static OptionsModel Options(StoreState s, OwnerNeed need, DateTimeOffset now, bool ended,
        IReadOnlyList<CardQuestion> questions, int at)
    {
        if (questions.Count > 0)
        {
            var question = questions[at];
            var pressed = new OptionsModel
            {
                Kind = OptionsKind.Press,
                Labels = question.Options,
                Question = at,
                Recommended = question.Recommended is { } word
                    ? question.Options.ToList().IndexOf(word) : null,
                RecommendedMark = MarkLook.Of(s.MarkOf(need.By), AgentState.Online),
            };
            // A press still waiting to be sent is shown only on the first question, since later
            // questions are reached only after earlier presses.
            pressed = pressed with { WaitingPress = at == 0 && s.WaitingPresses.TryGetValue(need.Id, out var waited)
                ? waited : null };
            return pressed;
        }
        var choices = need.Choices;
        // No choices gives the standard quick replies; choices that combine become ticks; any
        // other choices are single presses.
        var kind = choices.Count == 0 ? OptionsKind.QuickReplies : need.Combines ? OptionsKind.Ticks : OptionsKind.Press;
        // Choices marked as taking no action are listed as absent by index; quick replies never
        // have absent entries.
        var absent = kind != OptionsKind.QuickReplies
            ? ValueList.Of(Enumerable.Range(0, choices.Count).Where(i => need.NoAction(i)))
            : ValueList<int>.Empty;
        IReadOnlyList<string> replies = kind != OptionsKind.QuickReplies ? choices : OptionsModel.QuickReplies;
        var recommended = NeedRecommended.Of(s, need, absent, OptionsModel.QuickReplies);
        // A recommended answer given in words is put in front of the labels, which moves every
        // other label one place down.
        if (recommended?.Words is { } rWords)
        {
            replies = new[] { rWords }.Concat(replies).ToList();
        }
        // Gives and SendsProposal apply only to presses whose first choice is not absent; pictures
        // are dropped once the request has ended.
        return new OptionsModel
        {
            Kind = kind,
            Labels = ValueList.Of(replies),
            WaitingPress = s.WaitingPresses.TryGetValue(need.Id, out var waitedPress) ? waitedPress : null,
            Pictures = ended ? ValueList<FileTile>.Empty :
                ValueList.Of(NeedPictures.Drawn(s, need).Select(p => Tile(s, p, now))),
            Ticked = s.Undone.GetValueOrDefault(need.Id)?.Ticks ?? ValueList<int>.Empty,
            Absent = absent,
            Gives = kind == OptionsKind.Press && need.Gives && !absent.Contains(0),
            SendsProposal = kind == OptionsKind.Press && need.Proposal?.HubExecSend == true && !absent.Contains(0),
            Recommended = recommended?.Index,
            RecommendedMark = recommended is null
                ? null : MarkLook.Of(s.MarkOf(need.By), AgentState.Online),
        };
    }

    /// <summary>
    /// The typed answer box of a need. Its scope string "need:&lt;id&gt;" is the same key used for
    /// staged files and by PendingBar.
    /// </summary>
    static AnswerBoxModel AnswerBox(StoreState s, OwnerNeed need)
    {
        string scope = "need:" + need.Id;
        string draft = s.AnswerDrafts.GetValueOrDefault(need.Id, "");
        // The note under the box is chosen in this order: storage error, file error, words about
        // files still waiting, a warning when the text is over StoreState.TextLimit, nothing at
        // 15,500 characters or less, and otherwise a plain count. Example: 15,700 typed characters
        // gives "15,700 of 16,000 characters" formatted in the current culture, not as a warning.
        int typed = Characters(draft.Trim());
        (string, bool)? note = s.StorageError is { } error ? (error, true)
            : s.FileError is { } fileError ? (fileError, true)
            : s.FileWaitWords(scope) is { } wait ? wait
            : typed > StoreState.TextLimit ? ("Use no more than 16,000 characters.", true)
            : typed <= 15500 ? null
            : (typed.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " of 16,000 characters", false);
        return new AnswerBoxModel
        {
            Placeholder = "Your answer", Draft = draft,
            KeyHold = KeyHold.Of(s, KeyHold.Answer(need.Id), draft, need.By),
            Given = s.Undone.GetValueOrDefault(need.Id)?.Number ?? 0,
            ShowsPlus = s.Offers("attachments") && need.TakesFiles,
            Files = Unsent(s, s.Staged.GetValueOrDefault(scope)),
            Chips = ValueList.Of(Unsent(s, s.Staged.GetValueOrDefault(scope)).Select(f => Chip(s, f))),
            FilesWait = s.FilesWait(scope),
            Note = note?.Item1, NoteIsWarning = note?.Item2 ?? false,
            PlusHover = AttachWords.PlusHover(s.Staged.GetValueOrDefault(scope)?.Count ?? 0),
            SendHover = "Send this answer",
            WordsOnly = CardQuestions.Drawn(s, need).Count > 0,
        };
    }

    /// <summary>
    /// The line under a chat that says the agent is working on the owner's message. It is absent
    /// when the view is neither current nor reading again, or when the agent or the fleet is
    /// unknown.
    /// </summary>
    static WaitingLineModel? WaitingLine(StoreState s, string agent, PendingRequest? waiting,
        DateTimeOffset now, ScreenContext context)
    {
        bool live = s.ShowsCurrent(now);
        if ((!live && !s.ReadsAgain) || s.Agent(agent) is not { } entry || s.Fleet is not { } fleet)
        {
            return null;
        }
        bool current = live;
        ChatPending pending;
        var items = s.Items(agent);
        bool waitsOnAnswers = ChatWaiting.WaitsOnAnswers(entry.Role, s.Offers("chat_waits_answers"));
        // With a send of the owner's in play, a delivered one waits. One still sending without a
        // refusal also waits, but counts as current only if the chat items agree that a reply is
        // still owed. Any other send shows no line, because its own row carries the state.
        if (waiting is not null)
        {
            if (s.Delivered?.RequestId == waiting.RequestId)
            {
                pending = ChatPending.Waiting;
            }
            else if (waiting.Refusal is null && s.IsSendingIn(waiting.Scope))
            {
                pending = ChatPending.Waiting;
                current = current && ChatWaiting.Pending(items, entry.TurnEndedAfter, waitsOnAnswers) == ChatPending.Waiting;
            }
            else
            {
                return null;
            }
        }
        else
        {
            // With no send in play, the wait is derived from the chat items and the turn end, then
            // adjusted by whether the chat was left undelivered.
            pending = ChatWaiting.Late(ChatWaiting.Pending(items, entry.TurnEndedAfter, waitsOnAnswers), entry.ChatUndelivered);
        }
        double hubNow = s.HubNow(now);
        // Times in the line are worded relative to the hub's clock. The flag passed in is true
        // when the agent's helper has not been seen recently or the chat is undelivered.
        var line = ChatWaiting.Of(agent, pending, false, entry.Limit,
            !entry.HelperIsRecent(fleet.Time) || entry.ChatUndelivered == true, s.Names,
            t => ComingTime(t, hubNow, context));
        return line is { } ? new WaitingLineModel(line, current) : null;
    }

    /// <summary>
    /// Wording for a time still to come, such as a reset. The same local day gives the short time;
    /// one to six days ahead gives the abbreviated weekday and time; anything further ahead or
    /// already past gives the month and day with an abbreviated month.
    /// </summary>
    public static string ComingTime(double time, double now, ScreenContext context)
    {
        var instant = context.LocalTime(time);
        var days = (instant.Date - context.Day(now)).Days;
        var format = context.Culture.DateTimeFormat;
        if (days == 0)
        {
            return instant.ToString(format.ShortTimePattern, context.Culture);
        }
        if (days < 0)
        {
            return instant.ToString(format.MonthDayPattern.Replace("MMMM", "MMM"), context.Culture);
        }
        if (days <= 6)
        {
            return instant.ToString("ddd ", context.Culture) + instant.ToString(format.ShortTimePattern, context.Culture);
        }
        return instant.ToString(format.MonthDayPattern.Replace("MMMM", "MMM"), context.Culture);
    }

    /// <summary>
    /// The message box at the foot of a chat. Its note is chosen in this order: the agent cannot
    /// chat, storage error, file error, file wait words, over the limit, near the limit. Only the
    /// near-limit count is not a warning.
    /// </summary>
    static ComposerModel Composer(StoreState s, string agent, bool canChat, DateTimeOffset now)
    {
        string scope = "agent:" + agent;
        string draft = s.Drafts.GetValueOrDefault(agent, "");
        var quotes = s.QuotesFor(scope);
        // The count covers the quotes as they will be composed into the message plus the draft, so
        // quoting can push a short draft over the limit.
        int typed = Characters(ChatQuote.Compose(quotes, draft));
        string? note = null;
        bool warning = false;
        if (!canChat)
        {
            note = UnavailableWords(s, agent);
            warning = true;
        }
        else if (s.StorageError is { } storageError)
        {
            note = storageError;
            warning = true;
        }
        else if (s.FileError is { } fileError)
        {
            note = fileError;
            warning = true;
        }
        else if (s.FileWaitWords(scope) is { } wait)
        {
            (note, warning) = wait;
        }
        else if (typed > StoreState.TextLimit)
        {
            note = "Use no more than 16,000 characters.";
            warning = true;
        }
        else if (typed > 15500)
        {
            note = typed.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " of 16,000 characters";
        }
        var files = Unsent(s, s.Staged.GetValueOrDefault(scope));
        bool filesWait = s.FilesWait(scope);
        string typedNow = ChatQuote.OwnerTypedText(quotes, draft);
        // The key hold is checked on the text the owner typed, without quotes, and only when the
        // agent can be chatted with.
        var held = canChat ? KeyHold.Of(s, KeyHold.Chat(agent), typedNow, agent) : null;
        // CanSend also needs a writable chat scope, no files still waiting, and either some text
        // or at least one file.
        return new ComposerModel
        {
            KeyHold = held,
            Placeholder = "Message " + s.Names.Label(agent),
            ShowsField = canChat, ShowsPlus = canChat && s.Offers("attachments"),
            Draft = draft, Quotes = quotes,
            Files = files, Chips = ValueList.Of(files.Select(f => Chip(s, f))),
            PlusHover = AttachWords.PlusHover(s.Staged.GetValueOrDefault(scope)?.Count ?? 0),
            Note = note, NoteIsWarning = warning,
            CanSend = canChat && s.CanWrite(s.ChatScope(agent), now) && !filesWait
                && typed <= StoreState.TextLimit && (typed > 0 || files.Count > 0) && held is null,
            SendHover = "Send this message to " + s.Names.Label(agent),
        };
    }

    /// Drops the files the outbox already carries: a failed send still shows the shelf, and the
    /// shelf must not show a copy of what is already on its way.
    static ValueList<StagedFile> Unsent(StoreState s, ValueList<StagedFile>? files)
    {
        // A scope with nothing staged yields an empty list.
        if (files is null)
        {
            return ValueList<StagedFile>.Empty;
        }
        // Every attachment id in the outbox counts as carried. Files without an id stay on the
        // shelf, and when nothing is carried the staged list is returned as it is.
        var carried = s.OutboxRequests.SelectMany(p => p.Attachments).ToHashSet();
        return carried.Count == 0 ? files : ValueList.Of(files.Where(f => f.Id is not { } id || !carried.Contains(id)));
    }

    /// <summary>Why this agent cannot be chatted with, or null when it can.</summary>
    public static string? UnavailableWords(StoreState s, string agent)
    {
        // Checks in order: an agent that can chat has no words; an inactive agent is in setup; a
        // hub without direct chat refuses every agent but "manager"; anything else is sent to the
        // manager.
        if (s.Fleet?.CanChat(agent) == true)
        {
            return null;
        }
        if (s.Agent(agent) is { Active: false })
        {
            return "This agent is in setup. Activate it in the Mac app before sending work.";
        }
        if (!s.Offers("direct_chat") && agent != "manager")
        {
            return "This hub needs an update before direct chat is available.";
        }
        return "Direct chat is unavailable for this agent. Send a task to Manager.";
    }

    /// <summary>An agent's state in words: its provider, limits, and manager warnings.</summary>
    public static AgentPanel? Panel(StoreState s, string agent, DateTimeOffset now, ScreenContext context, bool reduceMotion = false)
    {
        // Builds the panel of one agent, which is filled even when the hub does not list it, so
        // the page can say so.
        var entry = s.Agent(agent);
        var status = s.StatusOf(agent, now);
        double hubNow = s.HubNow(now);
        // Usage windows without a percentage are dropped, as are those that round to 0% and carry
        // a parenthesised part in their label. Example: "5 hours (model)" at 0.3% is dropped,
        // while "5 hours" at 0.3% stays as 0%.
        var Usage = (entry?.Usage ?? [])
            .Where(w => w.UsedPercent is not null && (Percent(w) > 0 || !(w.Label ?? "").Contains('('))).Select(w =>
            {
                var label = ShortLabel(w.Label);
                int percent = Percent(w);
                // Levels are Old when the view is not current; otherwise 100% and up is Full, 80%
                // and up is High, and anything lower is Low, all after rounding, so 79.5% reads as
                // High.
                UsageLevel level = !s.ShowsCurrent(now) ? UsageLevel.Old : Percent(w) switch
                {
                    >= 100 => UsageLevel.Full,
                    >= 80 => UsageLevel.High,
                    _ => UsageLevel.Low,
                };
                // A reset time is shown only while it is still ahead of the hub's clock, and it is
                // rounded to the minute first.
                string? resets = w.ResetsAt is { } r && r > hubNow
                    ? ComingTime(Minute(r), hubNow, context) : null;
                return new UsageRow(label, percent, level, resets)
                {
                    Hover = UsageWords.Hover(w.Label ?? ShortLabel(w.Label),
                        (w.UsedPercent!.Value).ToString("0.#", context.Culture),
                        w.ResetsAt is { } resetAt ? TimeWords.DateAndTime(Minute(resetAt), context) : null,
                        entry?.Limit is { } detail ? ComingTime(detail.Until, hubNow, context) : null),
                };
            }).ToList();
        // Only an agent in the manager role shows the fleet's manager warning, worded from its
        // kind and since when.
        string? warning = entry?.Role == "manager" && s.Fleet?.ManagerWarning is { } managerWarning
            ? $"The manager needs attention: {HubWords(managerWarning.Kind)} since {TimeWords.DateAndTime(managerWarning.Since, context)}."
            : null;
        return new AgentPanel
        {
            Listed = entry is not null,
            NotListedWords = entry is null ? "This hub does not list " + s.Names.Label(agent) + "." : null,
            Mark = MarkLook.Of(s.MarkOf(agent), status.MarkState, moves: !reduceMotion),
            ShowsDot = status.HasDot(reduceMotion),
            Label = s.Names.Label(agent),
            Role = s.Names.Role(agent),
            Status = status,
            Warning = warning,
            LimitWords = entry?.Limit is { } limit
                ? "Usage limit until " + ComingTime(limit.Until, hubNow, context) : null,
            Usage = ValueList.Of(Usage),
            ShowsUsage = entry?.Limit is not null || Usage.Count > 0,
            Provider = entry is null ? null : ProviderName(entry.Runtime),
            Runtime = entry?.Runtime,
            Machine = string.IsNullOrEmpty(entry?.Machine) ? null : entry!.Machine,
        };
    }

    /// <summary>
    /// Rounds Unix seconds to the nearest whole minute, with halves rounded away from zero.
    /// Example: 125 gives 120; 150 gives 180.
    /// </summary>
    static double Minute(double time) => Math.Round(time / 60, MidpointRounding.AwayFromZero) * 60;

    /// <summary>
    /// A missing percentage counts as 0, and halves round up, so 79.5 becomes 80.
    /// </summary>
    static int Percent(MobileUsageWindow window) => (int)Math.Round(window.UsedPercent ?? 0, MidpointRounding.AwayFromZero);

    /// <summary>A quota window's label, shortened to "5 min", "5 h" or "1 d" where it
    /// names a plain length of time.</summary>
    public static string ShortLabel(string? label)
    {
        // A blank or null label reads "Window".
        string text = label?.Trim() ?? "";
        if (text.Length == 0)
        {
            return "Window";
        }
        // Only the part after the last " / " is kept, then anything from " (" on is cut, and the
        // rest is converted only if it is exactly a positive number and a unit. Example: "Team /
        // 300 minutes (all)" becomes "300 minutes", then 300 minutes, then "5 h".
        int separator = text.LastIndexOf(" / ", StringComparison.Ordinal);
        if (separator >= 0)
        {
            text = text[(separator + 3)..];
        }
        if (text.IndexOf(" (", StringComparison.Ordinal) is { } detail and >= 0)
        {
            text = text[..detail];
        }
        var words = text.Split(' ');
        // NumberStyles.None accepts digits only, with no sign or spaces, so "+5 hours" or "five
        // hours" come back as the text unchanged.
        if (words.Length != 2 || !int.TryParse(words[0], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int count) || count <= 0)
        {
            return text;
        }
        int minutes = words[1].ToLowerInvariant() switch
        {
            "minute" or "minutes" => count,
            "hour" or "hours" => count * 60,
            "day" or "days" => count * 1440,
            _ => -1,
        };
        // The largest whole unit is chosen. Example: "2 days" gives 2880 minutes and "2 d"; "90
        // minutes" does not divide by 60 and stays "90 min".
        if (minutes < 0) return text;
        if (minutes % 1440 == 0) return $"{minutes / 1440} d";
        if (minutes % 60 == 0) return $"{minutes / 60} h";
        return $"{minutes} min";
    }

    /// <summary>
    /// Maps the runtime keys this class knows to their display names; any other key is capitalized
    /// by AgentBook.
    /// </summary>
    public static string ProviderName(string runtime) => runtime switch
    {
        "claude" => "Claude Code",
        "codex" => "Codex",
        "grok" => "Grok Build",
        _ => AgentBook.Capitalized(runtime),
    };

    /// <summary>
    /// Turns a hub key into words: underscores become spaces and the first letter is uppercased, so
    /// "rate_limited" reads "Rate limited". An empty value comes back as it is.
    /// </summary>
    public static string HubWords(string value) =>
        value.Replace('_', ' ') is { Length: > 0 } words
            ? char.ToUpperInvariant(words[0]) + words[1..]
            : value;

    // --- Tasks, what they are, and what they produced --------------------

    public static NeedsModel Needs(StoreState s, long? chosen, IReadOnlyList<long>? order, DateTimeOffset now,
        ScreenContext context, int limit = int.MaxValue)
    {
        // Builds the needs page: the open needs and the owner-only tasks as cards, the needs set
        // to later, the ones answered by day, and the need in hand.
        var fleet = s.Fleet;
        double hubNow = fleet?.Time ?? s.HubNow(now);
        var sent = s.AnswersOnTheirWay();
        var setAside = s.LaterOnTheirWay();
        // A need counts as later when the hub has it later at the current hub time, or it is open
        // and the owner has just set it aside. A need whose answer is already on its way is
        // excluded from both.
        var later = (fleet?.Needs ?? []).Where(n => (n.IsLater(hubNow) || n.IsOpen && setAside.ContainsKey(n.Id))
            && !sent.Contains(n.Id)).Select(n => n.Id).ToHashSet();
        // With a screen database, its window supplies the rows and their order. Answered needs not
        // among those rows are added after them, so the lane sees each id once.
        var window = s.ScreenDB?.VisibleNeeds(s, sent, later, chosen, order, limit);
        var needs = window?.Rows ?? fleet?.Needs ?? [];
        var answered = (fleet?.AnsweredNeeds ?? []).Where(a => needs.All(n => n.Id != a.Id));
        var listed = needs.Concat(answered).ToList();
        var lane = new NeedsLane(listed, hubNow, context, sent, held: null, setAside);
        var open = window?.Order ?? lane.Open.Select(n => n.Id).ToList();
        // NeedsLane.AtHand chooses the need in hand from the choice, the client's order or the
        // open order, and the open ids.
        long? fixedOn = NeedsLane.AtHand(chosen, order ?? open, open);
        var screenTasks = s.ScreenDB?.TasksForNeeds(s);
        var countFleet = fleet is not null && screenTasks is not null
            ? fleet with { Tasks = screenTasks, Recent = Array.Empty<MobileTaskHead>() }
            : fleet;
        // The waits and owner-only tasks are counted the same way as in Pane, on the screen task
        // list when there is one.
        var waitOn = countFleet is null ? new Dictionary<long, IReadOnlyList<string>>() : Activity.NeedWaits(countFleet);
        var waiting = countFleet is null
            ? new Dictionary<long, OwnerWait>() : Activity.OwnerWaits(countFleet, screenTasks is null ? s.EndedTasks : null);
        var due = countFleet is null ? new HashSet<long>() : Activity.OwnerOnly(countFleet, screenTasks is null ? s.EndedTasks : null);
        // Tasks that only the owner can move, newest id first.
        var tasks = (screenTasks ?? s.AllTasks()).Where(t => due.Contains(t.Id)).OrderByDescending(t => t.Id).ToList();
        var nowCards = new List<NeedCardRow>();
        // Open needs fill the limit first, then tasks fill what is left. Example: a limit of 5 and
        // 3 open needs leaves room for 2 task cards.
        foreach (var need in lane.Open.Take(limit))
        {
            var waits = waitOn.GetValueOrDefault(need.Id) ?? [];
            var words = NeedsLane.WaitWords(waits, s.Names);
            nowCards.Add(new NeedCardRow
            {
                Key = "need-" + need.Id, Id = need.Id, Title = need.Title, Agent = need.By,
                AgentLabel = s.Names.Label(need.By),
                Mark = MarkLook.Of(s.MarkOf(need.By), s.StatusOf(need.By, now).MarkState),
                Waits = waits.Count > 0, WaitWords = words,
                Hover = waits.Count == 0 ? need.Title : need.Title + "\n" + words,
                Selected = need.Id == fixedOn,
            });
        }
        foreach (var task in tasks.Take(Math.Max(0, limit - nowCards.Count)))
        {
            string? line = waiting.GetValueOrDefault(task.Id)?.Words;
            nowCards.Add(new NeedCardRow
            {
                Key = "task-" + task.Id, Id = task.Id, IsTask = true,
                Title = task.Title, Agent = task.Owner, AgentLabel = s.Names.Label(task.Owner),
                Mark = MarkLook.Of(s.MarkOf(task.Owner), s.StatusOf(task.Owner, now).MarkState),
                OwnerLine = line,
                Hover = task.Title + "\n" + (line ?? TaskWords.State(task, fleet!, s.Names)),
            });
        }
        var ended = lane.Ended.Select(day => new EndedDayModel(DayWords(day.Start, hubNow, context),
            ValueList.Of(day.Needs.Select(n => new EndedRowModel("need-" + n.Id, n.Id, n.Title,
                n.By, s.Names.Label(n.By), MarkLook.Of(s.MarkOf(n.By), s.StatusOf(n.By, now).MarkState), null)))))
            .ToList();
        // A chosen need that has left the open list stays chosen when its answer is on its way, or
        // when it was set aside and still appears in the order the client holds, so the page does
        // not jump away while the hub catches up.
        bool hasFixed = chosen is { } fixedId && !open.Contains(fixedId) && (sent.Contains(fixedId)
            || (setAside.ContainsKey(fixedId) && order is not null && order.Contains(fixedId)));
        // Any other chosen need that is no longer open, such as an answered one, is looked up
        // among the listed needs. Failing that, the open need in hand is used.
        OwnerNeed? raw = chosen is { } picked && !open.Contains(picked) && !hasFixed
            ? listed.FirstOrDefault(n => n.Id == picked) : null;
        raw ??= fixedOn is { } h ? lane.Open.FirstOrDefault(n => n.Id == h) : null;
        OwnerNeed? atHand = raw;
        var laterRows = lane.Later.Select(n => new LaterRowModel("later-" + n.Id, n.Id, n.Title,
            s.Names.Label(n.By) + " · " + NeedLater.BackAt(setAside.TryGetValue(n.Id, out var back) ? back : n.LaterUntil ?? hubNow, hubNow, context),
            waitOn.GetValueOrDefault(n.Id) is { Count: > 0 } w ? NeedsLane.WaitWords(w, s.Names) : null,
            atHand?.Id == n.Id)).ToList();
        var held = s.HeldOnAPage();
        AnswerBadgeModel? badge = held?.Place?.Kind == PageKind.Needs ? AnswerBadgeModel.Of(s, held) : null;
        return new NeedsModel
        {
            Choice = hasFixed ? fixedOn : chosen, Badge = badge,
            OpenCount = open.Count + tasks.Count,
            Cards = ValueList.Of(nowCards),
            Order = ValueList.Of(open),
            LaterWords = laterRows.Count == 0 ? null : $"{laterRows.Count} later",
            Later = ValueList.Of(laterRows),
            EndedCount = lane.EndedCount, EndedWords = $"{lane.EndedCount} answered",
            Ended = ValueList.Of(ended),
            AtHand = atHand is null ? null : Step(s, atHand, waitOn.GetValueOrDefault(atHand.Id) ?? [], now, context),
            Empty = fleet is not null && atHand is null && tasks.Count == 0,
        };
    }

    /// <summary>
    /// The need in hand on the needs page, with the same answer precedence, question handling and
    /// fold rules as Card. Its From line also gives the age and, for an open need set to later,
    /// when it comes back.
    /// </summary>
    public static RequestStep Step(StoreState s, OwnerNeed need, IReadOnlyList<string> waits,
        DateTimeOffset now, ScreenContext context)
    {
        var fleet = s.Fleet;
        double hubNow = fleet?.Time ?? s.HubNow(now);
        var taken = s.AnswersTaken.GetValueOrDefault(need.Id);
        var onItsWayAt = s.AnswerHeldOn(need.Id)?.Shown ?? s.AnswerOnItsWay(need.Id) ?? taken;
        bool ended = !need.IsOpen || onItsWayAt is not null;
        string todo = need.AsksForSecret || need.Gives ? "" : need.Todo;
        bool short_ = need.Details is not null || Characters(need.Why) <= NeedTalkWhy;
        bool more = need.Details is not null || !short_ || todo.Length > 0;
        var blocks = MessageBlock.Parse(need.Why);
        bool inWords = onItsWayAt?.AnswersInWords ?? need.AnsweredInWords;
        var (asked, qat) = Asked(s, need, ended);
        bool questions = qat > 0;
        return new RequestStep
        {
            Id = need.Id,
            Mark = MarkLook.Of(s.MarkOf(need.By), s.StatusOf(need.By, now).MarkState),
            From = s.Names.Label(need.By) + " · " + TimeWords.Age(need.Raised, hubNow, context)
                + (need.IsOpen ? (s.LaterOnTheirWay().TryGetValue(need.Id, out var backAt)
                    ? backAt : need.IsLater(hubNow) ? need.LaterUntil : null) is { } again
                    ? " · " + NeedLater.BackAt(again, hubNow, context) : ""
                    : ""),
            Waits = waits.Count > 0, WaitWords = NeedsLane.WaitWords(waits, s.Names),
            Title = questions ? asked[qat].Question : need.Title,
            Questions = CardQuestions.Marks(asked, qat),
            QuestionAtHand = qat,
            Why = questions ? "" : need.Why,
            Short = short_ || questions,
            Centred = Characters(need.Why) <= NeedTalkWhy && blocks.Count == 1 && blocks[0].Kind == MessageBlock.Kinds.Paragraph,
            ShortWhy = questions ? "" : string.Join(' ', need.Why.ReplaceLineEndings("\n").Split('\n')),
            MoreClosed = !more || questions ? null : short_
                ? need.DoorHost is not null && need.Details is not null ? "Script" : "Details"
                : "Show all",
            MoreOpen = !more || questions ? null : short_
                ? need.DoorHost is not null && need.Details is not null ? "Script" : "Details"
                : "Show less",
            MoreChevron = more && short_ && !questions,
            Details = questions ? null : need.Details,
            DetailsIsCode = need.DoorScript is not null,
            Todo = todo.Length > 0 && !questions ? todo : null,
            TodoLabel = "What it needs from you",
            Ended = ended,
            LaterShows = !ended && s.Offers("need_later") && !s.WaitsUnsent(need.Id),
            AnswerWords = string.IsNullOrWhiteSpace(onItsWayAt?.Text ?? need.Answer ?? "")
                ? "Answered" : (onItsWayAt?.Text ?? need.Answer ?? "").Trim(),
            AnsweredInWords = inWords,
            AnswerMark = AnsweredMark(s, need, inWords, now),
            MarkMoves = s.ShowsCurrent(now),
            Options = Options(s, need, now, ended, asked, qat),
            Answer = AnswerBox(s, need),
            AsksForSecret = need.AsksForSecret,
            Answers = need.AsksForSecret ? RequestAnswers.KeyForm : RequestAnswers.Options,
            AnswerFiles = ValueList.Of(s.Items(need.By).LastOrDefault(i => i.AnswerTo == need.Id)?.Attachments ?? []),
            Body = questions ? new RequestBody { Short = true } : BodyOf(need, step: true, names: s.Names),
            Talk = questions ? ValueList<TalkLine>.Empty : Talk(s, need),
            Clarify = ended || questions ? null : Clarify(s, need, now),
        };
    }

    /// A request's full reading, shared by the step, its notice, and its chat card, so
    /// "Show all" and "Show less" read one way on all three.
    public static RequestBody BodyOf(OwnerNeed need, bool step, AgentBook? names = null)
    {
        // A to-do goes in front of the body when TaskInFront is set and stays behind the fold
        // otherwise; only one of the two is filled.
        string todo = need.AsksForSecret || need.Gives ? "" : need.Todo;
        string task = need.TaskInFront ? todo : "";
        string room = task.Length > 0 ? "" : todo;
        // Each question an agent asked becomes its own block, labelled with that agent's name as
        // the names book gives it, or the raw agent name when no book is passed.
        var asked = (need.AskedQuestions ?? []).Select(q =>
        {
            var blocks = MessageBlock.Parse(q.Text);
            return new RequestAskedQuestion((names?.Label(q.Agent) ?? q.Agent) + "'s question", q.Text,
                ValueList.Of(blocks), CardValues.OfBlocks(blocks));
        }).ToArray();
        bool OneParagraph(string text)
        {
            var blocks = MessageBlock.Parse(text);
            return blocks.Count == 0 || blocks is [{ Kind: MessageBlock.Kinds.Paragraph }];
        }
        // Details or asked questions put content behind the fold, and they also make the why count
        // as short so that it shows in full above them.
        bool more = need.Details is not null || asked.Length > 0;
        bool short_ = more || Characters(need.Why) <= NeedTalkWhy;
        bool behind = more || !short_ || room.Length > 0;
        bool script = need.DoorHost is not null && need.Details is not null;
        string? closed = null, open = null;
        // On the step the label follows the length of the why: "Show all" for a long why,
        // otherwise "Details" or "Script". On the card it follows whether there are details or
        // questions: "Show all" for a long why or a to-do alone. Example: a step with a
        // 400-character why and no details reads "Show all"/"Show less".
        if (behind && step)
        {
            if (!short_)
            {
                closed = "Show all";
                open = "Show less";
            }
            else if (!script)
            {
                closed = "Details";
                open = "Details";
            }
            else
            {
                closed = "Script";
                open = "Script";
            }
        }
        else if (behind)
        {
            if (!more)
            {
                closed = "Show all";
                open = "Show less";
            }
            else if (!script)
            {
                closed = "Details";
                open = "Details";
            }
            else
            {
                closed = "Script";
                open = "Script";
            }
        }
        // Centring needs the in-front to-do to be at most one paragraph. When folded, the why
        // matters only if it is short; when open, it must be short and a single paragraph too.
        bool taskOneParagraph = OneParagraph(task);
        bool whyOneParagraph = Characters(need.Why) <= NeedTalkWhy && OneParagraph(need.Why);
        var whyBlocks = MessageBlock.Parse(need.Why);
        var taskBlocks = MessageBlock.Parse(task);
        var detailsBlocks = MessageBlock.Parse(need.Details ?? "");
        var roomBlocks = MessageBlock.Parse(room);
        return new RequestBody
        {
            Why = need.Why, WhyBlocks = ValueList.Of(whyBlocks), WhyValues = CardValues.OfBlocks(whyBlocks),
            Short = short_,
            FoldedWhy = string.Join(' ', need.Why.ReplaceLineEndings("\n").Split('\n')),
            Task = task.Length > 0 ? task : null, TaskBlocks = ValueList.Of(taskBlocks), TaskValues = CardValues.OfBlocks(taskBlocks),
            MoreClosed = closed, MoreOpen = open, MoreChevron = behind && (step ? short_ : more),
            Details = need.Details,
            DetailsBlocks = ValueList.Of(detailsBlocks),
            DetailsValues = need.DoorScript is not null
                ? ValueList<ValueList<CardValue>>.Empty : CardValues.OfBlocks(detailsBlocks),
            DetailsIsScript = need.DoorScript is not null,
            TodoBehind = room.Length > 0 ? room : null, TodoBehindBlocks = ValueList.Of(roomBlocks),
            TodoBehindValues = CardValues.OfBlocks(roomBlocks),
            AskedQuestions = ValueList.Of(asked),
            Proposal = need.Proposal,
            CentredClosed = step && taskOneParagraph && (!short_ || whyOneParagraph),
            CentredOpen = step && taskOneParagraph && whyOneParagraph,
        };
    }

    /// <summary>
    /// How long ago a message was sent, measured against the device clock in Unix seconds.
    /// </summary>
    public static string MessageAge(double time, DateTimeOffset now, ScreenContext context) =>
        TimeWords.Age(time, Unix(now), context);

    /// "Today", "Yesterday", or the day it was.
    public static string DayWords(double start, double now, ScreenContext context)
    {
        // Counted in local calendar days: "Today", "Yesterday", else an abbreviated weekday, day
        // and month in the context's culture.
        int days = (context.Day(now) - context.Day(start)).Days;
        return days == 0 ? "Today" : days == 1 ? "Yesterday" : context.LocalTime(start).ToString("ddd d MMM", context.Culture);
    }

    /// <summary>
    /// Builds the task board for a period and an optional agent filter. It uses the screen
    /// database's board when there is a fleet and such a board, and otherwise computes columns,
    /// waits and subtasks from the fleet.
    /// </summary>
    public static TaskBoardModel Board(StoreState s, ActivityPeriod period, string? agent, DateTimeOffset now,
        ScreenContext context, int limit = int.MaxValue, bool endedOpen = true)
    {
        var fleet = s.Fleet;
        var screenBoard = fleet is null ? null
            : s.ScreenDB?.VisibleBoard(s, agent, Activity.Start(period, fleet.Time, context), limit, endedOpen);
        var ended = s.EndedTasks;
        var periods = Enum.GetValues<ActivityPeriod>()
            .Select(p => new Choice<ActivityPeriod>(p, Activity.Title(p))).ToList();
        // "All agents" comes first with a null name, which is the unfiltered choice; the agents
        // offered come from the screen board's owners or from Activity.
        var choices = new List<AgentChoice> { new(null, "All agents", null) };
        if (fleet is not null)
        {
            var owners = screenBoard is null
                ? Activity.Agents(fleet, agent, ended)
                : Activity.AgentChoices(fleet, agent, screenBoard.Owners);
            choices.AddRange(owners.Select(a => new AgentChoice(a, s.Names.Label(a),
                MarkLook.Of(s.MarkOf(a), s.StatusOf(a, now).MarkState))));
        }
        var lanes = new List<LaneModel>();
        bool any = false;
        if (fleet is not null)
        {
            var columns = screenBoard?.Columns ?? Activity.Lanes(fleet, agent, period, context, ended);
            var waits = screenBoard?.Waits ?? Activity.OwnerWaits(fleet, ended);
            var screenSubtasks = screenBoard?.Subtasks ?? Activity.SubtaskWaits(fleet);
            // One lane per ActivityColumn in enum order. The Done lane carries no cards, only the
            // ended model, and each lane's count comes from the screen board when there is one.
            foreach (var column in Enum.GetValues<ActivityColumn>())
            {
                var tasks = columns[column];
                int count = screenBoard?.Counts[column] ?? tasks.Count;
                any |= count > 0;
                lanes.Add(new LaneModel
                {
                    Column = column, Title = Activity.Title(column), Count = count,
                    Cards = column == ActivityColumn.Done ? ValueList<TaskCardRow>.Empty
                        : ValueList.Of(tasks.Take(limit).Select(t =>
                        TaskCard(s, fleet, t, column, waits, screenSubtasks, now, context))),
                    Ended = column == ActivityColumn.Done ? Ended(s, fleet, tasks, now, context, endedOpen, screenBoard?.EndedRest) : null,
                });
            }
        }
        // Tells "No tasks" for a period or filter with nothing in it from "No tasks yet" for an
        // agent or fleet that has no tasks at all.
        bool board = screenBoard is null
            ? fleet is not null && s.AllTasks().Any(t => agent is null || t.Owner == agent)
            : agent is null ? screenBoard.Owners.Count > 0 : screenBoard.Owners.Contains(agent);
        return new TaskBoardModel
        {
            Waiting = fleet is null,
            Periods = ValueList.Of(periods), Period = period,
            Agents = ValueList.Of(choices), Agent = agent,
            Lanes = ValueList.Of(lanes),
            Empty = fleet is not null && !any,
            EmptyWords = fleet is null || any ? null : board ? "No tasks" : "No tasks yet",
        };
    }

    /// <summary>
    /// A parked task shows when it resumes, unless a hold or a usage limit on it explains the wait
    /// instead; an unparked task shows nothing.
    /// </summary>
    public static string? Parked(StoreState s, MobileSnapshot fleet, MobileTaskHead task, DateTimeOffset now, ScreenContext context)
    {
        if (task.ParkedUntil is not { } until)
        {
            return null;
        }
        bool held = fleet.Holds.Any(h => h.Task == task.Id);
        return held || TaskLimit.Of(fleet, task) is not null
            ? null : "Until " + ComingTime(until, s.HubNow(now), context);
    }

    /// <summary>
    /// One card on the board. Its why depends on the column: In progress shows any state other than
    /// "Working". Waiting shows nothing when an owner wait explains it, otherwise the park time,
    /// then the subtask line while working, then the state.
    /// </summary>
    static TaskCardRow TaskCard(StoreState s, MobileSnapshot fleet, MobileTaskHead task, ActivityColumn column,
        IReadOnlyDictionary<long, OwnerWait> waits, IReadOnlyDictionary<long, IReadOnlyList<string>> children,
        DateTimeOffset now, ScreenContext context)
    {
        var wait = waits.GetValueOrDefault(task.Id);
        string state = TaskWords.State(task, fleet, s.Names);
        // Subtask lines are looked up only in the Waiting column and used only while the task's
        // state reads "Working".
        var sub = column == ActivityColumn.Waiting && children.TryGetValue(task.Id, out var subtasks) ? subtasks : null;
        string? subtaskLine = sub is not null && state == "Working" ? Activity.SubtaskWords(sub, s.Names) : null;
        string? why = column switch
        {
            ActivityColumn.InProgress => state == "Working" ? null : state,
            ActivityColumn.Waiting => wait is not null ? null : Parked(s, fleet, task, now, context) ?? subtaskLine ?? state,
            _ => null,
        };
        return new TaskCardRow
        {
            Key = "task-" + task.Id, Id = task.Id, Title = task.Title, OwnerLine = wait?.Words,
            OwnerLineNeed = wait?.Kind == OwnerWait.Kinds.Request ? wait.Need : null,
            Agent = task.Owner, AgentLabel = s.Names.Label(task.Owner),
            Mark = MarkLook.Of(s.MarkOf(task.Owner), s.StatusOf(task.Owner, now).MarkState),
            Why = why, Hover = task.Title + "\n" + (wait?.Words ?? (sub is not null ? why : null) ?? state),
        };
    }

    /// <summary>
    /// The Done lane. Rest, the count of ended tasks not shown, comes from the screen board when
    /// given, else from the local classification.
    /// </summary>
    static EndedModel Ended(StoreState s, MobileSnapshot fleet, IReadOnlyList<MobileTaskHead> tasks,
        DateTimeOffset now, ScreenContext context, bool expanded, int? restCount)
    {
        var classified = new EndedTasks(tasks, context, expanded);
        int rest = restCount ?? classified.Rest;
        return new EndedModel
        {
            Failed = ValueList.Of(classified.Failed.Select(t => new EndedRowModel("task-" + t.Id, t.Id,
                t.Title, t.Owner, s.Names.Label(t.Owner), MarkLook.Of(s.MarkOf(t.Owner), s.StatusOf(t.Owner, now).MarkState),
                Activity.FailedResult(t)))),
            Rest = rest,
            RestWords = rest == 0 ? null : classified.Failed.Count == 0
                ? "Show all" : $"{rest} more",
            Days = ValueList.Of(classified.Days.Select(day => new EndedTaskDay(DayWords(day.Start, fleet.Time, context),
                ValueList.Of(day.Groups.Select(g => new EndedGroup("group-" + g.Id, g.Title, g.Owner, s.Names.Label(g.Owner),
                    g.Tasks.Count == 1
                        ? g.Tasks[0].Accepted == 1 ? null : TaskWords.State(g.Tasks[0], fleet, s.Names)
                        : "×" + g.Tasks.Count,
                    ValueList.Of(g.Tasks.Select(t => new EndedTask(t.Id, t.Title,
                        MessageTime(Activity.ActivityTime(t), fleet.Time, context)))))
                    { Mark = MarkLook.Of(s.MarkOf(g.Owner), s.StatusOf(g.Owner, now).MarkState) })))))
        };
    }

    /// <summary>
    /// When the hub lacks the task_limit feature or the owner has its own limit, the words name the
    /// owner. Otherwise they read only "Usage limit until …", and only when the reset time is
    /// known.
    /// </summary>
    static string? TaskLimitWords(StoreState s, MobileSnapshot? fleet, string owner, RuntimeLimit limit, DateTimeOffset now, ScreenContext context)
    {
        bool detailed = fleet?.Offers("task_limit") != true
            || fleet.Agents.Any(a => a.Name == owner && a.Limit is not null);
        var until = limit.ResetKnown ? ComingTime(limit.Until, s.HubNow(now), context) : null;
        return detailed
            ? until is null ? s.Names.Label(owner) + " is at its usage limit."
                : s.Names.Label(owner) + " is at its usage limit until " + until + "."
            : until is null ? null : "Usage limit until " + until;
    }

    /// One task's page, from the page the store read for it: the opening ask, the thread, the
    /// controls and guidance while it runs, its result once delivered, and its facts. Null until
    /// the page is read.
    public static TaskPageModel? Task(StoreState s, long id, DateTimeOffset now, ScreenContext? context)
    {
        // The page stays null until the store has read this task's page; a null context means
        // local time.
        if (!s.TaskPages.TryGetValue(id, out var page))
        {
            return null;
        }
        context ??= ScreenContext.Local;
        var fleet = s.Fleet;
        var task = page.Task;
        var activity = page.Activity;
        // The stopped attempt comes from the first hold in the "stopped" state, while the current
        // hold is the first one not released; the two may differ.
        var stopped = page.Holds.FirstOrDefault(h => h.State == "stopped")?.Attempt;
        var hold = page.Holds.FirstOrDefault(h => h.State != "released");
        var limit = fleet is null ? null : TaskLimit.Of(fleet, task);
        // A task counts as stalled when the hub has a stalled time or any nudge level above zero.
        bool stalled = task.StalledSince.HasValue || task.NudgeLevel > 0;
        bool reconnecting = task.MissingSince.HasValue;
        var condition = TaskConditions.Of(task.State, hold, limit is not null, stalled, reconnecting);
        string word = TaskWords.State(task.State, task.Accepted, task.Requester, s.Names, task.WaitingOn,
            stalled, reconnecting, hold, limit is not null);
        bool over = task.IsTerminal;
        bool live = s.ShowsCurrent(now);
        var thread = Thread(page, task, stopped, now, context, fleet).ToList();
        var plan = activity?.Plan.Select(PlanStep.Of).ToList() ?? [];
        // The model shown next to the owner is the last one recorded for the current attempt.
        var model = activity?.Models.LastOrDefault(m => m.Attempt == task.Attempt)?.Model;
        // The controls and the guidance box are offered only while the task runs, each by its
        // own hub feature.
        ControlsModel? controls = over || !s.Offers("task_controls") ? null : new ControlsModel
        {
            StateWord = word,
            Alert = condition is TaskCondition.StopNotConfirmed or TaskCondition.Stalled or TaskCondition.Limited,
            Held = hold is not null,
            ShowsPause = hold is null,
            ShowsStop = hold is null || hold.Kind == "pause",
            ShowsResume = hold is not null && hold.State != "requested",
            ResumeAction = hold?.ResumeMode == "check" ? TaskControl.ResumeCheck : TaskControl.Resume,
            Enabled = s.CanWrite(OutboxScope.Task(id), now),
        };
        GuidanceModel? guidance = over || !s.Offers("task_steering") ? null : new GuidanceModel
        {
            Placeholder = "Guide " + s.Names.Label(task.Owner),
            SendHover = "Send this guidance to " + s.Names.Label(task.Owner),
        };
        // The result shows once the work is delivered; its outputs once the one who asked
        // accepted it.
        ResultModel? result = task.Delivered is null && task.Outcome is null ? null : new ResultModel
        {
            What = task.What ?? task.Title,
            Check = CheckStatus(task, s.Names),
            Output = task.Outcome ?? StepWords.NoOutput,
            How = task.How ?? "",
            Note = task.CheckNote,
            CheckedAt = task.CheckedAt is { } checkedAt ? TimeWords.DateAndTime(checkedAt, context) : null,
            Outputs = task.Accepted == 1 ? Outputs(s, id, now) : null,
        };
        // Missing activity gives empty child and file lists, which turn into null sections below.
        var children = activity?.Children ?? ValueList<TaskChild>.Empty;
        var changed = activity?.ChangedFiles ?? ValueList<FileChange>.Empty;
        return new TaskPageModel
        {
            Id = id,
            Title = task.Title,
            Asks = task.Details,
            StalledReason = stalled && !over ? task.StalledReason ?? "Stalled" : null,
            LimitWords = limit is not null && !over ? TaskLimitWords(s, fleet, task.Owner, limit, now, context) : null,
            Notes = ValueList.Of(page.Notes.Select(note => new NoteRow("note-" + note.Id, note.Text,
                ValueList.Of(MessageBlock.Parse(note.Text)), MessageTime(note.Ts, Unix(now), context)))),
            Thread = ValueList.Of(thread),
            ThreadTopRows = activity?.TopRows.Count ?? 0,
            // Nothing read and the read failed gives the unavailable words; a read that stands
            // while the hub is away is said to be the last one.
            ActivityError = page.ActivityError ?? (activity is null && !live ? StepWords.Unavailable : null),
            OfflineWords = activity is not null && !live ? StepWords.Offline : null,
            LivePlan = plan.Count > 0 ? ValueList.Of(plan) : null,
            MissingWords = plan.Count == 0 && !over && task.MissingSince is { } missing
                ? "No live plan: its runner is missing since " + TimeWords.DateAndTime(missing, context) : null,
            WaitingLabel = !over && task.WaitingOn is { Length: > 0 } ? "Waiting for" : null,
            WaitingValue = !over && task.WaitingOn is { Length: > 0 } on ? s.Names.Label(on) : null,
            WaitingAgent = !over && task.WaitingOn is { Length: > 0 } who && s.Agent(who) is not null ? who : null,
            Result = result,
            Who = model is null ? s.Names.Label(task.Owner) : s.Names.Label(task.Owner) + " · " + model,
            Controls = controls,
            Guidance = guidance,
            Facts = ValueList.Of(Facts(s, task, word, context, activity)),
            ParentTask = ParentTask(s, page),
            Subtasks = Subtasks(s, page),
            ChildAgents = children.Count == 0 ? null : new ChildAgentsModel(ValueList.Of(children.Select(c =>
                new ChildAgentRow(c.Key, c.Name, c.Status switch
                {
                    "completed" => ChildState.Done,
                    "failed" => ChildState.Failed,
                    _ => ChildState.Working,
                }, c.Name + " · " + StepWords.ToolStatus(c.Status ?? "")))), null),
            ChangedFiles = changed.Count == 0 ? null : new ChangedFilesModel(ValueList.Of(changed.Select(f =>
                new ChangedFileRow(f.Path, StepWords.Action(f.Action),
                    f.Added is { } added ? StepWords.Added(added) : null,
                    f.Removed is { } removed ? StepWords.Removed(removed) : null)))),
        };
    }

    /// <summary>
    /// The parent's title prefers the loaded parent page, but only when its id matches, then any
    /// task the store holds. An unknown parent still links by id as "Parent task".
    /// </summary>
    static ParentTaskModel? ParentTask(StoreState s, TaskPageState page)
    {
        if (page.Task.Parent is not { } parent)
        {
            return null;
        }
        var title = page.ParentTask is { } loaded && loaded.Id == parent
            ? loaded.Title
            : s.AllTasks().FirstOrDefault(t => t.Id == parent)?.Title;
        return new ParentTaskModel(parent, title is null ? "Parent task" : "Parent task · " + title);
    }

    /// <summary>
    /// Subtasks come from the page's own list when it has one, otherwise from the store's tasks
    /// with this parent in id order. No fleet or no subtasks gives no section.
    /// </summary>
    static SubtasksModel? Subtasks(StoreState s, TaskPageState page)
    {
        var fleet = s.Fleet;
        if (fleet is null)
        {
            return null;
        }
        var subtasks = (page.Subtasks?.ToList()
            ?? s.AllTasks().Where(t => t.Parent == page.Task.Id).OrderBy(t => t.Id).ToList());
        if (subtasks.Count == 0)
        {
            return null;
        }
        return new SubtasksModel(ValueList.Of(subtasks.Select(t =>
            new SubtaskRow(t.Id, t.Title, TaskWords.State(t, fleet, s.Names)))));
    }

    /// <summary>
    /// Lazily yields the task thread in the order ThreadEntry.Of merges steps, notes, permissions
    /// and guidance. Each row's key starts with its kind, so keys from different kinds cannot
    /// collide.
    /// </summary>
    static IEnumerable<ThreadRowModel> Thread(TaskPageState page, FleetTask task, long? stopped,
        DateTimeOffset now, ScreenContext context, MobileSnapshot? fleet)
    {
        var active = page.Activity;
        IReadOnlyList<ShownRow>? top = active?.TopRows;
        foreach (var entry in ThreadEntry.Of(top ?? [], page.Notes, page.Permissions, page.Steers))
        {
            if (entry.Steps is { } batch)
            {
                yield return new ThreadRowModel
                {
                    Key = "steps-" + batch[0].Id,
                    Kind = ThreadRowKind.Steps,
                    Steps = Steps(batch, task, stopped, active, now, context),
                };
            }
            else if (entry.Said is { } said)
            {
                // A single said row becomes a message, an error, or, for any other event type, a
                // truncation row; only non-messages carry the plain text.
                var row = Row(said, task, stopped, active, now, context);
                yield return new ThreadRowModel
                {
                    Key = "event-" + said.Id,
                    Kind = said.Row.Event.Type switch { "agent_message" => ThreadRowKind.Message, "error" => ThreadRowKind.Error, _ => ThreadRowKind.Truncated },
                    Words = row.Words,
                    Text = said.Row.Event.Type != "agent_message" ? row.Text : null,
                };
            }
            else if (entry.Note is { } note)
            {
                yield return new ThreadRowModel
                {
                    Key = "note-" + note.Id,
                    Kind = ThreadRowKind.Note,
                    Words = new NoteRow("note-" + note.Id, note.Text,
                        ValueList.Of(MessageBlock.Parse(note.Text)), MessageTime(note.Ts, Unix(now), context)),
                };
            }
            else if (entry.Permission is { } permission)
            {
                yield return new ThreadRowModel
                {
                    Key = "permission-" + permission.Id,
                    Kind = ThreadRowKind.Permission,
                    Permission = new PermissionRowModel(permission.Tool,
                        permission.Decision ?? "Waiting", permission.Input, permission.Reason),
                };
            }
            else if (entry.Steer is { } steer)
            {
                yield return new ThreadRowModel
                {
                    Key = "steer-" + steer.Id,
                    Kind = ThreadRowKind.Guidance,
                    Guidance = new SteerRowModel(steer.Text, StepWords.Guidance(steer, task.Attempt),
                        TimeWords.DateAndTime(steer.ReadAt ?? steer.Created, context))
                    { Hand = OwnerHandLooks.Look(steer, fleet) }
                };
            }
        }
    }

    // --- One worker's step, and the checked outputs ----------------------

    public static StepsModel Steps(IReadOnlyList<ShownRow> rows, FleetTask task, long? stopped,
        TaskActivity? activity = null, DateTimeOffset now = default, ScreenContext? context = null)
    {
        // The step still running is the last tool call that has neither completed nor failed and
        // did not end without a result for this attempt. When there is one it titles the group;
        // otherwise the group is titled by its step count and turns orange when any step failed.
        var last = rows.Select(r => r.Row).LastOrDefault(row => row.Event.Type == "tool_call" && row.Status is not ("completed" or "failed") && !row.EndedWithoutResult(task.Attempt, stopped));
        int failed = rows.Count(r => r.Row.Status == "failed");
        return new StepsModel
        {
            Title = last is not null ? StepWords.ToolTitle(last.Event.Title) : StepWords.Count(rows.Count),
            Status = last is not null ? StepWords.Running(rows.Count)
                : failed == 0 ? "" : StepWords.Failed(failed),
            Orange = failed > 0,
            Symbol = last is not null ? StepWords.Symbol(last.Event.Kind) : StepSymbol.Steps,
            Rows = ValueList.Of(rows.Select(shown => Row(shown, task, stopped, activity, now, context ?? ScreenContext.Local))),
        };
    }

    /// <summary>
    /// Turns one activity row into a step row. Messages, thoughts, plans, errors and truncation
    /// markers return early; every other event is drawn as a tool call.
    /// </summary>
    static StepRowModel Row(ShownRow shown, FleetTask task, long? stopped, TaskActivity? activity, DateTimeOffset now,
        ScreenContext context)
    {
        var row = shown.Row;
        var evt = row.Event;
        string key = "event-" + shown.Id;
        switch (evt.Type)
        {
            case "agent_message":
            {
                var text = evt.Text ?? "";
                return new StepRowModel(key, StepSymbol.Other, "", "", false)
                {
                    Kind = ActivityRowKind.Message,
                    Words = new NoteRow(key, text, ValueList.Of(MessageBlock.Parse(text)),
                        evt.Ts is { } time ? MessageTime(time, Unix(now), context) : ""),
                };
            }
            case "agent_thought":
                return new StepRowModel(key, StepSymbol.Thought, "Thinking", "", false)
                { Kind = ActivityRowKind.Thought, Text = evt.Text ?? "" };
            case "plan":
                return new StepRowModel(key, StepSymbol.Plan, "Plan", "", false)
                { Kind = ActivityRowKind.Plan, Plan = ValueList.Of((evt.Entries ?? []).Select(PlanStep.Of)) };
            case "error":
                return new StepRowModel(key, StepSymbol.Other, "", "", true)
                { Kind = ActivityRowKind.Error, Text = evt.Message ?? "Runtime error" };
            case "truncated":
                return new StepRowModel(key, StepSymbol.Other, "", "", false)
                { Kind = ActivityRowKind.Truncated, Text = "The worker reached its activity record limit." };
            default: break;
        }
        // A tool call that ended without a result for this attempt reads "Result unknown" instead
        // of its status.
        bool ended = row.EndedWithoutResult(task.Attempt, stopped);
        // Child activity is collected only for a subagent call with a tool key and a loaded
        // activity record, and only the last three child lines are shown.
        var children = row.Subagent is not null && evt.ToolKey is { } toolKey && activity is not null
            ? ActivityTimeline.Children(activity.Rows, toolKey)
            : Array.Empty<ActivityRow>();
        // Output is left empty for a subagent that reported none, while a plain tool without
        // output reads "No output reported.". A kept script with no title reads "exec".
        return new StepRowModel(key,
            row.Subagent is not null ? StepSymbol.Subagent : StepWords.Symbol(evt.Kind),
            row.Subagent?.Name ?? StepWords.ToolTitle(evt.Title),
            ended ? "Result unknown" : StepWords.ToolStatus(row.Status),
            row.Status == "failed")
        {
            Kind = ActivityRowKind.Tool,
            FullTitle = evt.Title is { } title && StepWords.ToolTitle(title) != title ? title : null,
            Locations = ValueList.Of(row.Locations.Select(l => l.Path)),
            Output = row.Output is null && row.Subagent is not null ? null : row.Output ?? "No output reported.",
            Script = shown.Script?.Event.Title ?? (shown.Script is null ? null : "exec"),
            ScriptResult = shown.Script?.Output ?? (shown.Script is null ? null : "No output reported."),
            ChildLines = ValueList.Of(children.TakeLast(3).Select(c => c.Event.Title ?? c.Event.Text ?? c.Event.Message ?? "Activity")),
            Child = row.Subagent is not null && evt.ToolKey is { } child ? ToolKey.Of(child) : null,
        };
    }

    /// One agent's thread, read from the hub with the step's output attached.
    /// Null while the activity record has not arrived yet.
    public static ChildThreadModel? ChildThread(StoreState s, long id, ToolKey child, DateTimeOffset now,
        ScreenContext context)
    {
        // Null unless the task page is read, its activity has arrived, and one of its rows is the
        // subagent call with this tool key.
        if (!s.TaskPages.TryGetValue(id, out var page) || page.Activity is not { } activity
            || activity.Rows.FirstOrDefault(r => r.Event.ToolKey == child.Tuple && r.Subagent is not null) is not { } row)
        {
            return null;
        }
        var stopped = page.Holds.FirstOrDefault(h => h.State == "stopped")?.Attempt;
        var rows = ActivityTimeline.Children(activity.Rows, child.Tuple);
        // Fleet tool rows are left out of a child's thread.
        var shown = ShownRow.Of(rows, activity.KeptScripts).Where(r => !r.Row.IsFleetTool);
        return new ChildThreadModel
        {
            Title = row.Subagent?.Name ?? "Agent thread",
            AttemptWords = StepWords.Attempt(child.Attempt),
            Rows = ValueList.Of(shown.Select(r => Row(r, page.Task, stopped, activity, now, context))),
            WaitingWords = rows.Count == 0 ? "Waiting for agent activity." : null,
        };
    }

    /// A task's finished work and its snapshot list, as the task page wants them.
    public static CheckedOutputsModel Outputs(StoreState s, long task, DateTimeOffset now)
    {
        // Outputs read while the hub state was fresh are replaced by an error state once it is
        // stale, so nothing listed or opened stays on screen without a connection.
        bool live = s.IsFresh(now);
        var outputs = s.Outputs is { } o && o.Task == task ? o : null;
        bool discard = !live && outputs is { } stale
            && (stale.Listed || stale.Opened is not null || stale.Loading is not null || stale.Files.Count > 0);
        if (discard)
        {
            outputs = new OutputsState { Task = task, Error = "Output discarded because the hub state is stale." };
        }
        var reading = outputs?.Loading;
        // Viewing is possible only while fresh and with no read in progress; each file row carries
        // the same flag.
        bool enabled = live && reading is null;
        OpenedOutputModel? opened = null;
        if (outputs?.Opened is { } content)
        {
            var f = content.File;
            // The text box height follows the line count, counted as newlines: (min(lines, 17) +
            // 1) × 18 + 16, clamped between 80 and 320. Example: 3 newlines gives 88; none gives
            // 34, raised to 80; 16 or more reach the 320 cap.
            int lines = content.Text?.Count(c => c == '\n') ?? 0;
            opened = new OpenedOutputModel
            {
                Path = f.Path, Text = content.Text, EmptyText = content.Text?.Length == 0,
                TextHeight = Math.Min(320, Math.Max(80, (Math.Min(lines, 17) + 1) * 18 + 16)),
                Picture = content.Picture, Width = content.Width, Height = content.Height,
                PictureName = content.Picture is not null ? OutputWords.VerifiedImage(f.Path) : null,
                Download = OutputWords.VerifiedDownload(f.Bytes),
                Facts = ValueList.Of(new[]
                {
                    new Fact("Snapshot commit", f.Commit, null), new Fact("SHA-256", f.Sha256, null),
                    new Fact("Type", f.Mime, null),
                }),
            };
        }
        return new CheckedOutputsModel
        {
            ViewWords = outputs?.Listed == true ? "Reload outputs" : "View outputs",
            Enabled = enabled,
            ConnectionWords = live ? null : "Connection required. Reload outputs after the hub reconnects.",
            Loading = reading,
            Error = outputs?.Error,
            NoFilesWords = outputs?.Listed == true && outputs.Files is { Count: 0 }
                ? "No supported output files are listed for this checked task." : null,
            Files = ValueList.Of((outputs?.Files ?? ValueList<ArtifactFile>.Empty).Select(f =>
                new OutputFileRow(f, f.IsImage, OutputWords.ViewNamed(f.Path), enabled))),
            Opened = opened,
        };
    }

    /// Whether the one who asked has checked the work.
    public static string CheckStatus(FleetTask task, AgentBook names)
    {
        // A requester of "owner" is worded as "you". Accepted is 1 or 0 after a check; any other
        // value reads as no result, or as waiting for a check once the work is delivered.
        bool asked = task.Requester == "owner";
        string whom = names.Label(task.Requester);
        return task.Accepted switch
        {
            1 => asked ? "Accepted by you" : "Accepted by " + whom,
            0 => asked ? "Not accepted by you" : "Not accepted by " + whom,
            _ => task.Delivered is null ? "No result yet"
                : asked ? "Waiting for your check" : "Waiting for " + whom + "'s check",
        };
    }

    /// The task page's facts.
    static List<Fact> Facts(StoreState s, FleetTask task, string word, ScreenContext context, TaskActivity? activity)
    {
        // Facts are listed in a fixed order: project, who asked, why this agent, schedule, agent,
        // state, attempts, provider, models, last activity, done-when, result check and follow-up.
        // Optional ones are skipped rather than left blank.
        var rows = new List<Fact>();
        if (task.Project is { } project) { rows.Add(new Fact("Project", project, null)); }
        rows.Add(task.Requester == "owner"
            ? new Fact("Asked by", "Owner", null)
            : new Fact("Asked by", s.Names.Label(task.Requester), s.Agent(task.Requester) is { } ? task.Requester : null));
        if (!string.IsNullOrEmpty(task.Why)) { rows.Add(new Fact("Why this agent", task.Why, null)); }
        if (task.TriggerId is { } trigger)
        {
            rows.Add(new Fact("Schedule", trigger.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (task.TriggerRun is { } run ? $" · run {run}" : ""), null));
        }
        rows.Add(new Fact("Agent", s.Names.Label(task.Owner), task.Owner));
        rows.Add(new Fact("State", word, null));
        if (task.Attempt > 1 || task.Restarts > 0)
        {
            var parts = new List<string>();
            if (task.Attempt > 1) { parts.Add($"Attempt {task.Attempt}"); }
            if (task.Restarts > 0) { parts.Add(task.Restarts == 1 ? "Restarted 1 time" : $"Restarted {task.Restarts} times"); }
            rows.Add(new Fact("Attempt", string.Join(" · ", parts), null));
        }
        // Providers used by the current attempt, sorted ordinally, with the known runtime keys
        // mapped to display names as in ProviderName and others shown raw.
        var runtimes = (activity?.Runtimes.Where(r => r.Attempt == task.Attempt).Select(r => r.Runtime).Order(StringComparer.Ordinal).ToList());
        if (runtimes is not null && runtimes.Count > 0)
        {
            rows.Add(new Fact("AI provider", string.Join(", ", runtimes.Select(r => r switch
            {
                "claude" => "Claude Code", "codex" => "Codex", "grok" => "Grok Build", _ => r,
            })), null));
        }
        // Each model record of the current attempt adds four facts, plus a warning row when the
        // provider used other settings than those requested.
        foreach (var model in activity?.Models.Where(m => m.Attempt == task.Attempt) ?? [])
        {
            rows.Add(new Fact("Model requested", model.RequestedModel ?? "Automatic", null));
            rows.Add(new Fact("Model used", model.Model ?? "Not reported", null));
            rows.Add(new Fact("Reasoning requested", model.RequestedEffort is { } e ? StepWords.Reasoning(e) : "Automatic", null));
            rows.Add(new Fact("Reasoning used", model.Effort is { } u ? StepWords.Reasoning(u) : "Not reported", null));
            if (model.Differs)
            {
                rows.Add(new Fact("", "The AI provider used other settings", null) { Warning = true });
            }
        }
        rows.Add(new Fact("Last activity", task.LastActivity is { } last ? TimeWords.DateAndTime(last, context) : "Not reported", null));
        rows.Add(new Fact("Done when", task.DoneWhen, null));
        if (task.Delivered is not null || task.Accepted is not null)
        {
            rows.Add(new Fact("Result check", CheckStatus(task, s.Names), null));
        }
        if (task.Follows is { } follows)
        {
            string? earlier = s.AllTasks().FirstOrDefault(t => t.Id == follows)?.Title;
            rows.Add(new Fact("Follow-up to", earlier ?? "An earlier task", null));
        }
        return rows;
    }

    /// Setup: addresses, key words, and the send that waits.
    public static SettingsModel Settings(StoreState s, string addressText, DateTimeOffset now,
        ScreenContext context, Credit? credit = null)
    {
        // A storage error blocks sending and takes the place of any pending request in the
        // section; otherwise the pending request's refusal, the send error or a receipt wait is
        // described.
        PendingSection? pending = null;
        if (s.StorageError is { } storageError)
        {
            pending = new PendingSection("Sending is blocked", storageError, "Blocked", true, null, WriteAction.None, null);
        }
        else if (s.Pending is { } p)
        {
            pending = new PendingSection(s.PendingSummary ?? "",
                p.Refusal ?? s.SendError ?? "It waits for its receipt.",
                p.Refusal is null ? "Waiting" : "Refused", p.Refusal is not null,
                p.Text.Length > 0 ? p.Text : null,
                p.Refusal is not null ? WriteAction.Discard : s.CanRetry(now) ? WriteAction.TryAgain : WriteAction.None,
                p.Hub != s.Hub || (s.Fleet is not null && s.Fleet.Db != p.Database)
                    ? "It belongs to another hub, so it is not sent again." : null);
        }
        // The last reading is hidden while the view is current or there is no hub; otherwise it is
        // the age of the last read, or "Never".
        return new SettingsModel
        {
            HubPlaceholder = "http://100.84.1.2:8765", HubAddress = addressText,
            AddressError = s.AddressError,
            LastReading = s.ShowsCurrent(now) || s.HasNoHub ? null : s.LastRead is { } last
                ? Age(last.ToUnixTimeMilliseconds() / 1000.0, now.ToUnixTimeMilliseconds() / 1000.0, context) : "Never",
            KeyWords = s.Key switch { KeyState.Locked => "Locked", KeyState.InHand => "In hand", KeyState.Failed => "Not given", _ => "None" },
            KeyTone = s.Key switch { KeyState.None => StateTone.Muted, KeyState.InHand => StateTone.Online, _ => StateTone.Warning },
            Address = s.Device is { } device ? new DeviceLine("This PC's address",
                device.Label + " · " + device.Address,
                device.LastSeen is { } seen ? Age(seen, s.HubNow(now), context) : "No read yet") : null,
            KeyDetail = s.KeyDetail, ShowsUnlock = !s.HasNoHub && (s.Key == KeyState.Locked || s.KeyWords is not null),
            ShowsForget = s.Key != KeyState.None, Pending = pending,
            Credit = credit ?? Credit.Valberix,
        };
    }

    /// How old a read is, in setup's words.
    public static string Age(double time, double now, ScreenContext context)
    {
        // Negative ages count as zero. Example: 59 s reads "just now", 125 s reads "2 min ago",
        // 7,200 s reads "2 h ago", and a day or more reads as a date and time.
        double age = Math.Max(0, now - time);
        return age < 60 ? "just now"
            : age < 3600 ? $"{(int)(age / 60)} min ago"
            : age < 86400 ? $"{(int)(age / 3600)} h ago"
            : TimeWords.DateAndTime(time, context);
    }

    /// The one saying that has not reached the hub, whole and honest.
    public static PendingBarModel? PendingBar(StoreState s, DateTimeOffset now)
    {
        // No bar while nothing is pending or while it is still being sent, because the chat row
        // shows "Sending…" then.
        if (s.Pending is not { } p || s.IsSendingIn(p.Scope))
        {
            return null;
        }
        // Refreshing the receipt is always offered; a refusal adds Discard, and otherwise Try
        // again appears when the store allows a retry now.
        var actions = new List<BarAction> { new(WriteAction.RefreshReceipt, "Refresh receipt") };
        if (p.Refusal is not null) { actions.Add(new BarAction(WriteAction.Discard, "Discard")); }
        else if (s.CanRetry(now)) { actions.Add(new BarAction(WriteAction.TryAgain, "Try again")); }
        // The scope is built the same way as the answer box's and the composer's, so the bar finds
        // the staged files this request carries.
        string scope = p.NeedId is { } need ? "need:" + need : "agent:" + (p.Recipient ?? "manager");
        var files = (s.Staged.GetValueOrDefault(scope) ?? ValueList<StagedFile>.Empty)
            .Where(f => f.Id is { } id && p.Attachments.Contains(id));
        return new PendingBarModel
        {
            RequestId = p.RequestId,
            State = p.Refusal ?? "Not sent",
            Why = p.Refusal is null ? "Your hub did not confirm it. Sending it again does not send it twice." : null,
            OtherHub = p.Hub != s.Hub || s.Fleet?.Db != p.Database
                ? "It belongs to another hub, so it is not sent again." : null,
            Text = RequestName(s, p),
            Files = ValueList.Of(files.Select(f => Chip(s, f, sending: true))),
            Actions = ValueList.Of(actions),
        };
    }

    /// What the waiting thing is called: a need's title read live off the hub, or the
    /// task the command is for.
    public static string RequestName(StoreState s, PendingRequest p)
    {
        // A plain message is named by its text. A command is named by the need it talks about, by
        // the need it sets to later, or by the task it targets, and that task is looked up only on
        // the hub and database the request belongs to.
        if (p.Command is not { } command)
        {
            return p.Text;
        }
        string? why = p.TalkNeed is { } need
            ? s.CardTitle(p, need)
            : p.LaterNeed is not { } later
                ? p.Hub == s.Hub && s.Fleet is { } fleet && fleet.Db == p.Database
                    ? Activity.AllTasks(fleet, s.EndedTasks).FirstOrDefault(t => t.Id == command.Target)?.Title : null
                : s.CardTitle(p, later);
        return p.LaterNeed is not null ? NeedLater.RequestName(why, p.Text) : CommandWords.Name(command, why);
    }

    /// The search results: agents by name, tasks by title or number.
    public static SearchModel Search(StoreState s, string query, int highlighted, DateTimeOffset now,
        System.Globalization.CultureInfo? culture = null)
    {
        // Agents match by name, and an agent waiting on a request shows that request's title
        // instead of its chat preview, flagged as needing the owner.
        string words = query.Trim();
        var fleet = s.Fleet;
        var compare = (culture ?? System.Globalization.CultureInfo.CurrentCulture).CompareInfo;
        var agents = (fleet?.Agents ?? []).Where(a => words.Length == 0 || s.Names.Matches(a.Name, words, culture))
            .Select(a =>
            {
                var status = s.StatusOf(a.Name, now);
                var (waiting, _) = WaitingRequest(s, a);
                return waiting is null
                    ? new SearchAgentRow(a.Name, s.Names.Label(a.Name), ChatLine.Preview(a.Name, a.Last, fleet!.Tasks, fleet.UiFeatures),
                        MarkLook.Of(s.MarkOf(a.Name), status.MarkState)) { Role = s.Names.Role(a.Name) }
                    : new SearchAgentRow(a.Name, s.Names.Label(a.Name), waiting.Title,
                        MarkLook.Of(s.MarkOf(a.Name), status.MarkState)) { NeedsYou = true, Role = s.Names.Role(a.Name) };
            }).ToList();
        // Tasks are ordered by latest activity, then by newer id.
        var raw = fleet is null ? new List<MobileTaskHead>() : s.AllTasks().OrderByDescending(t => Activity.ActivityTime(t)).ThenByDescending(t => t.Id).ToList();
        // An empty query lists the 20 most recent tasks. Otherwise a task matches when its title
        // contains the words, ignoring case, accents and width, or when its number equals the
        // words with an optional "T-" prefix removed, up to 50 matches. Example: "t-42" finds task
        // 42.
        var matches = words.Length == 0 ? raw.Take(20)
            : raw.Where(t => compare.IndexOf(t.Title, words, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace | System.Globalization.CompareOptions.IgnoreWidth) >= 0
                || t.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == (words.StartsWith("T-", StringComparison.OrdinalIgnoreCase) ? words[2..] : words)).Take(50);
        var tasks = matches.Select(t => new SearchTaskRow(
            t.Id, t.Title, TaskMark.Of(t, fleet!.Holds, s.Names, TaskLimit.Of(fleet, t) is not null, Activity.OutcomeUnknown(fleet, t))
        )).ToList();
        // The highlight is clamped to the combined list. Example: 3 results and a highlight of 7
        // gives 2; no results gives 0.
        int total = agents.Count + tasks.Count;
        return new SearchModel
        {
            Words = words, Agents = ValueList.Of(agents), Tasks = ValueList.Of(tasks),
            Highlighted = total == 0 ? 0 : Math.Clamp(highlighted, 0, total - 1),
        };
    }

    public static FileTile Tile(StoreState s, MessageAttachment file, DateTimeOffset now)
    {
        // A file that failed to load warns and offers a new read only while the hub state is fresh
        // and it is not already being read.
        bool unloaded = s.FilesUnloaded.Contains(file.Id);
        bool fresh = s.IsFresh(now);
        bool reading = s.FilesReading.Contains(file.Id);
        return new FileTile
        {
            File = file, IsPicture = file.IsImage,
            Symbol = file.Symbol,
            Name = file.Name,
            Words = unloaded ? "Not loaded" : MessageAttachment.SizeWords(file.Size, null),
            WordsAreWarning = unloaded && fresh, Reading = reading,
            ShowsReadAgain = unloaded && fresh && !reading, ReadAgainHover = "Read " + file.Name + " again",
            Hover = $"Open {file.Name} ({MessageAttachment.SizeWords(file.Size, null)})",
        };
    }

    public static FileChip Chip(StoreState s, StagedFile file, bool sending = false)
    {
        // A failure message longer than 28 text elements is shortened to "Not sent". Otherwise the
        // words read "Going up…" while uploading, the size once on the hub, or "Waiting". Chips
        // shown in the pending bar offer neither resend nor removal.
        return new FileChip
        {
            File = file, IsPicture = file.Mime.StartsWith("image/", StringComparison.Ordinal),
            Words = file.Failure is { } failure
                ? Characters(failure) > 28 ? "Not sent" : failure
                : s.Uploading.Contains(file.RequestId) ? "Going up…"
                : file.IsOnHub ? MessageAttachment.SizeWords(file.Size, null) : "Waiting",
            WordsAreWarning = file.Failure is not null,
            ShowsSendAgain = !sending && file.Failure is not null,
            SendAgainHover = "Send this file up again", ShowsTakeOut = !sending,
            TakeOutHover = "Take " + file.Name + " out",
        };
    }

    public static string? TaskbarCount(StoreState s)
    {
        // The count is active open needs not set to later by the owner, plus one while the manager
        // warning opens an episode. Zero gives no badge; the number is formatted invariantly so
        // TaskbarWords can parse it back.
        if (s.Fleet is not { } fleet)
        {
            return null;
        }
        var later = s.LaterOnTheirWay();
        int shown = fleet.Needs.Count(n => n.IsActiveOpen(fleet.Time)
            && !later.ContainsKey(n.Id)) + (Notifications.Episode(fleet.ManagerWarning) is null ? 0 : 1);
        return shown == 0 ? null : shown.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// The badge's words: "1 need you", "3 need you". One place for both the number and
    /// the plural, so the forms cannot disagree.
    public static string? TaskbarWords(StoreState s)
    {
        // The count text is parsed back to a number so the wording and the badge come from the
        // same value.
        string? count = TaskbarCount(s);
        return count is null ? null : NeedsWords.Count(int.Parse(count, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// The one need a notice's click means — found only when the notice's context is the
    /// open hub's and the hub still holds the need.
    public static long? NoticeTarget(StoreState s, Notice notice)
    {
        // The need is returned only when the notice's context equals the open hub's context and
        // the fleet still lists the need.
        if (notice.Need is { } need && s.Hub is { } hub && s.Fleet is { } fleet
            && Notifications.Context(hub, fleet.Db) == notice.Context
            && fleet.Needs.Any(n => n.Id == need))
        {
            return need;
        }
        return null;
    }

    /// The connection line as the open page makes it: its settings action is not offered
    /// on the settings pages themselves.
    public static ConnectionLine? Line(StoreState s, DateTimeOffset now, Page page)
    {
        // The line comes back unchanged unless it leads to settings and a settings or add-this-PC
        // page is open. There, a hub still waiting for its first key that refused for lack of a
        // key shows no line at all; otherwise its action is hidden.
        var line = Line(s, now);
        if (line is not { ActionIsSettings: true } || page.Kind is not (PageKind.Settings or PageKind.AddThisPc))
        {
            return line;
        }
        return s.WaitsForItsFirstKey && s.RefusedForNoKey ? null : line with { ShowsAction = false };
    }
}
