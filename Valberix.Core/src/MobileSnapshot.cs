/*
 * Models a serializable snapshot of agents, needs, tasks, holds and outcomes, plus records for
 * counts and team members. Helpers on the snapshot answer from its own lists whether a need may
 * have been omitted, which features are offered, and whether chat with a named agent is allowed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record MobileSnapshot(
    long SchemaVersion,
    string Db,
    double Time,
    IReadOnlyList<MobileAgent> Agents,
    IReadOnlyList<OwnerNeed> Needs,
    IReadOnlyList<MobileTaskHead> Tasks,
    IReadOnlyList<MobileTaskHead> Recent,
    IReadOnlyList<TaskHold> Holds,
    IReadOnlyList<TaskOutcome> Outcomes,
    ManagerWarning? ManagerWarning = null,
    IReadOnlyList<string>? UiFeatures = null,
    IReadOnlyList<OwnerNeed>? AnsweredNeeds = null,
    MobileCounts? Counts = null,
    string? Token = null,
    string? EndedMark = null)
{
    public long? Seq { get; init; }

    /// <summary>
    /// Not serialized; the weak reference lets the predecessor be collected, so readers must handle
    /// a failed TryGetTarget.
    /// </summary>
    [JsonIgnore]
    internal (WeakReference<MobileSnapshot> Predecessor, IReadOnlySet<long> Changed)? TaskChanges { get; init; }

    /// <summary>
    /// Parsed anew on every read, not cached.
    /// </summary>
    public LiveToken? LiveToken => LiveToken.Parse(Token);

    [JsonIgnore]
    public int NeedsLeftOut { get; init; }

    [JsonIgnore]
    public IReadOnlyList<string> LeftOutLines { get; init; } = Array.Empty<string>();

    [JsonIgnore]
    public bool LeavesNeedsOut => NeedsLeftOut > 0;

    /// True when this snapshot leaves needs out and the given need is
    /// neither delivered nor among the answered needs.
    public bool MayBeLeftOut(long need) =>
        LeavesNeedsOut && !Needs.Any(n => n.Id == need)
            && AnsweredNeeds?.Any(n => n.Id == need) != true;

    /// A snapshot without the feature list offers no optional feature.
    public bool Offers(string feature) =>
        UiFeatures != null && UiFeatures.Contains(feature);

    public bool CanChat(string name)
    {
        // Only the first agent with the name counts; "manager" skips the direct_chat check, and
        // null DirectChat or Active allow chat, so with both null and UiFeatures null only manager
        // gets true.
        var agent = Agents.FirstOrDefault(a => a.Name == name);
        if (agent is null)
            return false;
        return (name == "manager" || Offers("direct_chat"))
            && agent.DirectChat != false
            && agent.Active != false;
    }
}

public sealed record MobileCounts(
    long TasksOpen,
    long NeedsOpen,
    long Messages,
    long Reports);

public sealed record MobileTeamMember(
    string? Id,
    long? Fleet,
    string? Host,
    string? Name,
    string? Role,
    string? Description,
    int? Order,
    bool? Silent
);
