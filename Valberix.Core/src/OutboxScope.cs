namespace Valberix.Core;

/// <summary>What its record means. The JSON fields it came from are nullable, so this is
/// the one place that decides which shape they must have and on which item.</summary>
public readonly record struct OutboxScope(string Kind, string? Agent = null, long Id = 0)
{
    /// <summary>
    /// A null or empty agent becomes "manager". FromRecord never calls this with an empty agent, so
    /// such a row is rejected and does not turn into "manager".
    /// </summary>
    public static OutboxScope Chat(string agent) => new("chat", string.IsNullOrEmpty(agent) ? "manager" : agent);
    /// <summary>Part of a person's thread, and nothing else: no other item may hold it back.</summary>
    public static OutboxScope Need(long id) => new("need", Id: id);
    /// <summary>Sent with something underway, so seeing it again changes nothing there.</summary>
    public static OutboxScope Task(long id) => new("task", Id: id);
    /// <summary>
    /// Fleet has no agent and Id 0.
    /// </summary>
    public static OutboxScope Fleet => new("fleet");
    /// <summary>
    /// Settings is the same scope as Fleet, and a stored "settings" kind also reads back as Fleet.
    /// </summary>
    public static OutboxScope Settings => Fleet;

    /// <summary>The bytes were read back and their kind is not one this build knows. Constructing
    /// the scope is row interpretation (§ 22), so it throws the only error of its kind; a sender
    /// that must end in Undeliverable catches exactly this, where a storage failure means retry.</summary>
    internal static OutboxScope FromRecord(string kind, string? agent, long id)
        => kind switch
        {
            "chat" when !string.IsNullOrEmpty(agent) => Chat(agent),
            "need" => Need(id),
            "task" => Task(id),
            "fleet" or "settings" => Fleet,
            _ => throw new OutboxException(OutboxException.Problem.InvalidRecord),
        };
}

/// <summary>One thing a person can say back to a task or a person. The strings are the wire's
/// vocabulary, not the dialog's words: the name channel carries the agent's reply through the
/// phone unchanged, so the keyword and the toast must be the same bytes.</summary>
public sealed record OwnerCommand
{
    /// <summary>The need-scoped commands, sent under those keywords: talking to a person is not
    /// something that happens to a task, and holding anything works on its deadline.</summary>
    internal const string TalkKind = "need_clarify";
    /// <summary>
    /// This is the same string as NeedLater.Feature, so a later command's keyword and its required
    /// feature are the same word.
    /// </summary>
    internal const string LaterKind = "need_later";

    /// <summary>
    /// Kind is always "steer", "control", TalkKind or LaterKind, because only the factories below
    /// can set it.
    /// </summary>
    public string Kind { get; }
    public long Target { get; }
    public long Attempt { get; }
    /// <summary>
    /// Commands other than control keep the default Pause, so their ActionName reads "pause".
    /// </summary>
    public TaskControl Action { get; }
    /// <summary>
    /// Only Later sets Until. Every other command keeps 0.
    /// </summary>
    public double Until { get; }

    /// <summary>
    /// Private, so every command comes from one of the four factories. Any argument a factory omits
    /// keeps its default.
    /// </summary>
    private OwnerCommand(string kind, long target, long attempt = 0, TaskControl control = TaskControl.Pause, double until = 0)
    {
        Kind = kind;
        Target = target;
        Attempt = attempt;
        Action = control;
        Until = until;
    }

    /// <summary>
    /// Only Steer carries an attempt. Other commands keep 0, and FromRecord ignores the stored
    /// attempt for them.
    /// </summary>
    public static OwnerCommand Steer(long task, long attempt) => new("steer", task, attempt);
    public static OwnerCommand Control(long task, TaskControl action) => new("control", task, control: action);
    /// <summary>
    /// Talk and Later take a need id, not a task id. Their route, feature and scope all follow from
    /// that.
    /// </summary>
    public static OwnerCommand Talk(long need) => new(TalkKind, need);
    public static OwnerCommand Later(long need, double until) => new(LaterKind, need, until: until);

    /// <summary>The route under /a/1, never a literal at the call site.</summary>
    public string Route => Kind switch
    {
        "steer" => $"ui/tasks/{Target}/steer",
        TalkKind => $"ui/needs/{Target}/talk",
        LaterKind => $"ui/needs/{Target}/later",
        _ => $"ui/tasks/{Target}/control",
    };

    /// <summary>Steering has its own capability word, so talking about a task may come before
    /// the phone's turn to act on it and before firm control.</summary>
    public string RequiredFeature => Kind switch
    {
        "steer" => "task_steering",
        TalkKind => TalkKind,
        LaterKind => NeedLater.Feature,
        _ => "task_controls",
    };

    /// <summary>The words the route's switch accepts, kept here so the phone never varies them.</summary>
    public string ActionName => Action switch
    {
        TaskControl.Pause => "pause",
        TaskControl.Stop => "stop",
        TaskControl.Resume => "resume",
        _ => "resume_check",
    };

    /// <summary>
    /// Steer and control queue under their task's scope. Talk and later queue under their need's
    /// scope, apart from any task.
    /// </summary>
    public OutboxScope OutboxScope => Kind switch
    {
        "steer" or "control" => OutboxScope.Task(Target),
        TalkKind or LaterKind => OutboxScope.Need(Target),
        _ => OutboxScope.Fleet,
    };

    /// <summary>Rebuilds a command from a queued row, rejecting what the sender could never
    /// have given: an unknown kind or control word, or an attempt on a command that has none.
    /// The row's fields are data, so this is interpretation (§ 22) and throws the outbox's own error.</summary>
    internal static OwnerCommand FromRecord(string kind, long target, long attempt, string action, double? until = null)
        => kind switch
        {
            null => null!,
            "steer" => Steer(target, attempt),
            TalkKind => Talk(target),
            // A hold has no honest default: a missing or non-finite moment cannot have been
            // sent, so it is rejected rather than defaulted, and the deadline's arithmetic
            // downstream never sees one.
            LaterKind when until is { } a && double.IsFinite(a) => Later(target, a),
            "control" => Control(target, action switch
            {
                "pause" => TaskControl.Pause,
                "stop" => TaskControl.Stop,
                "resume" => TaskControl.Resume,
                "resume_check" => TaskControl.ResumeCheck,
                _ => throw new OutboxException(OutboxException.Problem.InvalidRecord),
            }),
            _ => throw new OutboxException(OutboxException.Problem.InvalidRecord),
        };
}
