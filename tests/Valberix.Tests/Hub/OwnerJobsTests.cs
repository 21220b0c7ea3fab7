/*
 * Exercises the owner's actions end to end through an OwnerStore joined to an in-process hub via
 * HubAtHand, reading the Screens models from the store's state as the pages do. Each test changes
 * the hub's fleet or calls the store, then polls the state with Until until the expected change
 * shows. Hub data is read only under the hub's Gate lock. A clock that skips the answer undo wait
 * lets answers go out at once, and a key store that can be made to fail drives the unlock path in
 * settings.
 */
using System.Text;
using System.Text.Json.Nodes;
using Valberix.Core;
using Valberix.Stubs.Hub;

namespace Valberix.Tests.Hub;

// The owner's jobs of the app, through OwnerStore and the Screens models as the pages join them, against the hub stand-in.
public sealed class OwnerJobsTests
{
    /// <summary>The system clock, but an answer's undo window passes at once.</summary>
    private sealed class QuickUndo : IStoreClock
    {
        public DateTimeOffset Now => DateTimeOffset.UtcNow;
        public double Uptime => SystemClock.Shared.Uptime;
        /// <summary>
        /// Only OwnerStore.AnswerWait is cut to zero; every other delay runs as asked, so retries
        /// and polling keep their timing.
        /// </summary>
        public Task Delay(TimeSpan delay, CancellationToken cancel) =>
            Task.Delay(delay == OwnerStore.AnswerWait ? TimeSpan.Zero : delay, cancel);
    }

    /// <summary>
    /// The record with-expression keeps every other setting as HubAtHand builds it.
    /// </summary>
    private static Task<HubAtHand> Quick() => HubAtHand.StartAsync(settings: s => s with { Clock = new QuickUndo() });

    /// <summary>
    /// A minimal need object in the shape of the hub's needs list; raised takes the hub's own clock
    /// value.
    /// </summary>
    private static JsonObject Need(long id, string by, string title) => new()
    {
        ["id"] = id, ["title"] = title, ["why"] = "", ["todo"] = "", ["raised"] = HubStandIn.Now, ["by"] = by,
    };

    [Fact]
    public async Task TheStoreReadsTheHubAndFollowsItsChanges()
    {
        await using var at = await HubAtHand.StartAsync();
        Assert.Equal(at.Hub.Db, at.Store.State.Fleet!.Db);
        Assert.Contains(at.Store.State.Fleet.Agents, a => a.Name == "writer");

        // A task the hub takes on shows in the store without a refresh: the live route wakes it.
        at.Hub.Change(f => HubStandIn.List(f, "tasks").Add(JsonNode.Parse("""
            {"id": 22, "title": "Check the links", "state": "queued", "owner": "writer", "requester": "manager", "attempt": 1, "created": 1767222200}
            """)));
        // No refresh is called, so the task has to arrive through the store's live route alone.
        await at.Until(s => s.Fleet!.Tasks.Any(t => t.Id == 22));
    }

    [Fact]
    public async Task AnAnswerLeavesTheNeedsAndReachesTheHub()
    {
        await using var at = await Quick();
        var step = Screens.Needs(at.Store.State, 12, null, DateTimeOffset.UtcNow, ScreenContext.Local).AtHand;
        // A draft of only spaces cannot be sent.
        Assert.False(AnswerBoxModel.CanSend(at.Store.State, DateTimeOffset.UtcNow, 12, "  ", 0, wordsOnly: step.Answer.WordsOnly));

        at.Store.SetAnswerDraft(12, "Yes, quote all of it.");
        Assert.True(AnswerBoxModel.CanSend(at.Store.State, DateTimeOffset.UtcNow, 12, at.Store.State.AnswerDrafts[12], 0));
        // The typed answer would wait AnswerWait before going out; QuickUndo makes that wait zero.
        at.Store.Hold(12, CardAnswer.Typed, Page.Needs);
        // The need must both leave the open needs and appear among the answered ones.
        await at.Until(s => s.Fleet!.Needs.All(n => n.Id != 12) && s.Fleet.AnsweredNeeds!.Any(n => n.Id == 12));
        lock (at.Hub.Gate) Assert.Equal("Yes, quote all of it.", (string?)at.Hub.NeedOf(12)!["answer"]);
    }

    [Fact]
    public async Task AMessageWithAQuoteAndAFileReachesTheAgent()
    {
        await using var at = await HubAtHand.StartAsync();
        var bytes = Encoding.UTF8.GetBytes("tier,price\nteam,12\n");
        at.Store.SetDraft("writer", "Use these prices.");
        at.Store.AddQuote("agent:writer", ChatQuote.Make("the new prices", "the table from last week")!);
        // An empty string from AddFileAsync stands for a successful attach.
        Assert.Equal("", await at.Store.AddFileAsync("agent:writer", "prices.txt", bytes, "text/plain"));
        Assert.True(Screens.Chat(at.Store.State, "writer", DateTimeOffset.UtcNow, ScreenContext.Local).Composer.CanSend);

        Assert.Null(await at.Store.SendMessageAsync("writer"));
        JsonNode sent;
        lock (at.Hub.Gate) sent = at.Hub.Chat("writer").Last()!.DeepClone();
        // The quote goes ahead of the draft: a "> " title line, its text, a blank line, then the
        // message.
        Assert.Equal("> the new prices\nthe table from last week\n\nUse these prices.", (string?)sent["text"]);
        // Sending clears both the draft and the quotes for that chat.
        Assert.False(at.Store.State.Drafts.ContainsKey("writer"));
        Assert.Empty(at.Store.State.QuotesFor("agent:writer"));

        at.Store.OpenChat("writer");
        await at.Store.RefreshAsync();
        // The refresh reads the chat back so the attachment can be fetched and compared byte for
        // byte.
        var file = Assert.Single(at.Store.State.Items("writer").Last().Attachments);
        Assert.Equal(bytes, await at.Store.FileAsync(file));
    }

    [Fact]
    public async Task AReportWithWindowsLineEndsKeepsItsTable()
    {
        await using var at = await HubAtHand.StartAsync();
        // The report uses CRLF line ends, and its table must still be parsed as a table.
        at.Hub.Change(_ => at.Hub.Chat("manager").Add(new JsonObject
        {
            ["kind"] = "report", ["ts"] = 1767222300.0, ["id"] = 2, ["text"] = "The prices:\r\n\r\n| tier | price |\r\n|---|---|\r\n| team | 12 |",
        }));
        at.Store.OpenChat("manager");
        await at.Store.RefreshAsync();
        await at.Until(s => s.Items("manager").Any(i => i.Id == "report-2"));
        // The row key is "item-" followed by the item id "report-2".
        var row = Screens.Chat(at.Store.State, "manager", DateTimeOffset.UtcNow, ScreenContext.Local).Rows.Single(r => r.Key == "item-report-2");
        Assert.Equal([MessageBlock.Kinds.Paragraph, MessageBlock.Kinds.Table], row.Blocks.Select(b => b.Kind));
        // Row 0 is the header, so row 1 is the first data row.
        Assert.Equal(["team", "12"], row.Blocks[1].Rows[1]);
    }

    [Fact]
    public async Task GuidanceAndAPauseReachTheTaskAndItsOutputsRead()
    {
        await using var at = await HubAtHand.StartAsync();
        at.Store.OpenTask(21);
        await at.Store.RefreshAsync();
        at.Store.AddQuote("task:21", ChatQuote.Make("Outline done", "keep it short")!);
        at.Store.SetGuidanceDraft(21, "Lead with the date.");
        Assert.True(GuidanceModel.CanSend(at.Store.State, DateTimeOffset.UtcNow, 21, at.Store.State.GuidanceDrafts[21]));
        Assert.Null(await at.Store.GuideAsync(21));
        Assert.Null(await at.Store.ControlAsync(21, TaskControl.Pause));
        // The pause must show as a hold of kind pause, and the guidance as a steer with the quote
        // in front of it.
        await at.Until(s => s.TaskPages.TryGetValue(21, out var page) && page.Holds.Any(h => h.Kind == "pause")
            && page.Steers.Any(t => t.Text == "> Outline done\nkeep it short\n\nLead with the date."));

        await at.Store.ListOutputsAsync();
        var file = Assert.Single(at.Store.State.Outputs!.Files);
        await at.Store.ViewOutputAsync(file);
        Assert.Equal("# Launch\n\nValberix ships on the first of the month.\n", at.Store.State.Outputs!.Opened!.Text);
    }

    [Fact]
    public async Task AFinishedScriptFoldsIntoTheCallItMade()
    {
        await using var at = await HubAtHand.StartAsync();
        JsonNode Event(long id, string type, string call, string status, string? title = null, string? output = null) => new JsonObject
        {
            ["id"] = id, ["attempt"] = 1, ["session"] = "s-20-1", ["seq"] = id, ["ts"] = 1767140000 + id, ["type"] = type,
            ["tool_call_id"] = call, ["status"] = status, ["title"] = title, ["output"] = output,
        };
        // The script and its call start pending; their updates finish them.
        at.Hub.Change(_ =>
        {
            // Events for task 20: the script call (1) and the read call (2) both start pending,
            // and update events 3 and 4 complete them.
            var events = at.Hub.ByTask("events", 20);
            events.Add(Event(1, "tool_call", "script", "pending", title: "exec: price table"));
            events.Add(Event(2, "tool_call", "read", "pending", title: "Read prices.csv"));
            events.Add(Event(3, "tool_call_update", "read", "completed"));
            events.Add(Event(4, "tool_call_update", "script", "completed", output: "Script completed"));
        });
        at.Store.OpenTask(20);
        await at.Store.RefreshAsync();
        // Four events come out as two rows, one per tool call id.
        await at.Until(s => s.TaskPages.TryGetValue(20, out var page) && page.Activity?.Rows.Count == 2);
        // Only the read is shown at the top, with the script attached as its Script, event 1.
        var shown = Assert.Single(at.Store.State.TaskPages[20].Activity!.TopRows);
        Assert.Equal("Read prices.csv", shown.Row.Event.Title);
        Assert.Equal(1, shown.Script?.Event.Id);
    }

    [Fact]
    public async Task ARunningTaskShowsItsEvents()
    {
        await using var at = await HubAtHand.StartAsync();
        // Task 21 is still working; its thread's one event is read all the same.
        at.Store.OpenTask(21);
        await at.Store.RefreshAsync();
        // A cursor of 1 means the thread's single event has been read.
        await at.Until(s => s.TaskPages.TryGetValue(21, out var page) && page.Activity is { Cursor: 1 });
    }

    [Fact]
    public async Task TheBoardAndTheEndedTasksReadFromTheHub()
    {
        await using var at = await HubAtHand.StartAsync();
        await at.Until(s => s.EndedTasks?.Any(t => t.Id == 20) == true);
        // Working lists the card ids in every lane except Done.
        IEnumerable<long> Working() => Screens.Board(at.Store.State, ActivityPeriod.All, null, DateTimeOffset.UtcNow, ScreenContext.Local)
            .Lanes.Where(l => l.Column != ActivityColumn.Done).SelectMany(l => l.Cards).Select(c => c.Id);
        Assert.Contains(21L, Working());

        // The task ends on the hub: it leaves the working lanes and joins the ended tasks.
        at.Hub.Change(_ => at.Hub.TaskOf(21)!["state"] = "completed");
        // Completion on the hub must move task 21 into EndedTasks and out of the working lanes.
        await at.Until(s => s.EndedTasks?.Any(t => t.Id == 21) == true);
        Assert.DoesNotContain(21L, Working());
    }

    /// <summary>A key store whose reads fail while it breaks.</summary>
    private sealed class FlakyKeys : IDeviceKeyStore
    {
        /// <summary>
        /// Writes and removals go to an in-memory store; only Read throws, and only while Breaks is
        /// set.
        /// </summary>
        private readonly MemoryKeyStore kept = new();
        public bool Breaks { get; set; }
        public bool Has => kept.Has;
        public string Read() => Breaks ? throw new IOException("the key file did not open") : kept.Read()!;
        public void Write(string key) => kept.Write(key);
        public void Remove() => kept.Remove();
    }

    [Fact]
    public async Task SettingsUnlocksTakesAnotherHubAndForgetsTheKey()
    {
        var keys = new FlakyKeys { Breaks = true };
        await using var at = await HubAtHand.StartAsync(enroll: false, settings: s => s with { Keys = keys });
        SettingsModel Settings() => Screens.Settings(at.Store.State, "", DateTimeOffset.UtcNow, ScreenContext.Local);
        // Enrolment succeeds, but the key cannot be read back, so settings offer unlock and show
        // the IOException message.
        Assert.Null(await at.Store.EnrollAsync(at.Hub.NewCode()));
        Assert.True(Settings().ShowsUnlock);
        Assert.Equal("the key file did not open", Settings().KeyDetail);

        // Settings' unlock: the same hub again takes the key up, and the hub is read.
        keys.Breaks = false;
        // Connecting again to the same hub acts as the unlock once reads work.
        Assert.Null(await at.Store.ConnectAsync(at.Hub.Address.ToString()));
        await at.Until(s => s.Fleet is not null);
        Assert.False(Settings().ShowsUnlock);

        using var other = HubStandIn.Start();
        Assert.Null(await at.Store.ConnectAsync(other.Address.ToString()));
        // The chosen hub is saved to hub.json in the store's folder.
        Assert.Contains(other.Address.ToString(), File.ReadAllText(Path.Combine(at.Settings.Folder, "hub.json")));

        // A null from ForgetKey goes with the key being removed and shown as None; a later connect
        // is then refused for having no key.
        Assert.Null(at.Store.ForgetKey());
        Assert.False(keys.Has);
        Assert.Equal("None", Settings().KeyWords);
        Assert.Null(await at.Store.ConnectAsync(at.Hub.Address.ToString()));
        await at.Until(s => s.RefusedForNoKey);
    }

    [Fact]
    public async Task AWriteTheHubRefusesWaitsAndADiscardedOneNeverGoes()
    {
        await using var at = await Quick();
        // A 500 makes the send return non-null and keeps the message queued.
        at.Hub.RefuseWrites = 500;
        Assert.NotNull(await at.Store.SendMessageAsync("manager", "Ship it on the 1st."));
        var unsure = Assert.Single(at.Store.State.OutboxRequests);

        // An answer the hub refuses outright stays, refused; a press on its need waits behind it.
        at.Hub.RefuseWrites = 503;
        at.Store.SetAnswerDraft(11, "The 15th, if the prices are ready.");
        at.Store.Hold(11, CardAnswer.Typed, Page.Needs);
        // A 503 leaves a refusal recorded on the request, and need 11 no longer shows an answer
        // held on it.
        await at.Until(s => s.OutboxRequests.Any(r => r.NeedId == 11 && r.Refusal is not null) && s.AnswerHeldOn(11) is null);
        var refused = at.Store.State.OutboxRequests.Single(r => r.NeedId == 11);
        at.Store.Hold(11, CardAnswer.Option(0), Page.Needs);
        // A second press on need 11, with the first option, waits while the refused answer is
        // still queued.
        Assert.True(at.Store.State.WaitingPresses.ContainsKey(11));

        at.Hub.RefuseWrites = null;
        await at.Store.RetryAsync(unsure.RequestId);
        // Discarding the refused answer lets the waiting option press go, so need 11 ends with the
        // first option's answer.
        at.Store.DiscardRefused(refused.RequestId);
        await at.Until(s => !s.OutboxRequests.Any() && s.Fleet!.Needs.All(n => n.Id != 11));
        lock (at.Hub.Gate)
        {
            // The retried message reaches the hub's chat exactly once.
            Assert.Single(at.Hub.Chat("manager"), i => (string?)i!["text"] == "Ship it on the 1st.");
            Assert.Equal("The 1st", (string?)at.Hub.NeedOf(11)!["answer"]);
        }
    }

    [Fact]
    public async Task ANewNeedGivesOneNoticeAndRaisesTheCount()
    {
        await using var at = await HubAtHand.StartAsync();
        var notices = new List<Notice>();
        // The handler and the assertions share the list under a lock.
        at.Store.Notified += (_, due) => { lock (notices) notices.AddRange(due); };
        var before = Screens.TaskbarCount(at.Store.State);

        at.Hub.Change(f => HubStandIn.List(f, "needs").Add(Need(13, "manager", "May the writer publish?")));
        await at.Until(s => s.Fleet!.Needs.Any(n => n.Id == 13));
        // The extra refresh checks that reading the same need again gives no second notice.
        await at.Store.RefreshAsync();
        lock (notices) Assert.Equal(13, Assert.Single(notices).Need);
        // The taskbar count is text, and it must rise by exactly one.
        Assert.Equal((int.Parse(before!) + 1).ToString(), Screens.TaskbarCount(at.Store.State));
    }

    [Fact]
    public async Task TheSearchFindsAnAgentAndATask()
    {
        await using var at = await HubAtHand.StartAsync();
        // The one partial query must find a single agent and a single task.
        var found = Screens.Search(at.Store.State, "writ", 0, DateTimeOffset.UtcNow);
        Assert.Equal("writer", Assert.Single(found.Agents).Name);
        Assert.Equal(21, Assert.Single(found.Tasks).Id);
    }

    [Fact]
    public async Task AddThisPcTakesTheHubItsCodeNames()
    {
        Assert.True(Environment.GetEnvironmentVariable("VALBERIX_TEST_NETNS") == "1", "VALBERIX_TEST_NETNS is not set: run the tests " +
            "through .ci/run, whose network namespace holds the tailnet's addresses (a code names a hub in 100.64.0.0/10 at 8765).");
        await using var at = await HubAtHand.StartAsync(HubStandIn.Start("100.64.10.10", PairingCode.Port), connect: false);
        var whole = PairingCode.Shown(at.Hub.Address.ToString(), at.Hub.NewCode());
        // XOR with 1 swaps the last letter for its neighbour in the alphabet, which breaks the
        // check; EnrollAsync then returns PairingCode.CodeWords and takes no hub.
        var mistyped = whole[..^1] + PairingCode.Alphabet[PairingCode.Alphabet.IndexOf(whole[^1]) ^ 1];
        Assert.Equal(PairingCode.CodeWords, await at.Store.EnrollAsync(mistyped));
        Assert.Null(at.Store.State.Hub);

        // The thirteen letters name the hub: the store takes it, enrols there and keeps the key.
        Assert.Null(await at.Store.EnrollAsync(whole));
        Assert.Equal(at.Hub.Address, at.Store.State.Hub);
        await at.Until(s => s.Fleet is not null);
        var key = at.Keys.Read();
        // The device key the store kept must be among the devices the hub recorded.
        lock (at.Hub.Gate) Assert.Contains(HubStandIn.List(at.Hub.Fleet, "devices"), d => (string?)d!["key"] == key);

        // With the hub known, the eight letters of a new code do; a code the hub never gave does not.
        Assert.Null(await at.Store.EnrollAsync(at.Hub.NewCode()));
        // A second enrolment replaces the stored key.
        Assert.NotEqual(key, at.Keys.Read());
        Assert.Equal(HubException.CodeDidNotWork, await at.Store.EnrollAsync("ABCD-EFGH"));
    }
}
