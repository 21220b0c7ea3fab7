using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

// The bridge's wire contract (docs/protocol.md). Requests are JSON objects
// carrying an "op"; responses echo "op" and are either {"op": ..., "ok": ...}
// or {"op": ..., "error": {"code": "<code>", "message": "<text>"}}. Codes:
// "bad_request", "unknown_op", "not_found", "not_done". Timestamps are Unix
// epoch seconds (UTC); status is "running", "done", or "failed".

/// <summary>A projected, mobile-safe view of one task (the <c>snapshot</c> projection).</summary>
public sealed record MobileTaskHead(
    string Id, string Status, string Title, double Started, double? Ended,
    string? Result, string? Error, bool Unread,
    string? Mode = null, string? AwaitingChoiceRequestId = null,
    string? AskingQuestionRequestId = null, bool Interruptible = false);

/// <summary>One agent as the mobile app sees it — id, name, and presence only.</summary>
public sealed record MobileAgent(string Id, string Name, string Presence);

/// <summary>The snapshot: agents and the R2 task heads (a bounded deque).</summary>
public sealed record MobileSnapshot(
    MobileAgent[] Agents, MobileTaskHead[] Tasks, string? TruncatedBefore = null)
{
    /// <summary>
    /// Matches the "op" that responses echo, which is how a reply is tied to this shape.
    /// </summary>
    public const string Op = "snapshot";
    /// <summary>
    /// Only null means the deque still held every head. Any other value marks that older heads were
    /// dropped before it.
    /// </summary>
    public bool IsTruncated => TruncatedBefore != null;
}

/// <summary>One message on a conversation, mobile-safe.</summary>
public sealed record MobileChatItem(
    string EventId, string RequestId, double Timestamp, bool Mine, string Text,
    MessageAttachment[]? Attachments = null, string? ReplacesClientRequestId = null);

/// <summary>One conversation page from <c>chat_messages</c>.</summary>
public sealed record MobileChatPage(
    string Cursor, MobileChatItem[] Items, bool Complete)
{
    /// <summary>
    /// The "op" echoed on a conversation page response.
    /// </summary>
    public const string Op = "chat_messages";
}

/// <summary>A new message for inline composer feedback.</summary>
public sealed record SendReceipt(
    bool Ok, string RequestId, long EventId, double Created, bool Replayed, string Client,
    string? Recipient = null, string? ReplacesRequestId = null, IReadOnlyList<long>? Attachments = null,
    double? ReadAt = null, bool? Edited = null, string? MessageRequestId = null);

/// <summary>An attachment answerer's terminal result.</summary>
public sealed record ControlReceipt(
    bool Ok, string RequestId, string Control, double Created, bool Replayed,
    string? TaskId = null);

/// <summary>One round's worth of task events, mobile-safe.</summary>
public sealed record MobileTaskPage(
    MobileTaskHead Task, TaskEvent[] Events, string? Cursor, bool Complete)
{
    /// <summary>
    /// The "op" echoed on a task event page response.
    /// </summary>
    public const string Op = "task_events";
}

/// <summary>The§C2 refusal body. Non-2xx responses are this shape, nothing more.</summary>
public sealed record RefusalBody(
    string Code, string Message, double RetryAfterSec = 0, int ClockSkewMs = 0);

/// <summary>A protocol-visible anchored decision question saved from one proposed need step.</summary>
public sealed record NeedAskedQuestion(string QuestionId, string Summary);

/// <summary>A deterministic proposed change to one Need step, without interpretation metadata.</summary>
public sealed record NeedProposalChange(
    string Kind, string NeedNodeId, string StepId, string[] ProposedConstraints,
    NeedAskedQuestion? AskedQuestion = null);

/// <summary>One deterministic proposed Need update proposal.</summary>
public sealed record NeedProposal(
    string ProposalId, string BaseRevisionEtag, NeedProposalChange[] Changes);

/// <summary>A sent Need update proposal and its required next client action.</summary>
public sealed record NeedProposalSent(
    string MessageRequestId, double Created, string SourceDraftId, NeedProposal Proposal,
    string RequiredNextClientAction);

/// <summary>A local-only pending HTTP request row. Never project this row to another device.</summary>
public sealed record PendingRequestRecord(
    string HubId, string RequestId, string OperationKind, byte[] CanonicalBody,
    string? DraftId = null);

/// <summary>A local-only per-hub transport lane merely to reject concurrent drains.</summary>
public sealed record OutboxLaneRecord(string HubId, bool Draining);

/// <summary>A local-only protocol activity marker.</summary>
public sealed record OutboxEnvelopeRecord(string HubId, string RequestId);

/// <summary>Local drafted mutation kinds. Never project these to another device.</summary>
public static class DraftMutationKinds
{
    /// <summary>
    /// Each kind reuses the PendingRequestKinds string, so a drafted mutation and its pending
    /// outbox row carry the same operation kind, and changing one side changes both. These are
    /// const, so their values are copied into callers when those callers are compiled.
    /// </summary>
    public const string StartTask = PendingRequestKinds.StartTask;
    public const string Ack = PendingRequestKinds.Ack;
    public const string AnswerQuestion = PendingRequestKinds.AnswerQuestion;
    public const string ApproveChoice = PendingRequestKinds.ApproveChoice;
    public const string OverrideChoice = PendingRequestKinds.OverrideChoice;
    public const string InterruptTask = PendingRequestKinds.InterruptTask;
    public const string SendMessage = PendingRequestKinds.SendMessage;
    public const string UpdateMessage = PendingRequestKinds.UpdateMessage;
    public const string NeedProposal = PendingRequestKinds.NeedProposal;

    /// <summary>
    /// This set must list every constant above. A kind that is declared but left out here makes
    /// IsKnown reject it. The default string comparer is ordinal, so matching is case-sensitive.
    /// </summary>
    static readonly HashSet<string> Known = [
        StartTask,
        Ack,
        AnswerQuestion,
        ApproveChoice,
        OverrideChoice,
        InterruptTask,
        SendMessage,
        UpdateMessage,
        NeedProposal];

    /// <summary>
    /// A null kind returns false before reaching the set, so a missing or unread kind counts as
    /// unknown.
    /// </summary>
    public static bool IsKnown(string? kind) => kind != null && Known.Contains(kind);
}

/// <summary>A local-only device record. Private keys are secrets and are never projected.</summary>
public sealed record MobileEnrollment(
    string DeviceId, string PublicKey, string PrivateKey, string Name, double Enrolled);

/// <summary>Local mailbox-file knowledge. Owning mailbox_id travels only with the transfer request.</summary>
public sealed record KnowledgeFile(string RemoteId, string LocalId, string Name, double LastSeen);

/// <summary>Local one-wait receipt store. Bound contents never replay.</summary>
public sealed record WaitAnswer(
    string WaitId, string Action, string Q, string? Files, double At);

/// <summary>Non-secret device presentation metadata for the local device list.</summary>
public sealed record MobileDeviceList(string DeviceId, string Name, string PublicKey)
{
    /// <summary>
    /// The "op" for the device list, although the record itself is only shown locally.
    /// </summary>
    public const string Op = "devices";
}

/// <summary>Local display-state stores. Persisted, never sent.</summary>
public sealed record KeptSnapshot(ImmutableDictionary<string, ImmutableArray<string>> RoleNames, ImmutableDictionary<string, ImmutableArray<MobileTaskHead>> TaskHeads);
/// <summary>
/// Dictionary keys are written exactly as given. The snake_case policy on the context renames
/// property names only, never keys, so role keys round-trip unchanged.
/// </summary>
public sealed record KeptChats(ImmutableDictionary<string, ImmutableArray<MobileChatItem>> PerRole);
public sealed record KeptSeen(ImmutableDictionary<string, ImmutableArray<string>> PerRole);
/// <summary>
/// Drafts are grouped per role, while proposal drafts sit in a separate map with their own keys.
/// </summary>
public sealed record KeptDrafts(ImmutableDictionary<string, ImmutableArray<ChatAction>> PerRole, ImmutableDictionary<string, ProposalDraftState> Proposals);
public sealed record KeptHub(string Seed, string Account, string SipUri);
/// <summary>Local-only recipient-confirmation cache for work accepted from the Mac: keyed by current-hub device id; no secret.</summary>
public sealed record ComputerAnswer(string Account, string? PreferenceHash, string HubId);
/// <summary>
/// Unlike byte[], an ImmutableArray&lt;byte&gt; is written as a JSON array of numbers rather than a
/// base64 string, so staged files grow several times over when persisted.
/// </summary>
public sealed record KeptStaged(ImmutableDictionary<string, ImmutableArray<byte>> Files);
/// <summary>
/// For each key, a list of rows, each row being its own list of strings.
/// </summary>
public sealed record KeptLedger(ImmutableDictionary<string, ImmutableArray<ImmutableArray<string>>> Entries);
public sealed record KeptLeftHubs(ImmutableArray<string> Seeds);

/// <summary>Display-only reading locations keyed by the same event id used for replacement and deduplication; no ciphertext, signature, decryption, or verification semantic.</summary>
public sealed record KeptEndedBlock(string EventId, EndedReading Reading);

/// <summary>The one compiled trusted-generator JSON context for this assembly.</summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    NumberHandling = JsonNumberHandling.Strict,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(MobileSnapshot))]
[JsonSerializable(typeof(MobileChatPage))]
[JsonSerializable(typeof(MobileTaskPage))]
[JsonSerializable(typeof(MobileEnrollment))]
[JsonSerializable(typeof(MobileDeviceList))]
[JsonSerializable(typeof(KnowledgeFile))]
[JsonSerializable(typeof(WaitAnswer))]
[JsonSerializable(typeof(SendReceipt))]
[JsonSerializable(typeof(ControlReceipt))]
[JsonSerializable(typeof(RefusalBody))]
[JsonSerializable(typeof(PendingRequestRecord))]
[JsonSerializable(typeof(OutboxLaneRecord))]
[JsonSerializable(typeof(OutboxEnvelopeRecord))]
[JsonSerializable(typeof(MobileAgent))]
[JsonSerializable(typeof(OwnerNeed))]
[JsonSerializable(typeof(OwnerNeed[]))]
[JsonSerializable(typeof(NeedAskedQuestion))]
[JsonSerializable(typeof(NeedProposal))]
[JsonSerializable(typeof(NeedProposalChange))]
[JsonSerializable(typeof(NeedProposalSent))]
[JsonSerializable(typeof(MobileTaskHead))]
[JsonSerializable(typeof(MobileTaskHead[]))]
[JsonSerializable(typeof(MobileChatItem))]
[JsonSerializable(typeof(MessageAttachment))]
[JsonSerializable(typeof(KeptSnapshot))]
[JsonSerializable(typeof(KeptChats))]
[JsonSerializable(typeof(KeptSeen))]
[JsonSerializable(typeof(KeptDrafts))]
[JsonSerializable(typeof(KeptHub))]
[JsonSerializable(typeof(ComputerAnswer))]
[JsonSerializable(typeof(KeptStaged))]
[JsonSerializable(typeof(KeptLedger))]
[JsonSerializable(typeof(KeptLeftHubs))]
[JsonSerializable(typeof(TaskEventPage))]
[JsonSerializable(typeof(EndedReading))]
[JsonSerializable(typeof(EndedBlockList))]
[JsonSerializable(typeof(EndedBlock))]
[JsonSerializable(typeof(KeptEndedBlock))]
[JsonSerializable(typeof(TaskPermission))]
internal sealed partial class CoreJson : JsonSerializerContext;
