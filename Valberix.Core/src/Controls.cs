/*
 * Immutable records carry a steering message for a task attempt and the receipt of a control
 * request, which may hold the resulting steer, hold, need or messages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record TaskSteer(long Id, long Task, long Attempt, string Text,
    double Created, string RequestId, string Client,
    double? ReadAt = null, string? Hand = null, string? Runtime = null)
{
    /// <summary>
    /// Text needs 1 to 4000 characters.
    /// </summary>
    public bool IsValid => Id > 0 && Task > 0 && Attempt > 0
        && Text.Length is > 0 and <= 4000 && double.IsFinite(Created);
};

public sealed record ControlReceipt(
    bool Ok, string RequestId, string Client, bool Replayed,
    JsonElement? Changed = null,
    TaskSteer? Steer = null,
    TaskHold? Hold = null,
    long? Need = null,
    IReadOnlyList<NeedMessage>? Talk = null)
{
    [JsonIgnore]
    public bool? ChangedFlag => Changed switch { { ValueKind: JsonValueKind.True } => true, { ValueKind: JsonValueKind.False } => false, _ => null };
}
