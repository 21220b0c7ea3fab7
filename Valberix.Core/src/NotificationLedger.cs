namespace Valberix.Core;

/// <summary>What the last look at each hub already counted: the highest need number, and
/// the warning's episode last shown. No path, no name for the place: the host keeps this
/// in its own file.</summary>
public sealed class NotificationLedger
{
    /// <summary>One entry per hub: the episode of the warning last shown there; "" when the
    /// first look there had none to show.</summary>
    public Dictionary<string, string>? Warnings { get; set; }
    public Dictionary<string, long> Seen { get; init; } = [];

    /// <summary>The needs a look at one place ought to mark. The first look there only counts
    /// — the hub opens with work already outstanding on it — and only open needs the manager
    /// raised are ever marked.</summary>
    public IReadOnlyList<long> Observe(string context, IEnumerable<OwnerNeed> needs)
    {
        var all = needs.ToList();
        bool known = Seen.TryGetValue(context, out long previous);
        // The mark only rises: with previous 7 and needs up to 5, it stays 7. No needs counts as
        // 0.
        Seen[context] = Math.Max(known ? previous : 0L, all.Count == 0 ? 0L : all.Max(n => n.Id));
        // The first look only records the mark.
        if (!known) return [];
        // Compared with the old mark: with previous 7 and ids 6, 8 and 9, only 8 and 9 qualify.
        return all.Where(n => n.Id > previous && n.IsOpen && n.By == "manager").Select(n => n.Id).ToList();
    }

    /// <summary>A warning's banner to show now: its episode when it differs from the one last
    /// seen there; null when there is nothing to say. The first look only records it, and a
    /// warning with no episode leaves the banner as it is.</summary>
    public string? ObserveWarning(string context, ManagerWarning warning)
    {
        string? seen = null;
        bool known = Warnings?.TryGetValue(context, out seen) ?? false;
        // Warnings may be null; it is created here on first use.
        Warnings ??= [];
        string? episode = Notifications.Episode(warning);
        if (episode == null)
        {
            // "" marks the place as seen, so the first episode that comes later raises a banner.
            if (!known) Warnings[context] = "";
            return null;
        }
        Warnings[context] = episode;
        // Only a place seen before with a different episode gets a banner; a repeat of the stored
        // episode gets none.
        return known && seen != episode ? episode : null;
    }
}
