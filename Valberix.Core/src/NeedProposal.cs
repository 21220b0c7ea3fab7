/*
 * Records model a proposal attached to a need: Kind selects a draft message, with recipients,
 * subject, text and attachments, or a change listing named old and new values, and Sent holds the
 * outcome of sending.
 */
namespace Valberix.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record NeedProposal(
    string Kind,
    bool? HubExec = null,
    string? Account = null,
    IReadOnlyList<string>? To = null,
    IReadOnlyList<string>? Cc = null,
    IReadOnlyList<string>? Bcc = null,
    string? ReplyTo = null,
    string? Subject = null,
    string? Text = null,
    IReadOnlyList<string>? Attachments = null,
    string? Where = null,
    IReadOnlyList<NeedProposalChange>? Changes = null,
    NeedProposalSent? Sent = null)
{
    public const string Feature = "need_proposal";
    /// <summary>No proposal: a need without one carries none, and its box is not drawn.</summary>
    public static readonly NeedProposal? None = null;
    /// <summary>
    /// Kind is compared exactly and case-sensitively, so "Draft" counts as neither draft nor
    /// change, and these flags stay out of the JSON.
    /// </summary>
    [JsonIgnore] public bool IsDraft => Kind == "draft";
    [JsonIgnore] public bool IsChange => Kind == "change";
    /// <summary>
    /// True only for a draft whose HubExec is explicitly true; a null HubExec counts as false.
    /// </summary>
    [JsonIgnore] public bool HubExecSend => IsDraft && HubExec == true;
}

public sealed record NeedProposalChange(string Name, string Old, string New);

public sealed record NeedProposalSent(
    string State,
    string? GmailId = null,
    string? Thread = null,
    string? Account = null,
    IReadOnlyList<string>? To = null,
    bool? Edited = null,
    string? Text = null,
    string? Error = null);
