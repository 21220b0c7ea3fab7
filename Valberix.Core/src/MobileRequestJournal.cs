/*
 * Declares immutable data records, two of them bound to lowercase JSON keys for System.Text.Json,
 * and one that checks its own numeric fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record KnowledgeFile(string Db, string Path, string Title, string Text, string? Source = null);

/// <summary>
/// Each property defaults to null, so JSON missing any of these keys still yields a Principle.
/// </summary>
public sealed record Principle(
    [property: JsonPropertyName("body")] string? Body = null,
    [property: JsonPropertyName("key")] string? Key = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("sort_order")] long? SortOrder = null);

public sealed record Preference(
    [property: JsonPropertyName("effect")] string? Effect = null,
    [property: JsonPropertyName("kind")] string? Kind = null,
    [property: JsonPropertyName("subject")] string? Subject = null);

public sealed record WaitAnswer(string Db, string Token);

public sealed record SendReceipt(
    bool Ok, string RequestId, long EventId, double Created, bool Replayed,
    string Client, string? Recipient = null, string? ReplacesRequestId = null,
    IReadOnlyList<long>? Attachments = null,
    double? ReadAt = null, bool? Edited = null, string? MessageRequestId = null);

public sealed record EndedReading(
    string Db, string Mark, IReadOnlyList<MobileTaskHead> Tasks, EndedOlder? Older = null);

public sealed record EndedOlder(long Before, long Block, string Mark)
{
    /// <summary>
    /// Block &gt; 0 is tested first so the modulo never divides by zero; e.g. Before 200 with Block
    /// 50 passes, but Before 210 fails since 210 % 50 is 10.
    /// </summary>
    public bool IsValid => Block > 0 && Before >= 0 && Before % Block == 0 && Mark.Length > 0;
}
