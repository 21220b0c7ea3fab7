using System.Collections.Generic;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>The paired-state snapshot the app reads: whether this device
/// walked the pairing ritual, the hub it joined, the until-now full chat, and
/// the computer's drafted drafts.</summary>
public sealed record MobileSnapshot(
    bool? Paired,
    string? Hub,
    IReadOnlyList<MobileTeamMember>? Agents,
    IReadOnlyList<MobileChatItem>? Chat,
    IReadOnlyList<KnowledgeFile>? Files
);

/// <summary>One page of a hub's full chat, newest-first - the same opaque
/// cursor rule as the work page, sorting by arrival order within the hub.</summary>
public sealed record MobileChatPage(
    IReadOnlyList<MobileChatItem> Chat,
    string? Next
);

/// <summary>One page of the hub's tasks, newest-first, oldest-paged by [Next].</summary>
public sealed record MobileTaskPage(
    IReadOnlyList<MobileTaskHead> Tasks,
    string? Next
);

/// <summary>What the pull hands back when THIS device's key has been enrolled.
/// [Public] is the long-lived per-device routing name the mailer now carries.</summary>
public sealed record MobileEnrollment(string Public);

/// <summary>Who is enrolled - the pairing source's register, nicknames and stamps.</summary>
public sealed record MobileDeviceList(IReadOnlyList<KnowledgeFile>? Files);

/// <summary>
/// None of these parameters has a default, so every key from "fleet" through "truncated" must
/// appear, though any may be null. Keys outside these five are skipped. Number handling is strict,
/// so "fleet" must be a JSON number: "fleet":"7" fails rather than reading 7. The snapshot's
/// "files" and the device list's "files" are both read into this shape.
/// </summary>
public sealed record KnowledgeFile(long? Fleet, string? Path, string? Folder, string? Content, bool? Truncated);

/// <summary>Returned by POST /v1/author (the DEFERRED computer-homes rung):
/// the computer's filled-and-approved draft in the tile's own shape, or a
/// reason it declined.</summary>
public sealed record ComputerAnswer(string? Markdown, string? Unavailable);

/// <summary>What a wait returns: timeout is the ONLY unhappy outcome, and it
/// names the last answer id the caller saw - nothing is ever lost.</summary>
public sealed record WaitAnswer(string? Outcome, string? Answer, string? Task, string? Terminal, string? Last);

/// <summary>What a send hands back: the answer id, and the time the
/// pane has been away - true once a send happened while the human's surface
/// was not watching.</summary>
public sealed record SendReceipt(string? Answer, bool? Away);

/// <summary>What a safety-control POST hands back: the durable clear/resume
/// answer id, plus whether live panes were typed immediately.</summary>
public sealed record ControlReceipt(string? Answer, bool? Typed, string? Mode);

/// <summary>A refused verb's body - e.g. {"error":"read receipt not earned"}.</summary>
public sealed record RefusalBody(string? Error);

/// <summary>A mirrored pending request (the author-bee protocol,
/// v3-PROTOCOL.md §2) - one UI notification across a device's hosts,
/// whether the human typed it or a sensor raised it.</summary>
public sealed record PendingRequestRecord(
    string State,
    string Request,
    string? Correlation,
    long? Task,
    long? Conversation,
    IReadOnlyList<long>? Acceptence,
    string? AcceptenceText,
    string? Question,
    long Sent,
    long Expires,
    string? Created,
    string? Completed,
    IReadOnlyList<long>? Chose,
    string? OpenedAt,
    string? Host,
    string? Agent,
    double Priority,
    string? SensorMethod = null,
    string? Details = null,
    IReadOnlyList<long>? Device = null,
    bool? Multi = null,
    double? On = null,
    string? Check = null
);

/// <summary>One outbox lane's status one source returns over WebSocket or the
/// path-B/C pulls (HA-5). Kept in one shape so consumers treat the two
/// sources identically. A hub the client has left reads [Continue] false and
/// [StopReason] "left" (HA-5 V6).</summary>
public sealed record OutboxLaneRecord(
    long Hub,
    string? HubName,
    string? Held,
    long Pending,
    bool DirectPending,
    string? Blocker,
    string? BlockedAt,
    string? StopReason,
    bool? Continue,
    bool? IOwn,
    string? OwnedByText
);

/// <summary>A lane's oldest envelope, held out of order - WebSocket-only.</summary>
public sealed record OutboxEnvelopeRecord(long Op, byte[] Envelope, int Attempts);

/// <summary>One enrolled computer's announced roster, as its hub announced
/// it. No process ids (HA-5 V10) - the companion maps the live set onto
/// this at its own seam.</summary>
public sealed record MobileAgent(
    long Host,
    long Agent,
    string? HostName,
    string? Name,
    string? Role,
    string? Liveness
);

/// <summary>One open owner need (PROTOCOL-4.md section 6) - a yes/no ask,
/// several questions and/or files to read, collapsed into ONE record. The
/// contract's field set only grows, never drops, renames or retypes. Paper and
/// in-memory it is still shaped as the original grouping: the outbox backing
/// stays byte-identical with the prior client and the durable page
/// carries banked structured answers.
/// Exchange fields ride underneath that shape held; they are minted,
/// validated and retained but nothing produces them yet, so wire bytes and
/// every consumer are unchanged by carrying them. [Question] is a single
/// numeric literal - the contract says never a bare number in Dart;
/// the consuming edge narrows it to the id it echoes in an answer.
/// [Kind] tells an owner ask from a delegated note. Absent fields stay
/// absent on the wire.</summary>
public sealed record OwnerNeed(
    long Id,
    string Title,
    string Why,
    string Todo,
    double Raised,
    string By,
    string? Answer = null,
    double? Answered = null,
    IReadOnlyList<string>? Options = null,
    long? Chosen = null,
    string? Kind = null,
    long? Conversation = null,
    long? Question = null,
    JsonElement? RawSecret = null,
    string? DoorCall = null,
    string? DoorFleet = null,
    string? DoorHost = null,
    string? DoorScript = null,
    string? GithubApp = null,
    long? AddDevice = null,
    string? Details = null,
    IReadOnlyList<NeedAskedQuestion>? AskedQuestions = null,
    bool? Multi = null,
    IReadOnlyList<long>? Chose = null,
    long? ReplacedBy = null,
    string? TeamState = null,
    string? TeamReason = null,
    long? Task = null,
    JsonElement? RawGive = null,
    IReadOnlyList<MessageAttachment>? Pictures = null,
    bool? Clarify = null,
    IReadOnlyList<NeedMessage>? Talk = null,
    bool? Team = null,
    JsonElement? RawSteps = null,
    JsonElement? RawStepsChosen = null,
    string? Recommended = null,
    NeedProposal? Proposal = null,
    double? LaterUntil = null
);

/// <summary>
/// No parameter has a default, so "is", "why", "it", "options" and "chosen" must all appear, even
/// as null. Leaving one out fails the read of the whole owner need that carries this in
/// "asked_questions". OwnerNeed's own fields are different: any field with a default may be left
/// out there.
/// </summary>
public sealed record NeedAskedQuestion(
    string? Is,
    string? Why,
    string? It,
    IReadOnlyList<string>? Options,
    long? Chosen
);

/// <summary>One open owner-revision proposal for a live team report.</summary>
public sealed record NeedProposal(
    long Id,
    long Revision,
    string Markdown,
    string Summary,
    IReadOnlyList<NeedProposalChange>? Changes,
    long? OpenedBy,
    long? OpenedFleet,
    string? OpenedByName,
    string? OpenedFleetName,
    string? Team,
    string? TeamReport,
    double Raised
);

/// <summary>
/// "block" and "headline" may be neither null nor missing, and either fault fails the enclosing
/// NeedProposal and with it the owner need. "after" must be present but may be null.
/// </summary>
public sealed record NeedProposalChange(
    string Block,
    string Headline,
    string? After
);

/// <summary>Receipt that an owner-revision proposal reached the opening
/// fleet and entered its normal approve-or-stay-hub settlement lifecycle.</summary>
public sealed record NeedProposalSent(
    string State,
    long Delivered
);

/// <summary>
/// "id" and "clock" are value types, so a null there fails. "clock" reads 12 as well as 12.5, but
/// strict number handling rejects "12". Nothing here turns the string "at" into "clock" or the
/// other way round. Multi-word names map to snake_case, so the keys are "fleet_agent", "fleet_name"
/// and "fleet_kind". The array form is also registered, so a bare JSON list of heads can be read
/// directly.
/// </summary>
public sealed record MobileTaskHead(
    long Id,
    string? Title,
    string? State,
    long? FleetAgent,
    string? Latest,
    string? At,
    string? Attention,
    string? FleetName,
    string? FleetKind,
    double Clock
);

/// <summary>A confirmed owner message attachment - joins a chat item already
/// committed as record truth. [Size] is byte count (positive bounded, KIP-18),
/// [VideoSeconds] is seconds as a bounded numeric; both are nullable so a
/// missing field is distinct from an invalid one, which the codec refuses.
/// A photo carries validated pixel dimensions; a voice note carries its
/// captured 16-bit PCM sample rate (decodes to a non-empty WAV).</summary>
public sealed record MessageAttachment(
    string Handle,
    string Kind,
    string? Mime = null,
    long? Size = null,
    string? Name = null,
    double? VideoSeconds = null,
    long? Width = null,
    long? Height = null,
    long? SampleRateHz = null
);

/// <summary>One unified-chat item - a chatted message or a reply. [Kind] is
/// "message" or "reply"; [Sender] names the fleet that received the message /
/// the reply authenticated as. [Answer], [Args], [Procedure], and [Refused]
/// carry the sent needs-input leg: each names the
/// scope this message fulfilled - the need the human clicked Send on, or the
/// exact outcome the answerer's program refused - matching the panel's
/// owner.response / tool.denied / program.refused answer ids. [QuestionFor]
/// names the persisted ask a reply answered, carried only when
/// the reply body exactly equals that ask's prompt and owns a captured marker
/// (the generation fence); old replies without it stay
/// interpretations of this sender's newest marker. [Pictures] carries the
/// message's typed photo attachments - their handles first exist when the
/// body is written, so the chat item gets them at delivery.
/// Needs [TaskVisibility] on the paired client:
/// old clients tolerate it and ignore the tag when there is no header.
/// [Injection] is nonnull when the computer delivered this send into a live
/// agent's cockpit; null means held because no path opened, never accepted into a
/// queue. [Delivery] carries the daemon's shared delivery fields
/// - [State] is one of
/// "delivered" / "refused" / "notsent", and an owner message refused because
/// its receiving cockpit is stopped reads "refused" with [Reason]
/// "unavailable", never as held or waiting. Null is honestly unknown yet, not
/// held, and never becomes implicit evidence either way.</summary>
public sealed record MobileChatItem(
    string? Kind,
    string? Body,
    string? Sender,
    double? Time,
    string? Answer = null,
    string? Args = null,
    string? Procedure = null,
    string? Refused = null,
    string? QuestionFor = null,
    IReadOnlyList<MessageAttachment>? Pictures = null,
    IReadOnlyList<MessageAttachment>? Attachments = null,
    string? Injection = null,
    string? Editor = null,
    string? FleetName = null,
    string? Delivery = null,
    string? Reason = null,
    string? Refusal = null,
    string? RefusalFleet = null,
    string? Eyes = null,
    string? Lifecycle = null
);
