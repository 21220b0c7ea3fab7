using System.Text.Json;

namespace Valberix.Core;

/// The model that actually answered this attempt, read where Claude Code records
/// it — the `assistant` lines of the session JSONL. Only the model's maker writes
/// this down: a GPT tab has nothing to read it from and will always be null.
public sealed record ModelUse(
    long Id, long Attempt, string Session,
    string? RequestedModel, string? RequestedEffort, string? Model, string? Effort)
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a mismatch counts only when both the asked and the
    /// answered value are known; a null on either side never differs.
    /// </summary>
    public bool Differs => RequestedModel is { } asked && Model is { } answered && asked != answered
                        || RequestedEffort is { } eff && Effort is { } served && eff != served;
}

/// One row as the UI sees it: a surviving action (Row, possibly promoted from a
/// Thread/Deliver pair) or a script the builder collapsed (Script, kept so the
/// viewer can chain it into the composed action that ran in its place).
public sealed record ShownRow(
    long Id,
    ActivityRow Row,
    ActivityRow? Script = null)
{
    /// <summary>
    /// A missing timestamp reads as 0.
    /// </summary>
    public double Time => (Script ?? Row).Event.Ts.GetValueOrDefault();

    /// The ordered run of top-level actions the viewer shows for a builder event
    /// stream: every row but the ones folded into a script call (their pair, or a
    /// leftover `$Deliver` tail of one — Deliver Output follows a failed `$Thread`
    /// inside the same script and was never paired, so folding may strand it).
    public static IReadOnlyList<ShownRow> Of(IReadOnlyList<ActivityRow> rows, IReadOnlySet<long> kept)
    {
        var places = new Dictionary<long, ActivityRow>();   // script id → the call shown in its place
        var folded = new HashSet<long>();                   // the calls the placed scripts stand for
        var owned = new Dictionary<(long, string, string), long>();
        for (int i = 0; i < rows.Count; i++)
        {
            var script = rows[i];
            if (!script.IsScript) continue;
            var key = script.Thread;
            var prior = owned.GetValueOrDefault(key);
            bool nested = prior > script.Event.Id;      // still inside the parent's time
            // An open script pushes the mark to long.MaxValue, so every later script on its thread
            // counts as nested. The first script on a thread reads 0 and is never nested.
            owned[key] = Math.Max(prior, script.ScriptIsOpen ? long.MaxValue : script.LastEventId);

            if (nested || kept.Contains(script.Event.Id) || script.Status != "completed" || script.Output?.StartsWith("Script completed", StringComparison.Ordinal) != true)
                continue;
            // TakeWhile assumes rows come in event-id order. Calls are this thread's rows up to
            // the script's last event, and any non-call among them blocks the fold.
            var calls = rows.Skip(i + 1).TakeWhile(r => r.Event.Id < script.LastEventId)
                .Where(r => r.Thread == key).ToList();
            if (calls.Count == 0 || !calls.All(r => r.IsCall))
                continue;
            // Only the first call leaves its own position; it is shown at the script's spot with
            // the script attached, and the ShownRow keeps the script's id.
            places[script.Event.Id] = calls[0];
            folded.Add(calls[0].Event.Id);
        }
        return rows.Where(r => !folded.Contains(r.Event.Id))
            .Select(r => places.TryGetValue(r.Event.Id, out var script) ? new ShownRow(r.Event.Id, script, r) : new ShownRow(r.Event.Id, r))
            .ToList();
    }

    /// A collapsed script whose activated event is in time but whose Script log lines still
    /// follow it has not finished: the work is happening, and the visible call is the
    /// signpost. The call is the first displayed row of the script, so this and `Of` agree
    /// about the placement they are spelling differently.
    public static IEnumerable<long> OpenScriptsWithRows(IReadOnlyList<ActivityRow> rows) =>
        rows.Select((script, index) => (script, index))
            .Where(x => x.script.IsScript && x.script.ScriptIsOpen
                        && rows.Skip(x.index + 1).Any(r => r.Thread == x.script.Thread))
            .Select(x => x.script.Event.Id);
}

/// A prompt the person gave permission for, kept from its own row: whether a
/// decision left a record and what it said. Absent the report, nothing is read —
/// and an allow with a reason is not an instruction, however insistent.
public sealed record TaskPermission(
    long Id,
    string Tool,
    string Input,
    double Created,
    string? Decision = null,
    string? Reason = null)
{
    public bool NeedsReading => Decision is null or "deny";
}

/// One step of the promptplay result as the viewer shows it by default: either a
/// span of builder rows folded into the sentence the model said about them, or that
/// sentence on its own. The assistant's own words are not folded — they are the
/// record's subject — so at default zoom the file is its promises and the result.
/// Detail opens a fold back into the rows it replaced, punctuation included.
public sealed record ThreadEntry(
    IReadOnlyList<ShownRow>? Steps = null,
    ShownRow? Said = null,
    ProgressNote? Note = null,
    TaskPermission? Permission = null,
    TaskSteer? Steer = null)
{
    public static IReadOnlyList<ThreadEntry> Of(
        IReadOnlyList<ShownRow> top,
        IReadOnlyList<ProgressNote> notes,
        IReadOnlyList<TaskPermission> permissions,
        IReadOnlyList<TaskSteer>? steers = null)
    {
        // Judgment enters the thread at its own time and wins ties with the steps it
        // is a chapter header for, so the header lands before the phase it names.
        var said = (steers ?? Array.Empty<TaskSteer>())
            .Select(g => (Time: g.Created, Entry: new ThreadEntry(Steer: g)))
            .Concat(notes.Select(n => (Time: n.Ts, Entry: new ThreadEntry(Note: n))))
            .Concat(permissions.Where(p => p.NeedsReading).Select(p => (Time: p.Created, Entry: new ThreadEntry(Permission: p))))
            .OrderBy(x => x.Time)
            .ToList();
        var composed = new List<ThreadEntry>();
        var work = new List<ShownRow>();
        int spoken = 0;

        void Flush()
        {
            if (work.Count == 0) return;
            // The steps are copied because work is cleared and reused.
            composed.Add(new ThreadEntry(Steps: [.. work]));
            work.Clear();
        }

        // Speaking is judged on the host's own timeline alone, by the latest instant
        // seen so far among the top-level rows.
        double hosted = 0;
        void Say(double moment)
        {
            // The <= check places entries stamped at the same instant as a row before that row.
            // Pending work is flushed first, so the entry splits the run.
            while (spoken < said.Count && said[spoken].Time <= moment)
            { Flush(); composed.Add(said[spoken].Entry); spoken++; }
        }

        foreach (var r in top.Where(r => r.Row.Event.Parent == null && !r.Row.IsFleetTool))
        {
            // This is a running maximum, so a late row never rewinds. For row times 5 then 3,
            // hosted stays 5.
            hosted = Math.Max(hosted, r.Time);
            Say(hosted);
            if (r.Row.IsSpoken)
            { Flush(); composed.Add(new ThreadEntry(Said: r)); }
            else
                work.Add(r);
        }
        Flush();
        // Entries later than every row go after the last flushed work.
        Say(double.PositiveInfinity);
        return composed;
    }
}
