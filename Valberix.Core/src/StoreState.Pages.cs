using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Valberix.Core;

/// <summary>
/// The page state the store resets when a hub generation is forgotten, the marks of released
/// answers, and the changes the store makes through the state itself.
/// </summary>
public sealed partial record StoreState
{
    /// <summary>The side a chat preview names when its last message came from the manager.</summary>
    public const string Manager = "manager";

    public string? Brief { get; init; }
    public ValueList<QuestionCard> Questions { get; init; } = ValueList<QuestionCard>.Empty;
    public bool OnTaskPage { get; init; }
    public ValueList<PhaseStep> PhaseSteps { get; init; } = ValueList<PhaseStep>.Empty;
    public string? TaskDoc { get; init; }
    public ValueList<RelatedTask> RelatedTasks { get; init; } = ValueList<RelatedTask>.Empty;
    public ValueList<long> BeforeTasks { get; init; } = ValueList<long>.Empty;
    public ValueList<long> AfterTasks { get; init; } = ValueList<long>.Empty;
    public ValueList<AssistantMessage> Assistant { get; init; } = ValueList<AssistantMessage>.Empty;
    public bool AssistantHasMore { get; init; }
    public string? AssistantCursor { get; init; }
    public bool OutputsHasMore { get; init; }
    public string? OutputsCursor { get; init; }
    public bool OnAnnouncementsPage { get; init; }
    public ValueList<AnnouncementCard> Announcements { get; init; } = ValueList<AnnouncementCard>.Empty;
    public ValueList<RejectionCard> RejectedRequests { get; init; } = ValueList<RejectionCard>.Empty;
    public bool MayBeStale { get; init; }
    public bool EndedLoadingMore { get; init; }
    public ValueList<FileMarker> Files { get; init; } = ValueList<FileMarker>.Empty;
    public string? FilesAgent { get; init; }
    public bool FilesHasMore { get; init; }
    public bool FilesLoadingMore { get; init; }
    public int Reachable { get; init; }
    public ValueList<string> Unreachable { get; init; } = ValueList<string>.Empty;
    public bool TalkWaitsReply { get; init; }

    /// <summary>The task whose activity is being read; null once it came or failed.</summary>
    public MobileTaskHead? LoadingActivity { get; init; }

    /// <summary>The last words a press could not be sent with.</summary>
    public string? Failure { get; init; }

    /// <summary>A press that waited for its need was dropped because another press went first.</summary>
    public bool PressBrowseDropped { get; init; }

    /// <summary>What became of each released answer, by the number of its release.</summary>
    public ImmutableDictionary<long, ReleaseFailure> ReleaseFailures { get; init; } = ImmutableDictionary<long, ReleaseFailure>.Empty;

    /// <summary>The outputs read that set Outputs; the store applies outputs only for its current read.</summary>
    internal long OutputsOperation { get; init; }

    /// <summary>The state database the screens read from.</summary>
    internal ClientStateDB StateDB => ScreenDB;

    /// <summary>Puts one task's page in place.</summary>
    public StoreState With(long task, TaskPageState page) => this with { TaskPages = TaskPages.SetItem(task, page) };

    /// <summary>
    /// The outputs changed by one read, stamped with that read's operation so the store can tell a
    /// superseded read from the current one.
    /// </summary>
    public StoreState WithOutputs(long operation, Func<OutputsState?, OutputsState?> change) =>
        this with { Outputs = change(Outputs), OutputsOperation = operation };

    /// <summary>The words of a press that did not go; the dropped press is settled by them.</summary>
    public StoreState WithMessage(string words) => this with { Failure = words, PressBrowseDropped = false };

    /// <summary>The file no longer counts as uploading.</summary>
    public StoreState WithoutUpload(Guid file) => Uploading.Contains(file) ? this with { Uploading = Uploading.Remove(file) } : this;

    /// <summary>
    /// The words an upload ended with: empty once the file is on the hub, else what went wrong. A file
    /// no longer staged in the composer says nothing.
    /// </summary>
    public string ResolveUpload(string composer, Guid file, UploadedFile result)
    {
        if (!Staged.TryGetValue(composer, out var files) || files.All(f => f.RequestId != file)) return string.Empty;
        return result.Uploaded ? string.Empty : result.Failure ?? "A file did not go up. Send it again, or take it out.";
    }

    /// <summary>Whether the hub takes a later itself, so one whose time has passed can leave the outbox.</summary>
    public bool SelfServiceOffered() => Offers("need_later");

    /// <summary>What the store tells of its outbox repairs.</summary>
    public RepairNotice? Repair { get; init; }
}

/// <summary>A question card of the hub's brief.</summary>
public sealed record QuestionCard;

/// <summary>A message of the hub's assistant.</summary>
public sealed record AssistantMessage;

/// <summary>One step of a task's phase.</summary>
public sealed record PhaseStep;

/// <summary>A task related to the open one.</summary>
public sealed record RelatedTask;

/// <summary>An announcement the hub shows on its page.</summary>
public sealed record AnnouncementCard;

/// <summary>A request the hub refused, shown on its page.</summary>
public sealed record RejectionCard;

/// <summary>A file mark in an agent's file list.</summary>
public sealed record FileMarker;

/// <summary>What became of a released answer: its release number, the need, the answer, whether the owner saw it, and its hold.</summary>
public sealed record ReleaseFailure(long Number, long Need, CardAnswer Answer, bool Seen, long Hold);

/// <summary>How an upload ended: whether the file is on the hub, the attachment it became, or why not.</summary>
public sealed record UploadedFile(bool Uploaded, MessageAttachment? File, string? Failure);

/// <summary>One page of a task's thread events, read backwards from an anchor.</summary>
public sealed record ThreadEvents(IReadOnlyList<TaskEvent> Events, long Cursor, string? Previous);
