/*
 * Models one owner request queued for sending to a hub: an answer or message tied to a need or
 * chat, or an owner command aimed at a target. New keeps only one answer form and drops fields
 * that do not fit it. Body turns the surviving fields into JSON. The two IsConfirmedBy overloads
 * check a hub receipt against what was sent. ToRecord and FromRecord convert to and from a stored
 * record, and FromRecord reapplies some of New's rules on load. SameRequest compares two instances
 * field by field, including whether each list is null or empty.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// Record equality compares the list properties by reference, so SameRequest does the element-wise
/// comparison instead.
/// </summary>
public sealed record PendingRequest
{
    public Guid RequestId { get; init; }
    public Uri Hub { get; init; }
    public string Database { get; init; } = "";
    public long? NeedId { get; init; }
    public long? Choice { get; init; }
    public string? ProposalText { get; init; }
    public IReadOnlyList<long>? Choices { get; init; }
    public IReadOnlyList<long>? Steps { get; init; }
    public bool StepsWithWords { get; init; }
    public string? Recipient { get; init; }
    public OwnerCommand? Command { get; init; }
    public string? ReplacesRequestId { get; init; }
    public IReadOnlyList<long> Attachments { get; init; } = [];
    public string? Statement { get; init; }
    public string? Signature { get; init; }
    public string Text { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public string Client { get; init; } = "";
    public string? Refusal { get; init; }

    public static PendingRequest New(
        Uri hub, string database, string client, string text,
        long? needId = null, long? choice = null, IEnumerable<long>? choices = null,
        string? recipient = null, string? replacesRequestId = null,
        OwnerCommand? command = null,
        IEnumerable<long>? attachments = null,
        string? statement = null, string? signature = null,
        IEnumerable<long>? steps = null, bool stepsWithWords = false,
        string? proposalText = null)
    {
        // Choice survives only for a plain need answer, with no command and NeedId set; with a
        // command or no need it becomes null.
        long? normChoice = command is null && needId is not null ? choice : null;
        // Choices is used only when no single Choice survived; it is deduplicated and sorted, so
        // [5, 2, 5] becomes [2, 5].
        long[]? normChoices = command is null && needId is not null && normChoice is null && choices is not null
            ? choices.Distinct().Order().ToArray() : null;
        // Steps is used only when neither choice form survived, and keeps the caller's order,
        // unlike Choices.
        long[]? normSteps = command is null && needId is not null && normChoice is null && normChoices is null
            ? steps?.ToArray() : null;
        // An empty step list collapses to null so it does not count as a step answer.
        var stepSequence = normSteps is { Length: > 0 } ? normSteps : null;

        // ProposalText is kept only with Choice 0 and non-empty text. Statement and Signature are
        // kept only as a pair on a need answer without a command. StepsWithWords is true only when
        // steps exist, and a command clears NeedId.
        return new PendingRequest
        {
            RequestId = Guid.NewGuid(),
            Hub = hub,
            Database = database,
            Client = client,
            NeedId = command is null ? needId : null,
            Choice = normChoice,
            ProposalText = normChoice is 0 && proposalText is { Length: > 0 }
                ? proposalText : null,
            Choices = normChoices,
            Steps = stepSequence,
            StepsWithWords = stepSequence is not null && stepsWithWords,
            Recipient = recipient,
            Command = command,
            ReplacesRequestId = replacesRequestId,
            Attachments = attachments?.ToArray() ?? [],
            Statement = command is null && needId is not null && signature is not null
                ? statement : null,
            Signature = command is null && needId is not null && statement is not null
                ? signature : null,
            Text = text,
            CreatedAt = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// The "D" format gives lowercase hyphenated hex, which the receipt comparisons below rely on.
    /// </summary>
    public string RequestIdText => RequestId.ToString("D");

    /// <summary>
    /// True when the answer is free text: a need answer with no choice form, or a step answer
    /// flagged to carry words.
    /// </summary>
    public bool AnswersInWords => NeedId is not null && Command is null &&
        Choice is null && Choices is null &&
        (Steps is null || StepsWithWords);

    public long? TalkNeed => Command is { Kind: "need_clarify" } c ? c.Target : null;

    public long? LaterNeed => Command is { Kind: "need_later" } c ? c.Target : null;
    /// <summary>
    /// The command's own scope wins, then the need, then a chat whose recipient falls back to
    /// "manager" when null or empty.
    /// </summary>
    public OutboxScope Scope => Command?.OutboxScope ?? (NeedId is { } need
        ? OutboxScope.Need(need)
        : OutboxScope.Chat(string.IsNullOrEmpty(Recipient) ? "manager" : Recipient));

    /// <summary>
    /// Commands supply their own route; otherwise need answers and chat messages get different UI
    /// routes.
    /// </summary>
    public string Route => Command?.Route ??
        (NeedId is { } need ? $"ui/needs/{need}" : "ui/messages");

    public byte[] Body()
    {
        // An ordinal-sorted dictionary fixes the key order, so the same request always serializes
        // to the same bytes.
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["request_id"] = RequestIdText,
            ["db"] = Database,
        };

        switch (Command)
        {
            // Steer needs a positive target and attempt and normalized text of 1 to 4000
            // characters; anything else is treated as an invalid record.
            case { Kind: "steer" } c:
                string brief = NormalizedOwnerText(Text);
                if (c.Target <= 0 || c.Attempt <= 0 || brief.Length is 0 or > 4000)
                    throw new OutboxException(OutboxException.Problem.InvalidRecord);
                fields["text"] = brief;
                fields["expected_attempt"] = c.Attempt;
                break;
            case { Kind: "need_clarify" } c:
                string question = NormalizedOwnerText(Text);
                // Length here is measured by NeedClarify.Length against NeedClarify.Most, not by
                // string length.
                if (c.Target <= 0 || question.Length == 0 ||
                    NeedClarify.Length(question) > NeedClarify.Most)
                    throw new OutboxException(OutboxException.Problem.InvalidRecord);
                fields["text"] = question;
                break;
            case { Kind: "need_later" } c:
                // Until must be finite and positive; NaN and infinities fail IsFinite.
                if (c.Target <= 0 || !double.IsFinite(c.Until) || c.Until <= 0)
                    throw new OutboxException(OutboxException.Problem.InvalidRecord);
                fields["until"] = c.Until;
                break;
            // Any other command kind sends its action name and the raw, unnormalized Text as the
            // note.
            case { } c:
                fields["action"] = c.ActionName;
                fields["note"] = Text;
                break;
            // Reached only without a command; the branch order matches New's priority: single
            // choice, then choices, then steps, then free text.
            default:
                if (Choice is { } chosen && NeedId is not null)
                {
                    fields["choice"] = chosen;
                    if (chosen == 0 && ProposalText is { Length: > 0 })
                        fields["proposal_text"] = ProposalText;
                }
                else if (Choices is not null && NeedId is not null)
                    fields["choices"] = Choices;
                else if (Steps is not null && NeedId is not null)
                {
                    fields["steps"] = Steps;
                    if (StepsWithWords)
                        fields["answer"] = Text;
                }
                else
                    fields[NeedId is null ? "text" : "answer"] = Text;

                if (Recipient is not null) fields["recipient"] = Recipient;

                if (ReplacesRequestId is not null)
                    fields["replaces_request_id"] = ReplacesRequestId;

                if (Attachments.Count > 0) fields["attachments"] = Attachments;

                // The statement and signature go out together only on a need answer.
                if (Statement is not null && Signature is not null && NeedId is not null)
                {
                    fields["statement"] = Statement;
                    fields["signature"] = Signature;
                }
                break;
        }

        return Write(fields);
    }

    public bool IsConfirmedBy(SendReceipt receipt)
    {
        // The request id is compared case-insensitively here, and the client must match exactly.
        if (!(receipt.Ok &&
            string.Equals(receipt.RequestId, RequestIdText, StringComparison.OrdinalIgnoreCase) &&
            receipt.Client == Client))
            return false;

        // The recipient matters only for chat messages; a null on either side is read as
        // "manager".
        bool sameRecipient = NeedId is not null ||
            (receipt.Recipient ?? "manager") == (Recipient ?? "manager");

        // Attachments must match in order, and a receipt without the list counts as empty.
        return sameRecipient &&
            receipt.ReplacesRequestId == ReplacesRequestId &&
            (receipt.Attachments ?? []).SequenceEqual(Attachments);
    }

    public bool IsConfirmedBy(ControlReceipt receipt)
    {
        // The receipt id is lowercased and compared exactly with RequestIdText, which is already
        // lowercase. A request without a command never matches a control receipt.
        if (!(receipt.Ok &&
              receipt.RequestId.ToLowerInvariant() == RequestIdText &&
              receipt.Client == Client) ||
            Command is not { } command)
            return false;

        switch (command.Kind)
        {
            case "steer":
                // A steer counts only when the applied payload is valid and echoes the target,
                // attempt, client and request id. Its text must also equal the normalized text
                // that Body sent.
                if (receipt.Steer is not { IsValid: true } applied ||
                    applied.Task != command.Target ||
                    applied.Attempt != command.Attempt ||
                    applied.Client != Client ||
                    applied.RequestId.ToLowerInvariant() != RequestIdText)
                    return false;
                return applied.Text == NormalizedOwnerText(Text);

            case "need_clarify":
                // A clarification is confirmed once the receipt names the need and its talk holds
                // at least one owner message.
                return receipt.Need == command.Target &&
                    (receipt.Talk ?? []).Any(m => m.FromOwner);

            case "need_later":
                return receipt.Need == command.Target;
        }

        // The remaining commands need a hold on the same task with a positive id.
        if (receipt.Hold is not { } hold ||
            hold.Task != command.Target || hold.Id <= 0)
            return false;

        // Resume and ResumeCheck count only once the hold is released. Other actions need a matching
        // or "stop" hold kind, or an explicit false ChangedFlag (null does not count), and a
        // pending or stopped state.
        return command.Action switch
        {
            TaskControl.Resume or TaskControl.ResumeCheck =>
                hold.State == "released",
            _ => (hold.Kind == command.ActionName || hold.Kind == "stop"
                    || receipt.ChangedFlag == false)
                && hold.State is "requested" or "stopped" or "not_confirmed",
        };
    }

    /// <summary>
    /// Converts CRLF to LF and then trims, so "  hi\r\nthere \r\n" becomes "hi\nthere".
    /// </summary>
    public static string NormalizedOwnerText(string text) =>
        text.Replace("\r\n", "\n").Trim();

    /// <summary>
    /// SequenceEqual over `?? []` treats null and empty alike, so the extra `is null` checks keep
    /// them apart. CreatedAt and Refusal are not compared.
    /// </summary>
    internal bool SameRequest(PendingRequest other) =>
        RequestId == other.RequestId && Hub == other.Hub && Database == other.Database &&
        NeedId == other.NeedId && Choice == other.Choice &&
        ProposalText == other.ProposalText &&
        (Choices ?? []).SequenceEqual(other.Choices ?? []) &&
        Choices is null == other.Choices is null &&
        (Steps ?? []).SequenceEqual(other.Steps ?? []) &&
        Steps is null == other.Steps is null &&
        StepsWithWords == other.StepsWithWords &&
        Command == other.Command && Recipient == other.Recipient &&
        ReplacesRequestId == other.ReplacesRequestId &&
        Attachments.SequenceEqual(other.Attachments) &&
        Statement == other.Statement && Signature == other.Signature &&
        Text == other.Text && Client == other.Client;

    private static byte[] Write(SortedDictionary<string, object?> fields)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes it, before the stream is read by
        // ToArray.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (key, value) in fields)
            {
                writer.WritePropertyName(key);
                switch (value)
                {
                    case string s: writer.WriteStringValue(s); break;
                    case long l: writer.WriteNumberValue(l); break;
                    case double d: writer.WriteNumberValue(d); break;
                    // Attachments, Choices and Steps are all written as JSON arrays of numbers.
                    case IEnumerable<long> ids:
                        writer.WriteStartArray();
                        foreach (var id in ids) writer.WriteNumberValue(id);
                        writer.WriteEndArray();
                        break;
                }
            }
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// CreatedAt is stored as seconds with a millisecond fraction. StepsWithWords is written as
    /// null when false, CommandAction only for the "control" kind, and CommandUntil only for
    /// need_later.
    /// </summary>
    internal PendingRequestRecord ToRecord() => new(
        RequestId: RequestIdText,
        Hub: Hub.ToString(),
        Database: Database,
        NeedId: NeedId,
        Choice: Choice,
        Choices: Choices,
        Recipient: Recipient,
        Command: Command?.Kind,
        CommandTarget: Command?.Target ?? 0,
        CommandAttempt: Command?.Attempt ?? 0,
        CommandAction: Command is { Kind: "control" } c ? c.ActionName : null,
        ReplacesRequestId: ReplacesRequestId,
        Attachments: Attachments,
        Statement: Statement,
        Signature: Signature,
        Text: Text,
        CreatedAt: CreatedAt.ToUnixTimeMilliseconds() / 1000.0,
        Client: Client,
        Refusal: Refusal,
        Steps: Steps,
        StepsWithWords: StepsWithWords ? true : null,
        CommandUntil: Command is { Kind: "need_later" } later ? later.Until : null,
        ProposalText: ProposalText);

    /// <summary>
    /// Rejects an id not in "D" form or a hub that is not absolute. It then reapplies New's
    /// ProposalText and Steps rules, and CreatedAt of 12.345 seconds rounds back to 12345
    /// milliseconds.
    /// </summary>
    internal static PendingRequest FromRecord(PendingRequestRecord r)
    {
        if (!Guid.TryParseExact(r.RequestId, "D", out var id) ||
            !Uri.TryCreate(r.Hub, UriKind.Absolute, out var hub))
            throw new OutboxException(OutboxException.Problem.InvalidRecord);

        return new PendingRequest
        {
            RequestId = id,
            Hub = hub,
            Database = r.Database,
            NeedId = r.NeedId,
            Choice = r.Choice,
            ProposalText = r.Command is null && r.NeedId is not null && r.Choice is 0 &&
                r.ProposalText is { Length: > 0 }
                ? r.ProposalText : null,
            Choices = r.Choices,
            Recipient = r.Recipient,
            Command = OwnerCommand.FromRecord(
                r.Command, r.CommandTarget, r.CommandAttempt, r.CommandAction,
                r.CommandUntil),
            ReplacesRequestId = r.ReplacesRequestId,
            Attachments = r.Attachments ?? [],
            Statement = r.Statement,
            Signature = r.Signature,
            Text = r.Text,
            CreatedAt = DateTimeOffset.FromUnixTimeMilliseconds(
                (long)Math.Round(r.CreatedAt * 1000)),
            Client = r.Client,
            Refusal = r.Refusal,
            Steps = r.NeedId is null ? null : r.Steps,
            StepsWithWords = r.NeedId is not null && r.Steps is not null &&
                r.StepsWithWords == true,
        };
    }
}
