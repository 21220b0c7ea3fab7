using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// One pending request in the outbox. Equality compares the list properties by reference, so two
/// records with equal list contents but different list instances are not equal.
/// </summary>
internal sealed record PendingRequestRecord
{
    /// <summary>
    /// Each parameter must keep its property's name, because System.Text.Json matches constructor
    /// parameters to properties by name. The trailing optional values default to null when a caller
    /// or stored record leaves them out.
    /// </summary>
    public PendingRequestRecord(
        string RequestId,
        string Hub,
        string Database,
        long? NeedId,
        long? Choice,
        IReadOnlyList<long>? Choices,
        string? Recipient,
        string? Command,
        long CommandTarget,
        long CommandAttempt,
        string? CommandAction,
        string? ReplacesRequestId,
        IReadOnlyList<long> Attachments,
        string? Statement,
        string? Signature,
        string Text,
        double CreatedAt,
        string Client,
        string? Refusal = null,
        IReadOnlyList<long>? Steps = null,
        bool? StepsWithWords = null,
        double? CommandUntil = null,
        string? ProposalText = null)
    {
        this.RequestId = RequestId;
        this.Hub = Hub;
        this.Database = Database;
        this.NeedId = NeedId;
        this.Choice = Choice;
        this.Choices = Choices;
        this.Recipient = Recipient;
        this.Command = Command;
        this.CommandTarget = CommandTarget;
        this.CommandAttempt = CommandAttempt;
        this.CommandAction = CommandAction;
        this.ReplacesRequestId = ReplacesRequestId;
        this.Attachments = Attachments;
        this.Statement = Statement;
        this.Signature = Signature;
        this.Text = Text;
        this.CreatedAt = CreatedAt;
        this.Client = Client;
        this.Refusal = Refusal;
        this.Steps = Steps;
        this.StepsWithWords = StepsWithWords;
        this.CommandUntil = CommandUntil;
        this.ProposalText = ProposalText;
    }

    public string RequestId { get; init; }
    public string Hub { get; init; }
    public string Database { get; init; }
    public long? NeedId { get; init; }
    public long? Choice { get; init; }
    public IReadOnlyList<long>? Choices { get; init; }
    public string? Recipient { get; init; }
    public string? Command { get; init; }
    public long CommandTarget { get; init; }
    public long CommandAttempt { get; init; }
    public string? CommandAction { get; init; }
    public string? ReplacesRequestId { get; init; }
    public IReadOnlyList<long> Attachments { get; init; }
    public string? Statement { get; init; }
    public string? Signature { get; init; }
    public string Text { get; init; }
    public double CreatedAt { get; init; }
    public string Client { get; init; }
    public string? Refusal { get; init; }
    public IReadOnlyList<long>? Steps { get; init; }
    public bool? StepsWithWords { get; init; }
    public double? CommandUntil { get; init; }
    public string? ProposalText { get; init; }

    /// <summary>
    /// The out parameters must stay in the constructor's order. Many neighbours share a type, such
    /// as the strings, so a reorder would swap values in positional deconstruction without any
    /// compile error.
    /// </summary>
    public void Deconstruct(
        out string RequestId,
        out string Hub,
        out string Database,
        out long? NeedId,
        out long? Choice,
        out IReadOnlyList<long>? Choices,
        out string? Recipient,
        out string? Command,
        out long CommandTarget,
        out long CommandAttempt,
        out string? CommandAction,
        out string? ReplacesRequestId,
        out IReadOnlyList<long> Attachments,
        out string? Statement,
        out string? Signature,
        out string Text,
        out double CreatedAt,
        out string Client,
        out string? Refusal,
        out IReadOnlyList<long>? Steps,
        out bool? StepsWithWords,
        out double? CommandUntil,
        out string? ProposalText)
    {
        RequestId = this.RequestId;
        Hub = this.Hub;
        Database = this.Database;
        NeedId = this.NeedId;
        Choice = this.Choice;
        Choices = this.Choices;
        Recipient = this.Recipient;
        Command = this.Command;
        CommandTarget = this.CommandTarget;
        CommandAttempt = this.CommandAttempt;
        CommandAction = this.CommandAction;
        ReplacesRequestId = this.ReplacesRequestId;
        Attachments = this.Attachments;
        Statement = this.Statement;
        Signature = this.Signature;
        Text = this.Text;
        CreatedAt = this.CreatedAt;
        Client = this.Client;
        Refusal = this.Refusal;
        Steps = this.Steps;
        StepsWithWords = this.StepsWithWords;
        CommandUntil = this.CommandUntil;
        ProposalText = this.ProposalText;
    }
}

/// <summary>
/// A lane groups requests of one Kind. If a lane omits Agent it is null, and if it omits Id it is
/// 0.
/// </summary>
internal sealed record OutboxLaneRecord(
    string Kind,
    IReadOnlyList<PendingRequestRecord> Requests,
    string? Agent = null,
    long Id = 0);

/// <summary>
/// The top-level outbox document. Version tags the layout of the lanes it holds.
/// </summary>
internal sealed record OutboxEnvelopeRecord(
    int Version,
    IReadOnlyList<OutboxLaneRecord> Lanes);

public sealed class OutboxException : Exception
{
    /// <summary>
    /// Says which failure occurred: a request already pending, an invalid record, or a full queue.
    /// </summary>
    public enum Problem
    {
        PendingRequest,
        InvalidRecord,
        QueueFull,
    }

    public OutboxException(Problem kind) : base(kind switch
    {
        Problem.PendingRequest => "A request is already pending.",
        Problem.InvalidRecord => "The saved request is not valid.",
        _ => "The outbox is full.",
    }) => Kind = kind;

    public Problem Kind { get; }
}

/// <summary>One device's durable inbox page - the same work the WebSocket carries.</summary>
public sealed record OutboxEnvelopeResponse(
    IReadOnlyList<MobileOutboxItem> Items,
    string? Complete
);

/// <summary>One outbox add from the HTTP off-ramp - [Id] is the hub-local op
/// the client echoes in its ack, bounded to a safe integer by contract.</summary>
public sealed record MobileOutboxItem(long Id, System.Text.Json.JsonElement Add);

/// <summary>Where the computer believes each of a hub's durable lanes sits, by
/// bounded lane id. [Closed] marks a lane the computer hard-retired for good
/// (the stale-install guard) - one the client has forgotten is not
/// "behind" but permanently [past every op the computer will ever hold], so
/// considering it again strands the device in an eternal
/// nothing-will-ever-send resume.</summary>
public sealed record OutboxPositionResponse(
    IReadOnlyList<LanePosition>? Lanes
);

/// <summary>One position entry: the ack the computer's ledger keeps for a
/// bounded lane id, and whether that lane was hard-retired for good.</summary>
public sealed record LanePosition(
    long Lane,
    long? Crossed,
    bool? Closed
);
