namespace Valberix.Core;

// a task as the mobile app sees it: the row plus its activity, the steers
// the person sent, and where it sits in a tree if it sits in one.
public sealed record MobileTaskPage(
    string Db,
    FleetTask Task,
    IReadOnlyList<ProgressNote> Notes,
    IReadOnlyList<TaskHold> Holds,
    IReadOnlyList<TaskOutcome> Outcomes,
    long Cursor,
    IReadOnlyList<TaskPermission>? Permissions = null,
    IReadOnlyList<TaskSteer>? Steers = null,
    IReadOnlyList<MobileTaskHead>? Subtasks = null,
    MobileTaskHead? ParentTask = null);
