namespace Valberix.Core;

// One person's block takes and the window they read: from the list, block
// heads wanted whole take one read each; invalid bodies give up per block
public sealed class EndedBlocks
{
    /// <summary>
    /// After this many failures on the same mark a block is given up on; a new mark for it, or a
    /// list other than the rested one, makes it wanted again.
    /// </summary>
    public const int Tries = 3;

    public string? Db { get; private set; }
    public EndedOlder? Head { get; private set; }
    /// <summary>
    /// While resting, the mark settled before stays current; before any list has settled, both
    /// Current and Rested are null.
    /// </summary>
    public string? Current => sync is BlocksSync.CurrentAt current ? current.Mark : (sync as BlocksSync.RestedAt)?.Current;
    public string? Rested => (sync as BlocksSync.RestedAt)?.Mark;
    public IReadOnlyCollection<EndedBlock> Held => blocks.Values;

    // Each mode names the list it last read
    private abstract record BlocksSync
    {
        private BlocksSync() { }

        public sealed record Unknown : BlocksSync
        {
            public static readonly Unknown Instance = new();
        }
        public sealed record CurrentAt(string Mark) : BlocksSync;
        /// <summary>
        /// Current carries the mark settled before the rest, so IsBehind can still match it.
        /// </summary>
        public sealed record RestedAt(string Mark, string Current) : BlocksSync;
    }

    /// <summary>
    /// Keyed by From; Join matches this key against a task id rounded down to a multiple of the
    /// head's Block.
    /// </summary>
    private readonly Dictionary<long, EndedBlock> blocks = [];

    // The newest mark that failed per block and how often it failed
    private readonly Dictionary<long, (string Mark, int Tries)> failed = [];
    private BlocksSync sync = BlocksSync.Unknown.Instance;

    public EndedBlocks() { }

    // Blocks kept from an earlier stay, so a relaunch keeps the read
    public EndedBlocks(IEnumerable<EndedBlock> kept, string db)
    {
        Db = db;
        // a block from another instance is not this task's history
        foreach (var block in kept)
            if (block.Db == db) blocks[block.From] = block;
    }

    // A window from another database, or one without a valid older mark, releases
    // every held block: its bodies, its give-ups and its list start over
    public IReadOnlyList<long> See(EndedReading window)
    {
        // An Older that is missing or not valid leaves no head, and that alone releases every held
        // block.
        var head = window.Older is { IsValid: true } valid ? valid : null;
        var released = Array.Empty<long>();
        if (head is null || Db != window.Db)
        {
            // Taken before clearing, in ascending order, so the caller gets a stable list of what
            // was dropped.
            released = [.. blocks.Keys.Order()];
            blocks.Clear();
            failed.Clear();
            sync = BlocksSync.Unknown.Instance;
            Db = window.Db;
        }

        // Set even when null; IsBehind is then false.
        Head = head;
        return released;
    }

    // A window older than anything held, and neither mark read since
    public bool IsBehind => Head is { } head && Current != head.Mark && Rested != head.Mark;

    // Blocks still owed, newest first; a list of another database names nothing.
    // Once a list other than the rested one arrives, blocks given up on are asked again
    public IReadOnlyList<EndedBlockEntry> Wanted(EndedBlockList list) =>
        list.Db != Db
        ? []
        : [.. list.Blocks.Where(b =>
            (!blocks.TryGetValue(b.From, out var held) || held.Mark != b.Mark)
            && (Rested is not null && Rested != list.Mark || !GaveUp(b))
        ).OrderByDescending(b => b.From)];

    /// <summary>
    /// Only failures of the listed mark count. With Tries 3, failing mark m three times gives (m,
    /// 3) and gives up; a failure on mark n restarts at (n, 1).
    /// </summary>
    private bool GaveUp(EndedBlockEntry entry) =>
        failed.TryGetValue(entry.From, out var at) && at.Mark == entry.Mark && at.Tries >= Tries;

    // Returns false when the body belongs to another database
    public bool Take(EndedBlock block)
    {
        if (block.Db != Db) return false;
        blocks[block.From] = block;
        // A good body wipes the block's failure count, so later failures start again from one.
        failed.Remove(block.From);
        return true;
    }

    // A body which came back but was no good: counts another try for the same mark
    public void Fail(EndedBlockEntry entry) =>
        failed[entry.From] = (entry.Mark,
            failed.TryGetValue(entry.From, out var at) && at.Mark == entry.Mark ? at.Tries + 1 : 1);

    // Whether a refusal counts against its block: a body which does not decode,
    // or a refusal the hub itself failed on
    public static bool BlockFailed(HubException e) =>
        e.Kind == HubErrorKind.InvalidResponse ||
        (e.Kind == HubErrorKind.Refusal && e.Status >= 500);

    // Whether the behind read is done: every held block is still the list's, and every
    // listed block is held. Returns the blocks to release: those the list no longer names
    public IReadOnlyList<long> Finish(EndedBlockList list)
    {
        if (list.Db != Db) return [];
        var named = list.Blocks.Select(b => b.From).ToHashSet();
        var released = blocks.Keys.Where(from => !named.Contains(from)).Order().ToList();
        foreach (var from in released) blocks.Remove(from);
        // Copied to a list first, since failed cannot change while its keys are enumerated; counts
        // for blocks the list no longer names go too.
        foreach (var from in failed.Keys.Where(from => !named.Contains(from)).ToList())
            failed.Remove(from);
        // A held block whose mark differs from the listed one counts as missing, just like an
        // absent one.
        var missing = list.Blocks.Where(b =>
            !blocks.TryGetValue(b.From, out var held) || held.Mark != b.Mark
        ).ToList();
        // Only a read of every listed body settles the list; when every missing
        // block gave up, the list rests at this mark
        if (missing.Count == 0) sync = new BlocksSync.CurrentAt(list.Mark);
        else if (missing.All(GaveUp)) sync = new BlocksSync.RestedAt(list.Mark, Current!);
        return released;
    }

    // The window joined with the held blocks before its head; until the read reached
    // the head, tasks already shown before it are kept as given
    public EndedReading Join(EndedReading window, EndedReading? shown)
    {
        var head = window.Older;
        // A window that cannot be joined comes back as it is, only without its older mark.
        if (head is null || !head.IsValid || window.Db != Db) return window with { Older = null };

        // A shown task counts as held when its id rounded down to a multiple of Block is a held
        // key: with Block 100, task 257 falls in block 200.
        var tasks = new Dictionary<long, MobileTaskHead>();
        // Window tasks go in first, so TryAdd keeps them over a held block's copy of the same id.
        foreach (var task in window.Tasks) tasks[task.Id] = task;
        // A held block from at or past the head's Before is left out.
        foreach (var block in blocks.Values.Where(b => b.From < head.Before))
            foreach (var task in block.Tasks) tasks.TryAdd(task.Id, task);
        // Until the read reached the head, the shown tasks of blocks not held yet stay
        if (Current != head.Mark && shown is not null && shown.Db == window.Db)
            foreach (
                var task in shown.Tasks.Where(t =>
                    t.Id < head.Before && !blocks.ContainsKey(t.Id / head.Block * head.Block)))
                tasks.TryAdd(task.Id, task);
        // The result has no older mark and lists each id once, in ascending order.
        return new EndedReading(
            window.Db,
            window.Mark,
            [.. tasks.Values.OrderBy(t => t.Id)],
            null);
    }
}
