/*
 * one chat entry as the mobile app reads it from JSON, with id and attachments mapped from those
 * JSON names; the ignored properties are set in code or derived, so they never come from or go to
 * JSON.
 */
namespace Valberix.Core;

public sealed record MobileChatItem(
    string Kind,
    double Ts,
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] System.Text.Json.JsonElement RawId,
    string Text,
    string? Client = null,
    double? ReadAt = null,
    string? Replaces = null,
    string? About = null,
    string? InReplyTo = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("attachments")] IReadOnlyList<MessageAttachment>? RawAttachments = null,
    bool? Pushed = null,
    long? AnswerTo = null,
    double? Edited = null,
    string? Hand = null,
    string? Runtime = null)
{
    /// <summary>
    /// Key defaults to empty, so Id is then Kind plus a trailing dash, e.g. "report-".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Key { get; init; } = "";

    /// <summary>
    /// a missing attachments array reads as empty, never null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<MessageAttachment> Attachments => RawAttachments ?? Array.Empty<MessageAttachment>();

    [System.Text.Json.Serialization.JsonIgnore]
    public string Id => Kind + "-" + Key;

    /// <summary>
    /// only the exact, case-sensitive kind "report" counts as from the agent.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFromAgent => Kind == "report";

    /// <summary>
    /// a null Pushed counts as not pushed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPushed => Pushed == true;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool OnItsWay { get; init; }
}
