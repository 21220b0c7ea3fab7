/*
 * Defines immutable records for JSON payloads, several of which nest inside others; most are
 * listed in CoreJson, so its options govern how they are read. Every member has an explicit
 * JsonPropertyName, so renaming a C# member never changes its JSON key. A constructor parameter
 * without a default becomes a required key, while one with a default may be absent and takes that
 * default. Only SendReceipt adds behavior, deriving Refused from its error fields.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Each list is optional and stays null when its key is missing, so readers must handle null, not
/// just an empty list.
/// </summary>
public sealed record KnowledgeFile(
    [property: JsonPropertyName("pages")] IReadOnlyList<KnowledgeFile.Page>? Pages = null,
    [property: JsonPropertyName("preferences")] IReadOnlyList<KnowledgeFile.Preference>? Preferences = null,
    [property: JsonPropertyName("principles")] IReadOnlyList<KnowledgeFile.Principle>? Principles = null)
{
    /// <summary>
    /// PageName is bound to the "page_title" key, not "page_name". SectionStatusBySlug maps section
    /// slugs to status strings exactly as received.
    /// </summary>
    public sealed record Page(
        [property: JsonPropertyName("open_commitments")] IReadOnlyList<string>? OpenCommitments = null,
        [property: JsonPropertyName("page_slug")] string? PageSlug = null,
        [property: JsonPropertyName("page_title")] string? PageName = null,
        [property: JsonPropertyName("script_completed_sections")] IReadOnlyList<string>? ScriptCompletedSections = null,
        [property: JsonPropertyName("section_status_by_section_slug")] IReadOnlyDictionary<string, string>? SectionStatusBySlug = null);
}

/// <summary>
/// All three fields default to null, so an empty JSON object yields a WaitAnswer with no values
/// set.
/// </summary>
public sealed record WaitAnswer(
    [property: JsonPropertyName("answer")] string? Answer = null,
    [property: JsonPropertyName("file_prefix")] string? FilePrefix = null,
    [property: JsonPropertyName("question_path")] string? QuestionPath = null);

/// <summary>
/// Ok has no default, so it is a required key under CoreJson; every other field may be missing.
/// Duplicate defaults to false and AskedSeq and AskedTs to zero, so a zero cannot be told apart
/// from an absent key.
/// </summary>
public sealed record SendReceipt(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("asked_path")] string? AskedPath = null,
    [property: JsonPropertyName("asked_seq")] long AskedSeq = 0,
    [property: JsonPropertyName("asked_ts")] double AskedTs = 0,
    [property: JsonPropertyName("duplicate")] bool Duplicate = false,
    [property: JsonPropertyName("topic_path")] string? TopicPath = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("code")] string? Code = null,
    [property: JsonPropertyName("recognized_paths")] IReadOnlyList<long>? RecognizedPaths = null,
    [property: JsonPropertyName("correlation_time")] double? CorrelationTime = null,
    [property: JsonPropertyName("low_confidence")] bool? LowConfidence = null,
    [property: JsonPropertyName("moved_by")] string? MovedBy = null)
{
    /// <summary>
    /// Refused ignores Ok. It is true whenever Error holds any value, even an empty string.
    /// Otherwise it is true only when Code ordinally equals "writes_not_authorized", so Error null
    /// with Code "WRITES_NOT_AUTHORIZED" gives false.
    /// </summary>
    public bool Refused
    {
        get
        {
            if (Error == null)
            {
                return Code == "writes_not_authorized";
            }

            return true;
        }
    }
}

/// <summary>
/// As in SendReceipt, Ok is a required key while Error and ControlPath are optional.
/// </summary>
public sealed record ControlReceipt(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("control_path")] string? ControlPath = null);

/// <summary>
/// All fields are optional, and Auth and Code are kept as plain strings with no interpretation
/// here.
/// </summary>
public sealed record RefusalBody(
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("auth")] string? Auth = null,
    [property: JsonPropertyName("code")] string? Code = null);

/// <summary>
/// None of the three parameters has a default, so each key must be present, although its value may
/// be null.
/// </summary>
public sealed record PendingRequestRecord(
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("method")] string? Method,
    [property: JsonPropertyName("text")] string? Text);

/// <summary>
/// Same rule as PendingRequestRecord: all three keys are required, but each value may be null.
/// </summary>
public sealed record OutboxLaneRecord(
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("task")] long? Task,
    [property: JsonPropertyName("text")] string? Text);

/// <summary>
/// The action key is required, while attachments may be omitted and then stays null.
/// </summary>
public sealed record OutboxEnvelopeRecord(
    [property: JsonPropertyName("action")] string? Action,
    [property: JsonPropertyName("attachments")] IReadOnlyList<MessageAttachment>? Attachments = null);

/// <summary>
/// The devices key is required, but its value may be null.
/// </summary>
public sealed record MobileDeviceList(
    [property: JsonPropertyName("devices")] IReadOnlyList<MobileEnrollment>? Devices);

/// <summary>
/// Since, Until and ResetKnown have no defaults; Task is optional and null when omitted.
/// </summary>
public sealed record RuntimeLimit(
    [property: JsonPropertyName("since")] double Since,
    [property: JsonPropertyName("until")] double Until,
    [property: JsonPropertyName("reset_known")] bool ResetKnown,
    [property: JsonPropertyName("task")] long? Task = null);

/// <summary>
/// Only Body, Kind and Status lack defaults, so only they must be present. Absent fields take their
/// defaults, notably Attempt 1 and Rows 3 rather than zero. TopicPath is read from the "topic" key.
/// Closing and resolving each carry a long *_at field and a separate double *_ts field, which are
/// stored independently.
/// </summary>
public sealed record OwnerNeed(
    [property: JsonPropertyName("body")] string? Body,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("action")] string? Action = null,
    [property: JsonPropertyName("asked")] IReadOnlyList<NeedAskedQuestion>? Asked = null,
    [property: JsonPropertyName("attempt")] int Attempt = 1,
    [property: JsonPropertyName("audience")] string? Audience = null,
    [property: JsonPropertyName("claude")] bool Claude = false,
    [property: JsonPropertyName("closed_at")] long? ClosedAt = null,
    [property: JsonPropertyName("closed_by")] string? ClosedBy = null,
    [property: JsonPropertyName("closed_reason")] string? ClosedReason = null,
    [property: JsonPropertyName("closed_ts")] double? ClosedTs = null,
    [property: JsonPropertyName("codex")] bool Codex = false,
    [property: JsonPropertyName("device")] string? Device = null,
    [property: JsonPropertyName("error")] bool Error = false,
    [property: JsonPropertyName("id")] string? Id = null,
    [property: JsonPropertyName("new_text")] string? NewText = null,
    [property: JsonPropertyName("old_text")] string? OldText = null,
    [property: JsonPropertyName("pending_proposal")] NeedProposal? PendingProposal = null,
    [property: JsonPropertyName("remaining_tokens")] long? RemainingTokens = null,
    [property: JsonPropertyName("reply")] string? Reply = null,
    [property: JsonPropertyName("reply_bound_control")] bool ReplyBoundControl = false,
    [property: JsonPropertyName("resolved_at")] long? ResolvedAt = null,
    [property: JsonPropertyName("resolved_by")] string? ResolvedBy = null,
    [property: JsonPropertyName("resolved_ts")] double? ResolvedTs = null,
    [property: JsonPropertyName("rows")] int Rows = 3,
    [property: JsonPropertyName("sent")] double? Sent = null,
    [property: JsonPropertyName("task_ref")] string? TaskRef = null,
    [property: JsonPropertyName("tone")] string? Tone = null,
    [property: JsonPropertyName("topic")] string? TopicPath = null);

/// <summary>
/// All three keys are required; AskedSeq is nullable, so a null sequence is accepted but a missing
/// key is not.
/// </summary>
public sealed record NeedAskedQuestion(
    [property: JsonPropertyName("asked_path")] string? AskedPath,
    [property: JsonPropertyName("asked_seq")] long? AskedSeq,
    [property: JsonPropertyName("text")] string? Text);

/// <summary>
/// Changes, ExpiresAt and Sent are all required keys, though each may be null.
/// </summary>
public sealed record NeedProposal(
    [property: JsonPropertyName("changes")] IReadOnlyList<NeedProposalChange>? Changes,
    [property: JsonPropertyName("expires_at")] long? ExpiresAt,
    [property: JsonPropertyName("sent")] NeedProposalSent? Sent);

/// <summary>
/// Every field is optional, and ReplaceLast defaults to false.
/// </summary>
public sealed record NeedProposalChange(
    [property: JsonPropertyName("body")] string? Body = null,
    [property: JsonPropertyName("criteria")] string? Criteria = null,
    [property: JsonPropertyName("kind")] string? Kind = null,
    [property: JsonPropertyName("replace_last")] bool ReplaceLast = false,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("topic_before")] string? TopicBefore = null);

/// <summary>
/// Ok is a required key; Reason and Text are optional.
/// </summary>
public sealed record NeedProposalSent(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("text")] string? Text = null);

/// <summary>
/// The first nine parameters, Active through Title, are required keys. Active must be a JSON
/// boolean, and under strict number handling TaskId must be a real number, not a quoted one. The
/// last four may be omitted. CreatedTs and UpdatedTs come from "created_at_ts" and "updated_at_ts".
/// </summary>
public sealed record MobileTaskHead(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("assignee")] string? Assignee,
    [property: JsonPropertyName("criteria")] string? Criteria,
    [property: JsonPropertyName("needed_slots")] IReadOnlyList<string>? NeededSlots,
    [property: JsonPropertyName("remaining_tokens")] long? RemainingTokens,
    [property: JsonPropertyName("repo")] string? Repo,
    [property: JsonPropertyName("repos")] IReadOnlyList<string>? Repos,
    [property: JsonPropertyName("task_id")] long? TaskId,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("created_at_ts")] double? CreatedTs = null,
    [property: JsonPropertyName("doing")] string? Doing = null,
    [property: JsonPropertyName("path")] string? Path = null,
    [property: JsonPropertyName("updated_at_ts")] double? UpdatedTs = null);
