/*
 * Splits ended tasks into failed ones and the rest. When expanded, it buckets the rest into days
 * and, within each day, into groups that share an owner and either a schedule id or a title. Days
 * come from adjacent tasks only, so a day that reappears after another day has started becomes a
 * second Day.
 */
namespace Valberix.Core;

public sealed record EndedTasks
{
    public IReadOnlyList<MobileTaskHead> Failed { get; }
    public IReadOnlyList<Day> Days { get; }
    public int Rest { get; }

    public EndedTasks(IReadOnlyList<MobileTaskHead> tasks, ScreenContext context, bool expanded = true)
    {
        Failed = tasks.Where(t => Activity.EndedBadly(t)).ToList();
        var done = tasks.Where(t => !Activity.EndedBadly(t)).ToList();
        // Rest counts non-failed tasks even when not expanded.
        Rest = done.Count;

        if (!expanded) { Days = []; return; }

        var days = new List<Day>();
        double? currentDay = null;
        var bucket = new List<MobileTaskHead>();
        foreach (var t in done)
        {
            double d = context.Unix(context.Day(Activity.ActivityTime(t)));
            // currentDay starts null, so the first task always opens a bucket.
            if (currentDay != d)
            {
                if (currentDay != null) days.Add(new Day(currentDay.Value, Groups(bucket)));
                currentDay = d;
                bucket = [];
            }
            bucket.Add(t);
        }
        if (currentDay != null) days.Add(new Day(currentDay.Value, Groups(bucket)));
        Days = days;
    }

    private static List<Group> Groups(List<MobileTaskHead> tasks)
    {
        var order = new List<string>();
        var groups = new Dictionary<string, List<MobileTaskHead>>();
        foreach (var t in tasks)
        {
            // Key is owner plus schedule id when present, else title, so one schedule's tasks
            // group even with differing titles.
            string key = t.Owner + "\x1f" + (t.TriggerId is long id ? "schedule " + id : "title " + t.Title);
            if (!groups.ContainsKey(key)) { order.Add(key); groups[key] = []; }
            groups[key].Add(t);
        }
        return order.Select(k => new Group(TitleOf(groups[k]), groups[k])).ToList();
    }

    /// The shared title, or the shared prefix of the run's titles.
    internal static string TitleOf(IReadOnlyList<MobileTaskHead> tasks)
    {
        string first = tasks[0].Title;
        if (tasks.All(t => t.Title == first)) return first;
        var words = first.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var t in tasks.Skip(1))
        {
            var w = t.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            while (i < Math.Min(words.Count, w.Length) && words[i] == w[i]) i++;
            words = words.Take(i).ToList();
        }
        // Example: "Nightly sync run A" and "Nightly sync run B" yield "Nightly sync run", while a
        // one-word common prefix falls back to the first title.
        return words.Count >= 2
            ? string.Join(' ', words).Trim(' ', ':', ';', ',', '.', '-', '–', '—')
            : first;
    }

    public sealed record Group(string Title, IReadOnlyList<MobileTaskHead> Tasks)
    {
        /// <summary>
        /// Owner is uniform within a group because it is part of the key.
        /// </summary>
        public long Id => Tasks[^1].Id;
        public string Owner => Tasks[0].Owner;
    }

    public sealed record Day(double Start, IReadOnlyList<Group> Groups);
}
