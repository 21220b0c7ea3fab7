using System.Collections.Generic;
using System.Linq;
using Valberix.Core;

namespace Valberix.Windows.Pages;

// A shipped day's rows, readied for the list as inert records. A split task opens its runs, each a
// row of its own.
internal sealed record EndedLine(
    string Key, MarkLook? Mark, string Title, string? Badge, long Id)
{
    public string? Note { get; init; }
    public bool Indent { get; init; }
    public ValueList<EndedLine>? Runs { get; init; }
    public bool Opened { get; init; }
}

internal sealed record EndedItem(string Key, string? Day, EndedLine? Line);

internal static class EndedRows
{
    /// <summary>
    /// Failed rows keep their badge, but day rows never carry one. Days keep the model's order.
    /// </summary>
    public static (IReadOnlyList<EndedLine> failed,
                    IReadOnlyList<(string day, IReadOnlyList<EndedLine> lines)> days) Of(EndedModel end) => (
        end.Failed.Select(r => new EndedLine(r.Key, r.Mark, r.Title, r.Badge, r.Id)).ToList(),
        end.Days.Select(day => (day.Day, (IReadOnlyList<EndedLine>)day.Groups.Select(Row).ToList())).ToList());

    /// <summary>
    /// A group needs at least one task, since its first task's Id becomes the row Id. Only a group
    /// of two or more gets Runs, so a lone task can never be opened.
    /// </summary>
    private static EndedLine Row(EndedGroup g) =>
        g.Tasks.Count == 1
            ? new EndedLine(g.Key, g.Mark, g.Title, null, g.Tasks[0].Id) { Note = g.Note }
            : new EndedLine(g.Key, g.Mark, g.Title, null, g.Tasks[0].Id)
            { Note = g.Note, Runs = ValueList.Of(g.Tasks.Select(t =>
                new EndedLine("run-" + t.Id, null, t.Title, null, t.Id)
                { Note = t.Time, Indent = true })) };

    // The one flat list the History page renders: a day caption, the task that ended it, then that
    // task's runs when it was opened.
    public static List<EndedItem> Items(
        IReadOnlyList<(string day, IReadOnlyList<EndedLine> lines)> days,
        IReadOnlySet<string>? opened = null)
    {
        var items = new List<EndedItem>();
        foreach (var (day, lines) in days)
        {
            // A caption has a Day and no Line, and a row has a Line and no Day. That is what tells
            // the two apart.
            items.Add(new EndedItem("day-" + day, day, null));
            foreach (var l in lines)
            {
                // `with` copies every readied field, so only Opened is dialled up off the true set:
                // built this way nothing else drops back to its default as the row flips.
                bool open = l.Runs is not null && opened is not null && opened.Contains(l.Key);
                // A null opened set leaves every row closed.
                items.Add(new EndedItem(l.Key, null, open ? l with { Opened = true } : l));
                if (open)
                    foreach (var run in l.Runs!)
                        items.Add(new EndedItem(run.Key, null, run));
            }
        }
        return items;
    }
}
