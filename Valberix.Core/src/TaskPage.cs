using System;
using System.Collections.Immutable;

namespace Valberix.Core
{
    /// The text box for guiding a task: its hint and the hover text of Send.
    public sealed record GuidanceModel
    {
        public string Placeholder { get; init; } = "";
        public string SendHover { get; init; } = "";

        /// Whether the instruction, with any quotes attached, may be sent now:
        /// the task must be writable and the message non-empty and at most
        /// 4000 characters.
        public static bool CanSend(StoreState s, DateTimeOffset now, long task, string text)
        {
            // Quotes stored under "task:" plus the id are joined with the typed text before
            // measuring, so they count toward the limit: 3,900 characters of quotes plus 200 typed
            // make 4,100, and the message is refused.
            string composed = ChatQuote.Compose(s.QuotesFor("task:" + task), text);
            // Writability is tested first, so the length matters only when the task can be
            // written. A composed message of length 0 is refused even on a writable task.
            return s.CanWrite(OutboxScope.Task(task), now) && composed.Length > 0 && composed.Length <= 4000;
        }
    }

    /// One labelled fact about the task, optionally naming the agent it came
    /// from and marked as a warning.
    public sealed record Fact(string Label, string Value, string? Agent = null)
    {
        /// <summary>
        /// Declared outside the positional parameters, so it stays false unless set with an
        /// initializer, yet it still takes part in record equality and in the output of
        /// with-expressions.
        /// </summary>
        public bool Warning { get; init; }
    }

    /// Everything the native Task page shows, shaped by StoreView.
    public sealed record TaskPageModel
    {
        /// <summary>
        /// Starts at -1, not 0, until an id is given.
        /// </summary>
        public long Id { get; init; } = -1;
        public string Title { get; init; } = "";
        /// What the person is asked to answer, when the Agent parked for them.
        public string Asks { get; init; } = "";
        /// Why it is parked: a named limit, or "this device is offline".
        public string StalledReason { get; init; } = "";
        /// The limit already met, so "one more instruction" is not the answer.
        public string LimitWords { get; init; } = "";
        public ValueList<NoteRow> Notes { get; init; } = ValueList<NoteRow>.Empty;
        /// The conversation: the opening ask when we have it, every instruction
        /// you sent, and what the Agent reported back. One place to look.
        public ValueList<ThreadRowModel> Thread { get; init; } = ValueList<ThreadRowModel>.Empty;
        /// How many of Thread's rows are offline notes rather than device report.
        public int ThreadTopRows { get; init; }
        /// The heading above the device report.
        public string EarlierWords => "Earlier activity";
        /// Why earlier activity is not shown, when it could not be read.
        public string ActivityError { get; init; } = "";
        /// Banner when this device cannot be reached. "" when it can.
        public string OfflineWords { get; init; } = "";
        /// The latest plan the device reported, as short checklist lines.
        public ValueList<PlanStep> LivePlan { get; init; } = ValueList<PlanStep>.Empty;
        /// Why there is no live plan. "" when LivePlan has entries.
        public string MissingWords { get; init; } = "";
        /// When nothing else here says where the person is waiting, what is.
        public string WaitingLabel { get; init; } = "";
        public string WaitingValue { get; init; } = "";
        /// Who opened the wait, when known, shown under WaitingValue.
        public string WaitingAgent { get; init; } = "";
        /// The Agent's final answer, shown as the finished work rather than as
        /// another line of chatter.
        public ResultModel Result { get; init; } = new();
        /// The agent and model doing this task.
        public string Who { get; init; } = "";
        public ControlsModel Controls { get; init; } = new();
        public GuidanceModel Guidance { get; init; } = new();
        /// The work, one row per fact.
        public ValueList<Fact> Facts { get; init; } = ValueList<Fact>.Empty;
        /// Present only for a subtask: the one card that says which task
        /// opened it, under the title.
        public ParentTaskModel? ParentTask { get; init; }
        public SubtasksModel? Subtasks { get; init; }
        public ChildAgentsModel? ChildAgents { get; init; }
        public ChangedFilesModel? ChangedFiles { get; init; }
    }

    /// One row of device activity rendered for this task.
    public sealed record DeviceLine(string Title, string Detail, string Value);
}
