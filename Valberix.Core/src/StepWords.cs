using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// The task view's own words, so every place the app shows a task's
/// activity says it alike.
/// </summary>
public static class StepWords
{
    public const string ResultUnknown = "Result unknown";
    public const string Thinking = "Thinking";
    public const string NoOutput = "No output reported.";
    public const string ScriptResult = "Script result";

    /// <summary>
    /// Both apps' word for the record that says nothing else: an entry
    /// with no step title and no message. Says that, and nothing about
    /// the record behind it.
    /// </summary>
    public const string Activity = "Activity";

    public const string OpenAgentThread = "Open agent thread";
    public const string RuntimeError = "Runtime error";
    public const string Truncated = "The worker reached its activity record limit.";
    public const string Plan = "Plan";

    /// <summary>
    /// The step list's first heading when the events before it had no
    /// step of their own.
    /// </summary>
    public const string Earlier = "Earlier activity";

    /// <summary>
    /// The task view's step list renders at most this many at once, so a
    /// record of thousands of events stays a list a phone scrolls.
    /// </summary>
    public const int ShownAtOnce = 80;

    /// <summary>
    /// The task view's own word when the network went away between
    /// refreshes: the last record read is still on screen, said so.
    /// </summary>
    public const string Offline = "Offline · last activity";

    /// <summary>
    /// The task view's own word when nothing has been read at all and
    /// the read failed.
    /// </summary>
    public const string Unavailable = "Activity is unavailable. Retrying…";

    /// <summary>
    /// The control that returns from the task view to the task list.
    /// </summary>
    public const string Back = "Back";

    /// <summary>
    /// The link that opens a step's turn thread when its newest event is
    /// the turn's reply rather than a step.
    /// </summary>
    public const string AgentThread = "Agent thread";

    /// <summary>
    /// The task view's own word for an agent turn that is open but has
    /// recorded nothing the view renders yet.
    /// </summary>
    public const string WaitingForAgent = "Waiting for agent activity.";

    /// <summary>
    /// A step's heading where the worker delegated work to another agent
    /// instead of running a tool.
    /// </summary>
    public const string ChildAgents = "Child agents";

    /// <summary>
    /// A step heading for more agents working in the same task thread.
    /// </summary>
    public const string MoreAgents = "More agents in the task thread";

    /// <summary>
    /// A leading word for a run's detail line: the provider used other
    /// reasoning and speed settings.
    /// </summary>
    public const string OtherSettings = "The AI provider used other settings";

    /// <summary>
    /// A run's provider model where no reply reported one.
    /// </summary>
    public const string Automatic = "Automatic";

    /// <summary>
    /// A run's provider thread where the reply carried none.
    /// </summary>
    public const string NotReported = "Not reported";

    /// <summary>
    /// A step that has not started yet, in both words of it: the
    /// status word beside a step and the task's own read of itself.
    /// </summary>
    public const string Waiting = "Waiting";

    /// <summary>
    /// Only exactly one is singular, so every other count is plural: 0 reads "0 steps" and 3 reads
    /// "3 steps".
    /// </summary>
    public static string Count(int steps) => steps == 1 ? "1 step" : $"{steps} steps";

    /// <summary>
    /// Same rule as Count: 1 reads "1 failed", and 0 or 2 read "0 failed" and "2 failed".
    /// </summary>
    public static string Failed(int failed) => failed == 1 ? "1 failed" : $"{failed} failed";

    /// <summary>A step that is still under way, named by which one.</summary>
    public static string Running(int steps) => steps == 1 ? "Running" : $"Step {steps} · Running";

    /// <summary>
    /// The title a tool step shows. The agent's own title shows verbatim,
    /// a command run reads as running tools, and a fleet delegation's
    /// title is the child agent's id, worded for a person.
    /// </summary>
    public static string ToolTitle(string? title) =>
        title is not { } t ? "Tool"
        : t.StartsWith("exec:", StringComparison.Ordinal) ? "Run tools"
        : t.StartsWith("fleet: ", StringComparison.Ordinal) ? AgentBook.Capitalized(t["fleet: ".Length..].Replace('_', ' '))
        : t;

    /// <summary>The attempt a step ran under, where its row says one.</summary>
    public static string Attempt(long attempt) => $"Attempt {attempt}";

    /// <summary>A child agent step's link to the thread it spawned.</summary>
    public static string OpenChild(long attempt) => $"Open child thread · Attempt {attempt}";

    /// <summary>
    /// One of the owner's own guidance lines on the task view's timeline:
    /// which attempt it was guidance on, and how far it has got.
    /// </summary>
    public static string Guidance(TaskSteer steer, long currentAttempt) =>
        $"Guidance · Attempt {steer.Attempt} · {Delivery(steer, currentAttempt)}";

    /// <summary>
    /// A guidance line's delivery: read when the worker saw it, not
    /// delivered once the task has moved to a later attempt without
    /// it, and received while it is still owed to a worker.
    /// </summary>
    public static string Delivery(TaskSteer steer, long currentAttempt) =>
        steer.ReadAt is not null ? "Read"
        : currentAttempt > steer.Attempt ? "Not delivered · task restarted"
        : "Received";

    /// <summary>
    /// A stored reasoning setting, worded for a person.
    /// </summary>
    public static string Reasoning(string level) => level switch
    {
        "xhigh" => "Extra high",
        { Length: > 0 } l => char.ToUpperInvariant(l[0]) + l[1..],
        _ => level,
    };

    /// <summary>
    /// The hub's own reason for a refusal, in words fit to headline a task
    /// view, or null when there is none worth showing: any other failure,
    /// a blank reason, or one of the hub's generic sentences.
    /// </summary>
    public static string? Said(Exception e)
    {
        // Only a hub refusal supplies words here. Any other exception, or a refusal whose words
        // are null, ends as null. Trimming first means a reason made only of spaces counts as
        // blank.
        var said = e is HubException { Kind: HubErrorKind.Refusal } hub ? hub.HubWords?.Trim() : null;
        // The two generic sentences must match exactly after trimming, with case and the final
        // full stop included. Any other wording, even a near copy, is shown as it stands.
        var read = string.IsNullOrEmpty(said) || said is "Unexpected HTTP response." or "The hub gave no reason.";
        return read ? null : said;
    }

    /// <summary>
    /// A tool call's status word. Anything that is not done, failed or
    /// running reads as `Waiting`.
    /// </summary>
    public static string ToolStatus(string status) => status switch
    {
        "completed" => "Done",
        "failed" => "Failed",
        "in_progress" => "Running",
        _ => Waiting,
    };

    /// <summary>
    /// Which glyph a step's tool call gets, from its kind. Answered as
    /// `StepSymbol`, not drawn.
    /// </summary>
    public static StepSymbol Symbol(string kind) => kind switch
    {
        "read" => StepSymbol.Read,
        "search" => StepSymbol.Search,
        "edit" or "move" or "delete" => StepSymbol.Edit,
        "execute" => StepSymbol.Execute,
        "fetch" => StepSymbol.Fetch,
        _ => StepSymbol.Other,
    };

    /// <summary>
    /// An edit's action, worded for a person. Unknown actions print as
    /// a capitalised word of their own.
    /// </summary>
    public static string Action(string action) => action switch
    {
        "add" => "Add",
        "modify" => "Modify",
        "delete" => "Delete",
        "move" => "Move",
        _ => AgentBook.Capitalized(action),
    };

    /// <summary>Lines added, signed: `+3`.</summary>
    public static string Added(long added) => $"+{added}";

    /// <summary>Lines removed, signed the way a diff prints them: `−3`.</summary>
    public static string Removed(long removed) => $"−{removed}";
}
