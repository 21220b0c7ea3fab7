/*
 * Keeps a local SQLite copy of the hub's client state and answers board, sidebar, chat and needs
 * reads from it. Snapshots replace the stored state, and deltas apply tombstones, changes and
 * mobile list sections on top of it; each runs inside one write transaction that ends by writing
 * the database id and sequence reached into meta. The board, sidebar and needs reads first check
 * that the caller's fleet matches that cursor. The board and sidebar reads then mirror the ended
 * history into the history table and bring board_index up to date, either by a full rebuild or by
 * re-classifying only the ids collected in changedHeads. Cache invalidation raised during a
 * transaction is staged in the tx fields and applied only after COMMIT, so a rolled-back apply
 * leaves the in-memory caches matching the file. Every member that touches the connection runs
 * under one lock, and prepared statements are cached by SQL text for the connection's lifetime.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using static Valberix.Core.StateSqlite;

namespace Valberix.Core;

/// <summary>
/// One instance owns one connection to state.sqlite in the given folder and must be disposed so its
/// cached statements are finalized before the handle closes. Its caches are invalidated only by its
/// own apply, Put, Delete and IndexTask calls.
/// </summary>
public sealed class ClientStateDB : IDisposable
{
    /// <summary>
    /// Optional delta sections handed to MobileSection, in this order. The order matters: a full
    /// "recent" or "answered_needs" list is stored before its "_patch" section reads that stored
    /// list back, and "mobile_counts" is written under the header key "counts".
    /// </summary>
    private static readonly string[] MobileSections =
        ["time", "token", "mobile_agents", "mobile_counts", "ended_mark", "recent", "answered_needs", "recent_patch", "answered_patch", "asks", "asked"];
    /// <summary>
    /// Guards the connection, the statement cache and every cache field below. C# locks are
    /// re-entrant, so members such as ApplySnapshot can read Cursor while already holding it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Prepared statements keyed by exact SQL text. SQL built by concatenation or interpolation,
    /// such as IndexTask's table name or AgentHead's clause, gets one entry per distinct string.
    /// Because an entry is shared, a caller must finish with a statement before any nested call
    /// prepares the same text.
    /// </summary>
    private readonly Dictionary<string, nint> statements = new(StringComparer.Ordinal);
    /// <summary>
    /// SQLite connection handle; zero before a successful open and after Dispose, which makes the
    /// guarded reads return null and Prepare throw ObjectDisposedException.
    /// </summary>
    private nint db;
    /// <summary>
    /// Set after a snapshot or a wipe so Settle runs a truncating WAL checkpoint; it stays set
    /// while the checkpoint reports itself blocked or fails, so the next Settle tries again.
    /// </summary>
    private bool unsettled;
    /// <summary>
    /// True between BeginTxCache and EndTxCache. While set, the Mark methods stage invalidation in
    /// the tx fields instead of applying it, so a ROLLBACK leaves the caches untouched.
    /// </summary>
    private bool inTx;
    /// <summary>
    /// Set for applies that reset every cache after COMMIT anyway, a snapshot or a history rebuild;
    /// the Mark, TrackTask and TrackDependency calls then record nothing.
    /// </summary>
    private bool txSkipTracking;
    private bool txForgetSlices;
    private bool txClearOpenIds;
    /// <summary>
    /// Task ids whose index rows the transaction touched; null unless the transaction tracks and
    /// board_index was ready when it began, because an unready board is rebuilt from scratch.
    /// </summary>
    private HashSet<long> txChangedHeads;
    /// <summary>
    /// Sidebar result per agent name, valid until board_index changes; UpdateBoardIndex and both
    /// apply paths clear it.
    /// </summary>
    private readonly Dictionary<string, ClientStateDB.AgentSlice> agentSlices = [];
    /// <summary>
    /// Result of ReadTasksForNeeds, shared by every caller until ForgetSlices clears it.
    /// </summary>
    private IReadOnlyList<MobileTaskHead> needTasks;
    /// <summary>
    /// Agent rules board_index was last classified with; any difference in name, role, shell
    /// permission or presence of a limit forces a full rebuild.
    /// </summary>
    private AgentRules[] boardAgents = [];
    // Task ids whose index rows the next read recomputes.
    private readonly HashSet<long> changedHeads = [];
    /// <summary>
    /// The ended reading whose tasks the history table currently mirrors, compared by reference so
    /// IndexHistory can skip a reading it already stored.
    /// </summary>
    private EndedReading indexedHistory;
    /// <summary>
    /// False until history is first mirrored, so the first IndexHistory call runs even when both
    /// the reading and indexedHistory are null.
    /// </summary>
    private bool historyLoaded;
    /// <summary>
    /// Open need ids, newest first; null when a needs row changed and ReadNeeds must query them
    /// again.
    /// </summary>
    private IReadOnlyList<long> openIds;
    /// <summary>
    /// Record value equality lets UpdateBoardIndex compare rule arrays with SequenceEqual.
    /// </summary>
    private sealed record AgentRules(string Name, string Role, bool HasShell, bool Limited);
    /// <summary>
    /// StatusHeads holds up to two heads: the agent's first in-work open task and its first marked
    /// open task, by id. Doing is the summary built from the most recently moved open task and
    /// Moved is that task's time; Action is the Doing text of the newest task flagged doing.
    /// </summary>
    internal sealed record AgentSlice(
        IReadOnlyList<MobileTaskHead> StatusHeads,
        string Doing,
        double? Moved,
        string Action);
    /// <summary>
    /// Order lists the open needs that are neither sent nor asleep, newest first; Rows holds the
    /// bodies of the capped, chosen, sent and asleep ids that are still open, in no set order.
    /// </summary>
    internal sealed record NeedWindow(
        IReadOnlyList<long> Order,
        IReadOnlyList<OwnerNeed> Rows);

    public ClientStateDB(string folder)
    {
        string path = Path.Combine(folder, "state.sqlite");
        if (OperatingSystem.IsWindows())
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            DirectorySecurity security = new();
            // Protected with no inherited rules, the only entry is full control for the current
            // user, passed on to files and subfolders.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(
                identity.User!,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            new DirectoryInfo(folder).Create(security);
        }
        else
        {
            // Folder mode 700. The file is created here with mode 600 before SQLite opens it;
            // UnixCreateMode applies only on creation, so SetUnixFileMode below also narrows a
            // file that already existed.
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using (new FileStream(
                path,
                new FileStreamOptions
                {
                    Mode = FileMode.OpenOrCreate,
                    Access = FileAccess.ReadWrite,
                    Share = FileShare.ReadWrite,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                }))
            {
            }
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        // If any step after the open fails, Dispose closes whatever handle was opened before the
        // exception propagates.
        try
        {
            // Flags 6 are SQLite's read-write and create bits, so a missing file is created rather
            // than the open failing.
            Check(sqlite3_open_v2(path, out db, 6, 0));
            // busy_timeout waits up to one second on a locked file before failing; WAL with
            // synchronous NORMAL lets readers run alongside the single writer. tasks and history
            // share one shape so IndexTask can write either by table name; board_index is derived
            // from them, while rows, chats, needs, agents and extra hold the other kinds.
            Exec("""
PRAGMA busy_timeout=1000;
PRAGMA secure_delete=ON;
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
CREATE TABLE IF NOT EXISTS meta(singleton INTEGER PRIMARY KEY CHECK(singleton=1), db_id TEXT NOT NULL, seq INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS tasks(id INTEGER PRIMARY KEY, state TEXT NOT NULL, body TEXT NOT NULL,owner TEXT NOT NULL,activity REAL NOT NULL,waiting TEXT,parent INTEGER);
CREATE TABLE IF NOT EXISTS history(id INTEGER PRIMARY KEY,state TEXT NOT NULL,body TEXT NOT NULL,owner TEXT NOT NULL,activity REAL NOT NULL,waiting TEXT,parent INTEGER);
CREATE INDEX IF NOT EXISTS history_activity ON history(activity);
CREATE INDEX IF NOT EXISTS history_owner ON history(owner,activity);
CREATE INDEX IF NOT EXISTS tasks_activity ON tasks(activity);
CREATE INDEX IF NOT EXISTS tasks_owner ON tasks(owner,activity);
CREATE INDEX IF NOT EXISTS task_parent ON tasks(parent);
CREATE INDEX IF NOT EXISTS task_waits ON tasks(waiting) WHERE waiting IS NOT NULL;
CREATE INDEX IF NOT EXISTS history_waits ON history(waiting) WHERE waiting IS NOT NULL;
CREATE INDEX IF NOT EXISTS task_board ON tasks(state,id);
CREATE TABLE IF NOT EXISTS board_index(id INTEGER PRIMARY KEY,lane INTEGER NOT NULL,owner TEXT NOT NULL,at REAL NOT NULL,attention INTEGER NOT NULL,bad INTEGER NOT NULL,open INTEGER NOT NULL,in_work INTEGER NOT NULL,marked INTEGER NOT NULL,moved REAL NOT NULL,doing INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS board_lane ON board_index(lane,attention DESC,at DESC,id DESC,bad);
-- An agent's first working task and first marked one, each by its own partial index: one index of
-- (owner,in_work,marked,id) read every open task of the owner and sorted them, at each sidebar line.
DROP INDEX IF EXISTS board_status;
CREATE INDEX IF NOT EXISTS board_working ON board_index(owner,id) WHERE open=1 AND in_work=1;
CREATE INDEX IF NOT EXISTS board_marked ON board_index(owner,id) WHERE open=1 AND marked=1;
CREATE INDEX IF NOT EXISTS board_last ON board_index(owner,moved DESC,id) WHERE open=1;
CREATE INDEX IF NOT EXISTS board_doing ON board_index(owner,at DESC,id) WHERE doing=1;
CREATE INDEX IF NOT EXISTS board_owner ON board_index(owner,lane,attention DESC,at DESC,id DESC,bad);
CREATE INDEX IF NOT EXISTS board_failed ON board_index(lane,attention DESC,at DESC,id DESC) WHERE bad=1;
CREATE INDEX IF NOT EXISTS board_owner_failed ON board_index(lane,owner,attention DESC,at DESC,id DESC) WHERE bad=1;
CREATE TABLE IF NOT EXISTS rows(kind TEXT NOT NULL,key TEXT NOT NULL,agent TEXT NOT NULL,created REAL NOT NULL,body TEXT NOT NULL,mobile INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(kind,key)) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS row_chat ON rows(agent,created,kind,key);
CREATE TABLE IF NOT EXISTS chats(agent TEXT PRIMARY KEY) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS needs(id INTEGER PRIMARY KEY,open INTEGER NOT NULL,body TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS need_list ON needs(open,id);
CREATE TABLE IF NOT EXISTS agents(name TEXT PRIMARY KEY,body TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS extra(kind TEXT NOT NULL,key TEXT NOT NULL,body TEXT NOT NULL,task INTEGER,PRIMARY KEY(kind,key)) WITHOUT ROWID;
""");
            // Triggers are dropped before board_counts because they write into it, and the table
            // is recreated empty on every open. board_index may still hold rows from an earlier
            // run, but boardReady starts false, so the first board read rebuilds both tables
            // together.
            Exec(NoCountTriggers + "DROP TABLE IF EXISTS board_counts;" + CountsTable + CountTriggers);
        }
        catch { Dispose(); throw; }
    }

    private void Check(int result)
    {
        // Any non-zero SQLite result becomes an IOException, the type the apply paths expect from
        // a failing ROLLBACK. Callers that step statements test for Row and Done themselves before
        // calling this.
        if (result != 0)
            throw new IOException(db == 0 ? "SQLite could not open the state file." : Marshal.PtrToStringUTF8(sqlite3_errmsg(db)));
    }
    /// <summary>
    /// sqlite3_exec runs every statement in the string in turn, which the schema and multi-DELETE
    /// strings rely on.
    /// </summary>
    private void Exec(string sql) => Check(sqlite3_exec(db, sql, 0, 0, 0));
    // Statements are prepared once per connection and re-used.
    private nint Prepare(string sql)
    {
        // After Dispose the handle is zero, and every statement-based call stops here.
        ObjectDisposedException.ThrowIf(db == 0, this);
        if (!statements.TryGetValue(sql, out nint statement))
        {
            Check(sqlite3_prepare_v2(db, sql, -1, out statement, 0));
            statements.Add(sql, statement);
        }
        // Reset and cleared bindings make the cached statement start fresh even if an earlier
        // caller stopped mid-step; unbound parameters read as NULL, which IndexTask relies on for
        // absent waiting and parent values.
        sqlite3_reset(statement);
        Check(sqlite3_clear_bindings(statement));
        return statement;
    }
    /// <summary>
    /// Length -1 reads to the terminator, and the final -1 is SQLite's transient marker, so SQLite
    /// keeps its own copy of the text.
    /// </summary>
    private void Bind(nint s, int index, string value) => Check(sqlite3_bind_text(s, index, value, -1, -1));
    /// <summary>
    /// For statements that return no rows: Done passes, while Row or an error reaches Check and
    /// throws. The statement is not reset here; the next Prepare does that.
    /// </summary>
    private void Finish(nint s) { int r = sqlite3_step(s); if (r != Done) Check(r); }
    /// <summary>
    /// The null-forgiving result assumes a non-NULL column; the callers read NOT NULL columns or
    /// filtered values through it.
    /// </summary>
    private static string Text(nint s, int column) => Marshal.PtrToStringUTF8(sqlite3_column_text(s, column))!;

    public StateCursor Cursor
    {
        get
        {
            lock (gate)
            {
                // meta holds at most one row, forced by the singleton CHECK, and none exists until
                // the first snapshot commits.
                nint s = Prepare("SELECT db_id,seq FROM meta WHERE singleton=1");
                try
                {
                    // An empty meta table gives a null cursor, which ApplyDelta rejects and the
                    // read guards treat as a mismatch.
                    int r = sqlite3_step(s); if (r == Done) return null;
                    if (r != Row) Check(r);
                    return new StateCursor(Text(s, 0), sqlite3_column_int64(s, 1));
                }
                finally { sqlite3_reset(s); }
            }
        }
    }
    private void Mark(string database, long seq)
    {
        // A snapshot with no "seq" property arrives here as -1 and fails, rolling back its whole
        // apply.
        if (database.Length == 0 || seq < 0) throw new InvalidDataException("Invalid state cursor.");
        // INSERT OR REPLACE on singleton key 1 overwrites the one cursor row.
        nint s = Prepare("INSERT OR REPLACE INTO meta VALUES(1,?,?)");
        Bind(s, 1, database); Check(sqlite3_bind_int64(s, 2, seq)); Finish(s);
    }

    private string Header(string field)
    {
        // Headers are stored as raw JSON text under kind 'header'; the result is null when the key
        // was never stored.
        nint s = Prepare("SELECT body FROM extra WHERE kind='header' AND key=?"); Bind(s, 1, field);
        try { return sqlite3_step(s) == Row ? Text(s, 0) : null; } finally { sqlite3_reset(s); }
    }
    /// <summary>
    /// Called right after BEGIN and paired with EndTxCache in a finally. With track false nothing
    /// is staged, because the caller resets every cache after COMMIT.
    /// </summary>
    private void BeginTxCache(bool track)
    {
        inTx = true;
        txSkipTracking = !track;
        txForgetSlices = false;
        txClearOpenIds = false;
        // Heads are collected only when the board is ready; otherwise the next read rebuilds the
        // index from scratch.
        txChangedHeads = track && boardReady ? [] : null;
    }
    /// <summary>
    /// Clears the staged state, so callers copy txForgetSlices, txClearOpenIds and txChangedHeads
    /// before their finally runs.
    /// </summary>
    private void EndTxCache()
    {
        inTx = false;
        txSkipTracking = false;
        txForgetSlices = false;
        txClearOpenIds = false;
        txChangedHeads = null;
    }
    /// <summary>
    /// Outside a transaction the cache is dropped at once; inside one it is only staged.
    /// </summary>
    private void MarkSlicesDirty()
    {
        if (inTx) { if (!txSkipTracking) txForgetSlices = true; }
        else ForgetSlices();
    }
    private void MarkOpenIdsDirty()
    {
        if (inTx) { if (!txSkipTracking) txClearOpenIds = true; }
        else openIds = null;
    }
    /// <summary>
    /// Outside a transaction ids are collected only when the board is ready, since a rebuild
    /// re-reads every head anyway.
    /// </summary>
    private void MarkHeadChanged(long id)
    {
        if (inTx) { if (!txSkipTracking) txChangedHeads?.Add(id); }
        else if (boardReady) changedHeads.Add(id);
    }

    // ---------------------------------------------------------------- apply

    // A snapshot replaces the whole state; history, chat rows and chats are kept only when the
    // database and its mask still match.
    public KeptRows ApplySnapshot(
        ReadOnlySpan<byte> snapshot,
        bool reset = false,
        bool opened = false)
    {
        // Reported to the caller for its chat and history: Kept unless the checks below lower it.
        KeptRows result = KeptRows.Kept;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(db == 0, this);
            // indexReplaced records that history was wiped; committed gates every in-memory change
            // made after the transaction.
            bool indexReplaced = false, committed = false;
            // IMMEDIATE takes the write lock before the cursor and mask are read, so the
            // keep-or-drop decision and the writes see the same file.
            Exec("BEGIN IMMEDIATE");
            BeginTxCache(track: false);
            try
            {
                // On a file with no cursor yet, previousDatabase is null, so the first snapshot
                // takes the different-database path.
                string previousDatabase = Cursor?.Database;
                // The stored mask and the snapshot's are compared as raw JSON text.
                string previousMask = Header("mask");
                (string database, string masks) fresh = SnapshotHead(snapshot);
                if (previousDatabase == fresh.database)
                {
                    // Same database: a missing or null mask gives Unknown, a different mask
                    // gives Masked. A different database gives Unknown only for a reset and
                    // otherwise stays Kept, though its rows are still dropped below.
                    result = fresh.masks == null ? KeptRows.Unknown
                        : fresh.masks != previousMask ? KeptRows.Masked : KeptRows.Kept;
                }
                else if (reset)
                {
                    result = KeptRows.Unknown;
                }
                // Example: same database, stored mask {"a":1} and snapshot mask {"a":2} give
                // Masked, so history, chat rows and the chats list are wiped.
                if (previousDatabase != fresh.database || result != KeptRows.Kept)
                {
                    Exec("DELETE FROM history; DELETE FROM rows; DELETE FROM chats;");
                    indexReplaced = true;
                }
                else
                {
                    // On a reset that keeps rows, chat rows stored from deltas (mobile 0) become
                    // mobile 2: ReadChatWindow still normalises them, but RememberChat may now
                    // overwrite them with received items.
                    if (reset) Exec("UPDATE rows SET mobile=2 WHERE mobile=0");
                    // Emptying chats makes TookChat false for every agent, so each agent's next
                    // RememberChat writes its kept items again.
                    if (opened) Exec("DELETE FROM chats");
                }
                // These kinds are cleared on every snapshot; board_index is left as is here and
                // rebuilt on the next read because boardReady becomes false after commit.
                Exec("DELETE FROM tasks; DELETE FROM needs; DELETE FROM agents; DELETE FROM extra;");

                // A second pass over the same bytes; SnapshotHead only peeked at db and mask.
                Utf8JsonReader reader = new(snapshot);
                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) throw new JsonException();
                string database = null; long seq = -1;
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    string name = reader.GetString();
                    // Moves onto the property's value, so each branch below starts on its first
                    // token.
                    if (!reader.Read()) throw new JsonException();
                    if (name == "db") database = reader.GetString();
                    else if (name == "seq") seq = reader.GetInt64();
                    else if (name is "recent" or "answered_needs")
                    {
                        using JsonDocument document = JsonDocument.ParseValue(ref reader);
                        // Besides the header list, these sections also store their rows as tasks
                        // or needs.
                        MobileSection(name, document.RootElement);
                    }
                    else if (name is "changes" or "tombstones") throw new InvalidDataException("A delta is not a snapshot.");
                    else if (name is "tasks" or "needs" or "holds" or "notes" or "goals" or "messages" or "outcomes" or "reports" or "agents"
                             or "steers" or "permissions" or "responsibilities")
                    {
                        // Each list kind must be an array, and every element is stored through Put
                        // under its own key.
                        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException();
                        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                        {
                            using JsonDocument document = JsonDocument.ParseValue(ref reader);
                            JsonElement value = document.RootElement;
                            Put(name, Key(name, value), value);
                        }
                    }
                    else
                    {
                        using JsonDocument document = JsonDocument.ParseValue(ref reader);
                        // Any other property, such as mask or the mobile sections, becomes a
                        // header row named after it; RestoreMobile writes these back as top-level
                        // properties.
                        Put("header", name, document.RootElement);
                    }
                }
                // Rejects trailing content and a snapshot whose db differs from the one used to
                // decide what to keep.
                if (reader.TokenType != JsonTokenType.EndObject || reader.Read() || database == null || database != fresh.database)
                    throw new JsonException();
                Mark(database, seq);
                Exec("COMMIT");
                committed = true;
            }
            catch
            {
                // A failing ROLLBACK is swallowed so the apply's own exception is the one
                // rethrown.
                try { Exec("ROLLBACK"); } catch (IOException) { }
                throw;
            }
            finally { EndTxCache(); }
            // Only after the replaced snapshot is committed: a failed apply leaves the database that
            // is still on disk, so its cache must stay as it was.
            if (committed)
            {
                // With history wiped, indexedHistory null and historyLoaded true make a later null
                // reading a no-op, while any non-null reading triggers a full rebuild.
                if (indexReplaced)
                {
                    indexedHistory = null;
                    historyLoaded = true;
                }
                // Every derived cache refers to the replaced rows, so all are dropped and the
                // board is rebuilt on the next read.
                boardReady = false;
                boardSnapshot = null;
                changedHeads.Clear();
                lastBoard = null;
                agentSlices.Clear();
                openIds = null;
                ForgetSlices();
                // A snapshot rewrites most tables, so the WAL is checkpointed and truncated
                // straight away.
                unsettled = true;
                Settle();
            }
        }
        return result;
    }

    // The database id and the mask header; a null mask counts as absent.
    internal static (string Db, string Login) SnapshotHead(ReadOnlySpan<byte> snapshot)
    {
        // Reads only the top level: db as a string, mask as its raw JSON, and every other value is
        // skipped without being parsed.
        Utf8JsonReader reader = new(snapshot);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException();
        string database = null; string mask = null;
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string name = reader.GetString();
            if (!reader.Read()) throw new JsonException();
            if (name == "db") database = reader.GetString();
            else if (name == "mask")
            {
                using JsonDocument value = JsonDocument.ParseValue(ref reader);
                mask = value.RootElement.GetRawText();
            }
            else reader.Skip();
        }
        // Example: {"db":"x","mask":null} gives ("x", null), the same as a snapshot with no mask
        // at all.
        return (database, mask is null or "null" ? null : mask);
    }

    public void Settle()
    {
        lock (gate)
        {
            // Nothing to do unless an apply asked for it, or after Dispose.
            if (!unsettled || db == 0) return;
            nint s = 0;
            // A failure only leaves unsettled as it was, for the next call.
            try
            {
                // TRUNCATE copies the WAL into the database file and empties the log.
                s = Prepare("PRAGMA wal_checkpoint(TRUNCATE)");
                int r = sqlite3_step(s);
                if (r != Row) Check(r);
                // The first result column is non-zero when the checkpoint was blocked, so
                // unsettled stays set for the next call.
                unsettled = sqlite3_column_int64(s, 0) != 0;
            }
            catch (IOException) { }
            finally { if (s != 0) sqlite3_reset(s); }
        }
    }
    /// <summary>
    /// Entry for packets from the hub: one marked reset without changes is a whole snapshot and
    /// replaces the state; anything else goes to the delta path, which rejects reset packets.
    /// </summary>
    public void ApplyDelta(ReadOnlyMemory<byte> packet)
    {
        using JsonDocument packetDocument = JsonDocument.Parse(packet);
        JsonElement document = packetDocument.RootElement;
        // reset must be a JSON boolean here; GetBoolean throws on any other kind.
        if (document.TryGetProperty("reset", out JsonElement reset) && reset.GetBoolean() && !document.TryGetProperty("changes", out _))
        {
            ApplySnapshot(packet.Span, reset: true);
            return;
        }
        ApplyDelta(document);
    }
    /// <summary>
    /// Applies one delta in a single write transaction. It must start at or before the stored
    /// sequence and end at or after its start, so overlapping packets are accepted, and one that
    /// ends at or below the stored sequence commits without changes.
    /// </summary>
    internal void ApplyDelta(JsonElement delta)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(db == 0, this);
            bool reopened = false, committed = false;
            bool tableReplaced = false, forgotSlices = false, forgotOpenIds = false;
            HashSet<long> changedIds = null;
            Exec("BEGIN IMMEDIATE");
            // Tracking is on, so Put and Delete stage which caches and index rows need refreshing.
            BeginTxCache(track: true);
            try
            {
                string database = delta.GetProperty("db").GetString();
                long since = delta.GetProperty("since").GetInt64(), end = delta.GetProperty("seq").GetInt64();
                StateCursor cursor = Cursor;
                // Example: stored seq 10. since 8 with seq 12 applies; since 11 is a gap and
                // throws; since 8 with seq 9 passes but writes nothing.
                if (cursor == null || delta.GetProperty("reset").GetBoolean() || cursor.Database != database || since < 0 || end < since || since > cursor.Seq)
                    throw new InvalidDataException("The state snapshot and delta have different cursors.");
                if (end > cursor.Seq)
                {
                    // Tombstones, then changes, then mobile sections: a key both deleted and
                    // changed ends with its new value, and a patch section reads a full list
                    // stored earlier in the same delta.
                    string previousMask = Header("mask");
                    foreach (JsonElement item in delta.GetProperty("tombstones").EnumerateArray())
                        Delete(item.GetProperty("kind").GetString(), item.GetProperty("key").GetString());
                    foreach (JsonElement item in delta.GetProperty("changes").EnumerateArray())
                        Put(item.GetProperty("kind").GetString(), item.GetProperty("key").GetString(), item.GetProperty("value"));
                    foreach (string name in MobileSections)
                        if (delta.TryGetProperty(name, out JsonElement value)) MobileSection(name, value);
                    // The mask header can change through a change of kind header; if its raw text
                    // differs afterwards, stored history and chat are wiped.
                    if (Header("mask") != previousMask)
                    {
                        Exec("DELETE FROM history; DELETE FROM rows; DELETE FROM chats;");
                        tableReplaced = true;
                    }
                    // The cursor moves to the delta's end only when something was applied.
                    Mark(database, end);
                }
                Exec("COMMIT");
                committed = true;
                // Captured before EndTxCache clears them.
                forgotSlices = txForgetSlices;
                forgotOpenIds = txClearOpenIds;
                changedIds = txChangedHeads;
            }
            catch
            {
                try { Exec("ROLLBACK"); } catch (IOException) { }
                throw;
            }
            finally { EndTxCache(); }
            // After the commit: a failed apply leaves the database that is still on disk, so its
            // cache must stay as it was.
            if (committed)
            {
                // A wipe invalidates everything the way a snapshot does, so the staged marks are
                // discarded in favour of a full reset.
                if (tableReplaced)
                {
                    indexedHistory = null;
                    historyLoaded = true;
                    boardReady = false;
                    boardSnapshot = null;
                    changedHeads.Clear();
                    lastBoard = null;
                    agentSlices.Clear();
                    openIds = null;
                    ForgetSlices();
                    unsettled = true;
                }
                else
                {
                    // Otherwise only the staged marks are applied, and changed ids join
                    // changedHeads for the next board read.
                    if (forgotSlices) ForgetSlices();
                    if (forgotOpenIds) openIds = null;
                    if (changedIds is { Count: > 0 }) changedHeads.UnionWith(changedIds);
                }
                // Settle checkpoints only when unsettled was set, here or by an earlier apply.
                Settle();
            }
        }
    }

    /// <summary>
    /// Stores one mobile section. Patch sections are expanded against the stored full list and fed
    /// back in as that list; full lists also update the task or need rows they carry; every section
    /// except mobile_agents ends as a header row.
    /// </summary>
    private void MobileSection(string name, JsonElement value)
    {
        if (name is "recent_patch" or "answered_patch")
        {
            string list = name == "recent_patch" ? "recent" : "answered_needs";
            // The previous full list is required; without it the patch has nothing to apply to and
            // the whole delta rolls back.
            nint s = Prepare("SELECT body FROM extra WHERE kind='header' AND key=?"); Bind(s, 1, list);
            if (sqlite3_step(s) != Row) throw new InvalidDataException("Missing the previous mobile list.");
            string previous = Text(s, 0); sqlite3_reset(s);
            if (list == "recent")
            {
                // The patched list is serialised and handled as a full list, so it takes the same
                // row-pruning path below.
                var rows = OrderedPatch(JsonSerializer.Deserialize(previous, CoreJson.Default.MobileTaskHeadArray) ?? [],
                    value, t => t.Id, CoreJson.Default.MobileTaskHead);
                MobileSection(list, JsonSerializer.SerializeToElement(rows, CoreJson.Default.MobileTaskHeadArray));
            }
            else
            {
                var rows = OrderedPatch(JsonSerializer.Deserialize(previous, CoreJson.Default.OwnerNeedArray) ?? [],
                    value, n => n.Id, CoreJson.Default.OwnerNeed);
                MobileSection(list, JsonSerializer.SerializeToElement(rows, CoreJson.Default.OwnerNeedArray));
            }
            return;
        }
        if (name == "mobile_agents")
        {
            // Agents from this section are upserted one by one, and no header row is kept for
            // them.
            foreach (JsonElement row in value.EnumerateArray()) Put("agents", Key("agents", row), row);
            return;
        }
        // Example: stored recent list has ids 1,2,3 and the new one 2,3,4. Id 1 is deleted from
        // tasks only if its row is in a terminal state; a still-open task 1 stays stored. Then 2,
        // 3 and 4 are upserted.
        if (name is "recent" or "answered_needs")
        {
            string kind = name == "recent" ? "tasks" : "needs";
            // The new list's keys, used to find entries the previous list had and this one
            // dropped.
            HashSet<string> keys = [.. value.EnumerateArray().Select(row => Key(kind, row))];
            nint o = Prepare("SELECT body FROM extra WHERE kind='header' AND key=?"); Bind(o, 1, name);
            if (sqlite3_step(o) == Row)
            {
                using JsonDocument previous = JsonDocument.Parse(Text(o, 0));
                string[] gone = [.. previous.RootElement.EnumerateArray().Select(row => Key(kind, row)).Where(key => !keys.Contains(key))];
                // Released once read; the loop works from the parsed copy in previous.
                sqlite3_reset(o);
                foreach (string stale in gone)
                {
                    nint s = Prepare(kind == "tasks"
                        ? "SELECT 1 FROM tasks WHERE id=? AND state IN ('completed','failed','rejected','canceled')"
                        : "SELECT 1 FROM needs WHERE id=? AND open=0");
                    // For needs, only answered ones (open 0) are removed; an open need leaving the
                    // list stays stored.
                    Bind(s, 1, stale); bool hidden = sqlite3_step(s) == Row; sqlite3_reset(s);
                    if (hidden) Delete(kind, stale);
                }
            }
            foreach (JsonElement row in value.EnumerateArray()) Put(kind, Key(kind, row), row);
        }
        // The section itself is stored as a header under its own name, except mobile_counts,
        // stored as counts.
        Put("header", name == "mobile_counts" ? "counts" : name, value);
    }

    // Applies a patch's changed rows over the previous list and returns them in the patch's order.
    internal static T[] OrderedPatch<T>(IReadOnlyList<T> previous, JsonElement patch, Func<T, long> id, JsonTypeInfo<T> type) where T : class
    {
        // ToDictionary throws if the previous list repeats an id.
        Dictionary<long, T> kept = previous.ToDictionary(id);
        foreach (JsonElement row in patch.GetProperty("rows").EnumerateArray())
        {
            T item = JsonSerializer.Deserialize(row, type) ?? throw new JsonException();
            // Rows replace or add entries by id.
            kept[id(item)] = item;
        }
        // Each ordered id is removed as it is taken, so an id named twice, or one in neither the
        // list nor the rows, throws, and previous entries the order omits are dropped. Example:
        // previous A(1),B(2), rows B'(2), order [2,1] gives [B',A]; order [2,3] throws.
        return [.. patch.GetProperty("order").EnumerateArray().Select(key =>
            kept.Remove(key.GetInt64(), out T item) ? item : throw new InvalidDataException("Missing mobile list entry."))];
    }

    // A compact snapshot rebuilt from the stored headers, open tasks and needs, holds, outcomes and agents.
    internal SnapshotReading RestoreMobile()
    {
        lock (gate)
        {
            // A deferred transaction gives all the SELECTs below one consistent view of the file.
            Exec("BEGIN");
            try
            {
                // A file with no snapshot yet cannot be restored.
                StateCursor cursor = Cursor ?? throw new InvalidDataException("Missing state cursor.");
                using MemoryStream stream = new();
                using (Utf8JsonWriter json = new(stream))
                {
                    json.WriteStartObject();
                    json.WriteString("db", cursor.Database);
                    json.WriteNumber("seq", cursor.Seq);
                    // Each header becomes a top-level property with its stored JSON copied as is.
                    nint headers = Prepare("SELECT key,body FROM extra WHERE kind='header'");
                    int r;
                    while ((r = sqlite3_step(headers)) == Row)
                    {
                        json.WritePropertyName(Text(headers, 0));
                        // true skips validation of the raw JSON, which was written by GetRawText
                        // or the serializer when stored.
                        json.WriteRawValue(Text(headers, 1), true);
                    }
                    if (r != Done) Check(r);
                    // Only open tasks and open needs are written; terminal tasks and answered
                    // needs stay in their tables.
                    WriteList(json, "tasks", "SELECT body FROM tasks WHERE state NOT IN ('completed','failed','rejected','canceled') ORDER BY id");
                    WriteList(json, "needs", "SELECT body FROM needs WHERE open=1 ORDER BY id");
                    // Keys are text, so holds and outcomes are cast to integers to sort
                    // numerically, 2 before 10.
                    WriteList(json, "holds", "SELECT body FROM extra WHERE kind='holds' ORDER BY CAST(key AS INTEGER)");
                    WriteList(json, "outcomes", "SELECT body FROM extra WHERE kind='outcomes' ORDER BY CAST(key AS INTEGER)");
                    // rowid order is the order agents were first inserted, since the upsert in Put
                    // keeps an existing rowid.
                    WriteList(json, "agents", "SELECT body FROM agents ORDER BY rowid");
                    json.WriteEndObject();
                }
                byte[] bytes = stream.ToArray();
                // The bytes are decoded before COMMIT; a decode failure rolls back the read
                // transaction and propagates.
                SnapshotReading reading = new(HubDecode.Snapshot(bytes), null, bytes);
                Exec("COMMIT");
                return reading;
            }
            catch { Exec("ROLLBACK"); throw; }
        }
    }
    /// <summary>
    /// Writes one JSON array named label from the single body column of sql, copying each body as
    /// raw JSON.
    /// </summary>
    private void WriteList(Utf8JsonWriter json, string label, string sql)
    {
        json.WriteStartArray(label);
        nint s = Prepare(sql);
        int r;
        while ((r = sqlite3_step(s)) == Row) json.WriteRawValue(Text(s, 0), true);
        if (r != Done) Check(r);
        json.WriteEndArray();
    }

    /// <summary>
    /// Agents are keyed by name, messages by request_id, everything else by id. ToString gives a
    /// string's value or a number's raw text, so id 42 and "42" give the same key.
    /// </summary>
    private static string Key(string kind, JsonElement value) => value.GetProperty(kind switch { "agents" => "name", "messages" => "request_id", _ => "id" }).ToString();

    // `key` is the row's primary key for its kind.
    private void Put(string kind, string key, JsonElement value)
    {
        if (kind is "tasks" or "holds" or "outcomes") MarkSlicesDirty();
        if (kind == "needs") MarkOpenIdsDirty();
        // Runs before the write, while the stored row still holds the old task link or question
        // whose tasks must also be refreshed.
        TrackDependency(kind, key, value);
        nint s;
        if (kind == "tasks")
        {
            IndexTask("tasks", key, value);
            return;
        }
        else if (kind == "needs")
        {
            s = Prepare("INSERT OR REPLACE INTO needs VALUES(?,?,?)");
            // A need is open unless answer holds a non-null value, and a non-null answered closes
            // it too. Example: {"answer":null,"answered":12.5} is stored closed.
            bool open = !value.TryGetProperty("answer", out JsonElement answer) || answer.ValueKind == JsonValueKind.Null;
            if (value.TryGetProperty("answered", out JsonElement answered) && answered.ValueKind != JsonValueKind.Null) open = false;
            Check(sqlite3_bind_int64(s, 2, open ? 1 : 0));
            Bind(s, 3, value.GetRawText());
        }
        else if (kind is "reports" or "messages")
        {
            // Chat rows keep the server's JSON; the mobile column takes its default 0, which sends
            // the row through ChatItem on read.
            s = Prepare("INSERT OR REPLACE INTO rows(kind,key,agent,created,body) VALUES(?,?,?,?,?)");
            Bind(s, 1, kind); Bind(s, 2, key);
            // Messages belong to their recipient and reports to their agent; a JSON null there
            // files the row under manager, while a missing property throws.
            Bind(s, 3, (kind == "messages" ? value.GetProperty("recipient").GetString() : value.GetProperty("agent").GetString()) ?? "manager");
            Check(sqlite3_bind_double(s, 4, value.GetProperty("created").GetDouble()));
            Bind(s, 5, value.GetRawText());
            Finish(s);
            return;
        }
        else if (kind == "agents")
        {
            // An upsert keeps the agent's rowid, which orders the restored list.
            s = Prepare("INSERT INTO agents VALUES(?,?) ON CONFLICT(name) DO UPDATE SET body=excluded.body");
            // The name goes to ?1 in the shared tail below.
            Bind(s, 2, value.GetRawText());
        }
        else
        {
            // Every other kind, headers included, lands in extra; holds and outcomes also record
            // their task id so TasksForNeeds and TrackDependency can find them, otherwise task
            // stays NULL.
            s = Prepare("INSERT OR REPLACE INTO extra(kind,key,body,task) VALUES(?,?,?,?)");
            Bind(s, 1, kind); Bind(s, 2, key); Bind(s, 3, value.GetRawText());
            if ((kind == "holds" || kind == "outcomes") && value.TryGetProperty("task", out JsonElement task))
                Check(sqlite3_bind_int64(s, 4, task.GetInt64()));
            Finish(s);
            return;
        }
        // Shared tail for needs and agents, whose key is ?1.
        Bind(s, 1, key);
        Finish(s);
    }
    /// <summary>
    /// Mirrors Put's bookkeeping: caches are marked and links read before the row disappears.
    /// </summary>
    private void Delete(string kind, string key)
    {
        if (kind is "tasks" or "holds" or "outcomes") MarkSlicesDirty();
        if (kind == "needs") MarkOpenIdsDirty();
        TrackDependency(kind, key, null);
        // For tasks the old parent is read before the delete, so the parent's index row is
        // refreshed too.
        if (kind == "tasks") TrackTask(key, null, "tasks");
        // messages and reports live in rows and are matched by key and kind; any other unlisted
        // kind, headers included, is removed from extra.
        string sql = kind switch { "tasks" => "DELETE FROM tasks WHERE id=?", "needs" => "DELETE FROM needs WHERE id=?", "agents" => "DELETE FROM agents WHERE name=?", "messages" or "reports" => "DELETE FROM rows WHERE key=? AND kind=?", _ => "DELETE FROM extra WHERE key=? AND kind=?" };
        nint s = Prepare(sql);
        Bind(s, 1, key);
        // Only the two-parameter deletes take the kind at ?2.
        if (kind is not "tasks" and not "needs" and not "agents") Bind(s, 2, kind);
        Finish(s);
    }

    /// <summary>
    /// Columns and Counts are per lane; Owners lists every owner in board_index whatever agent
    /// filter was used; EndedRest is the Done count minus the tasks that ended badly; Waits and
    /// Subtasks cover the Waiting column only.
    /// </summary>
    internal sealed record BoardWindow(
        IReadOnlyDictionary<ActivityColumn, IReadOnlyList<MobileTaskHead>> Columns,
        IReadOnlyDictionary<ActivityColumn, int> Counts,
        List<string> Owners,
        int EndedRest,
        IReadOnlyDictionary<long, OwnerWait> Waits,
        IReadOnlyDictionary<long, IReadOnlyList<string>> Subtasks);
    /// <summary>
    /// Record equality lets an identical follow-up request reuse lastBoard.
    /// </summary>
    private sealed record PageKey(string Agent, double? After, int Limit, bool Expanded);
    /// <summary>
    /// The last board read with its key; cleared whenever board_index changes.
    /// </summary>
    private (PageKey key, BoardWindow window)? lastBoard;
    /// <summary>
    /// Fleet instance board_index was last brought up to date for, compared by reference.
    /// </summary>
    private MobileSnapshot boardSnapshot;
    /// <summary>
    /// True once board_index and board_counts match every stored task; false forces a full rebuild
    /// on the next read.
    /// </summary>
    private bool boardReady;
    /// <summary>
    /// Fleet features the classification depends on; a change forces a full rebuild.
    /// </summary>
    private (bool works, bool outcome) boardFeatures;

    private const string CountsTable = "CREATE TABLE board_counts(lane INTEGER NOT NULL,owner TEXT NOT NULL,n INTEGER NOT NULL,bad INTEGER NOT NULL,open INTEGER NOT NULL,PRIMARY KEY(lane,owner)) WITHOUT ROWID;";
    /// <summary>
    /// Keep board_counts equal to a GROUP BY over board_index per lane and owner. Example: a task
    /// of owner a moving from lane 1 to lane 2 decrements (1,a) and increments (2,a). Counters that
    /// fall to zero stay as rows, which BoardCounts filters out.
    /// </summary>
    private const string CountTriggers =
        "CREATE TRIGGER board_count_in AFTER INSERT ON board_index BEGIN\n" +
        "    INSERT INTO board_counts VALUES(new.lane,new.owner,1,new.bad,new.open) ON CONFLICT(lane,owner) DO UPDATE SET n=n+1,bad=bad+excluded.bad,open=open+excluded.open;\nEND;\n" +
        "CREATE TRIGGER board_count_out AFTER DELETE ON board_index BEGIN\n" +
        "    UPDATE board_counts SET n=n-1,bad=bad-old.bad,open=open-old.open WHERE lane=old.lane AND owner=old.owner;\nEND;\n" +
        "CREATE TRIGGER board_count_move AFTER UPDATE OF lane,owner,bad,open ON board_index BEGIN\n" +
        "    UPDATE board_counts SET n=n-1,bad=bad-old.bad,open=open-old.open WHERE lane=old.lane AND owner=old.owner;\n" +
        "    INSERT INTO board_counts VALUES(new.lane,new.owner,1,new.bad,new.open) ON CONFLICT(lane,owner) DO UPDATE SET n=n+1,bad=bad+excluded.bad,open=open+excluded.open;\nEND;";
    /// <summary>
    /// Used by the constructor to remove the triggers before board_counts is dropped and recreated.
    /// </summary>
    private const string NoCountTriggers = "DROP TRIGGER IF EXISTS board_count_in; DROP TRIGGER IF EXISTS board_count_out; DROP TRIGGER IF EXISTS board_count_move;";

    /// <summary>
    /// SQLite's step results for another row and for completion.
    /// </summary>
    private const int Row = 100;
    private const int Done = 101;

    // The newest tasks of one state, below `before`.
    public IReadOnlyList<string> BoardPage(string state, long before = long.MaxValue, int limit = 50)
        => Page("SELECT body FROM tasks WHERE state=? AND id<? ORDER BY id DESC LIMIT ?", state, before, limit);

    // --------------------------------------------------------------- reading

    internal void RememberChat(
        string agent,
        IReadOnlyList<MobileChatItem> kept,
        IReadOnlyList<MobileChatItem> received,
        bool first = false)
    {
        // Merges an agent's chat window into rows in one write transaction. kept items are written
        // only the first time the agent is recorded in chats and never overwrite a stored row;
        // received items overwrite rows written by this method or marked by a reset, but not rows
        // stored from deltas.
        lock (gate)
        {
            Exec("BEGIN IMMEDIATE");
            try
            {
                // An agent already recorded has had its kept items written before.
                if (TookChat(agent)) kept = [];
                nint c = Prepare("INSERT OR IGNORE INTO chats(agent) VALUES(?)");
                Bind(c, 1, agent); Finish(c);
                // On a first load the received window may not join what is stored. Example: stored
                // rows reach created 40, received starts at 50 and no kept item is at 50 or later,
                // so rows older than 50 are deleted and kept is dropped, leaving no gap in the
                // stored history.
                if (first && received.Count > 0)
                {
                    double oldest = received.Min(i => i.Ts);
                    nint has = Prepare("SELECT EXISTS(SELECT 1 FROM rows WHERE agent=? AND created>=?)");
                    Bind(has, 1, agent); Check(sqlite3_bind_double(has, 2, oldest));
                    bool any;
                    try
                    {
                        int r = sqlite3_step(has); if (r != Row) Check(r);
                        any = sqlite3_column_int64(has, 0) != 0;
                    }
                    finally { sqlite3_reset(has); }
                    if (!any && !kept.Any(i => i.Ts >= oldest))
                    {
                        nint z = Prepare("DELETE FROM rows WHERE agent=? AND created<?");
                        Bind(z, 1, agent); Check(sqlite3_bind_double(z, 2, oldest)); Finish(z);
                        kept = [];
                    }
                }
                (IReadOnlyList<MobileChatItem> items, bool mobile)[] sets =
                    [(kept, false), (received, true)];
                foreach ((IReadOnlyList<MobileChatItem> items, bool mobile) in sets)
                {
                    // mobile 1 marks JSON already in chat item shape. Received items update only
                    // rows whose mobile is non-zero, so server-shaped rows from deltas win; kept
                    // items never update.
                    string update = mobile
                        ? "INSERT INTO rows(kind,key,agent,created,body,mobile) VALUES(?,?,?,?,?,1) ON CONFLICT(kind,key) DO UPDATE SET body=excluded.body,mobile=1 WHERE rows.mobile<>0"
                        : "INSERT INTO rows(kind,key,agent,created,body,mobile) VALUES(?,?,?,?,?,1) ON CONFLICT(kind,key) DO NOTHING";
                    foreach (MobileChatItem item in items)
                    {
                        nint s = Prepare(update);
                        // Item kinds map to stored kinds: message to messages, anything else to
                        // reports.
                        Bind(s, 1, item.Kind == "message" ? "messages" : "reports");
                        Bind(s, 2, item.Key); Bind(s, 3, agent);
                        Check(sqlite3_bind_double(s, 4, item.Ts));
                        Bind(s, 5, JsonSerializer.Serialize(item, CoreJson.Default.MobileChatItem));
                        Finish(s);
                    }
                }
                Exec("COMMIT");
            }
            catch { Exec("ROLLBACK"); throw; }
        }
    }
    /// <summary>
    /// True once RememberChat has recorded the agent, until a wipe or an opened snapshot empties
    /// chats.
    /// </summary>
    internal bool TookChat(string agent)
    {
        lock (gate)
        {
            nint s = Prepare("SELECT EXISTS(SELECT 1 FROM chats WHERE agent=?)");
            Bind(s, 1, agent);
            try
            {
                int r = sqlite3_step(s); if (r != Row) Check(r);
                return sqlite3_column_int64(s, 0) != 0;
            }
            finally { sqlite3_reset(s); }
        }
    }
    /// <summary>
    /// Reads the newest limit rows, newest first, then reverses them so the result runs oldest to
    /// newest.
    /// </summary>
    internal List<MobileChatItem> ReadChatWindow(string agent, int limit)
    {
        lock (gate)
        {
            // Ties on created are broken by kind then key, the same order ChatWindow uses.
            nint s = Prepare("SELECT kind,key,body,mobile FROM rows WHERE agent=? ORDER BY created DESC,kind DESC,key DESC LIMIT ?");
            Bind(s, 1, agent);
            Check(sqlite3_bind_int64(s, 2, limit));
            List<MobileChatItem> result = [];
            try
            {
                int r;
                while ((r = sqlite3_step(s)) == Row)
                {
                    string key = Text(s, 1), body = Text(s, 2);
                    // mobile 1 rows already hold a chat item; rows with 0 or 2 keep the server's
                    // shape and go through ChatItem.
                    MobileChatItem item = sqlite3_column_int64(s, 3) == 1
                        ? JsonSerializer.Deserialize(body, CoreJson.Default.MobileChatItem) ?? throw new JsonException()
                        : ChatItem(Text(s, 0), body);
                    // The stored key column replaces whatever key the body carried.
                    result.Add(item with { Key = key });
                }
                if (r != Done) Check(r);
            }
            finally { sqlite3_reset(s); }
            result.Reverse();
            return result;
        }
    }
    // Rows stored from deltas keep the server's shape; they are normalised into chat items on read.
    private static MobileChatItem ChatItem(string kind, string json)
    {
        // Renames server fields onto chat item fields. For messages, answer_to is need_id only
        // when kind is answer, id comes from request_id, replaces from replaces_request_id, and
        // about is removed; then kind becomes message or report and ts takes created.
        System.Text.Json.Nodes.JsonObject row = System.Text.Json.Nodes.JsonNode.Parse(json).AsObject();
        if (kind == "messages")
        {
            // kind is read here before the overwrite below; DeepClone is needed because a JsonNode
            // can belong to only one parent.
            row["answer_to"] = row["kind"]?.GetValue<string>() == "answer" ? row["need_id"]?.DeepClone() : null;
            row["id"] = row["request_id"]?.DeepClone();
            row["replaces"] = row["replaces_request_id"]?.DeepClone();
            row.Remove("about");
        }
        row["kind"] = kind == "messages" ? "message" : "report";
        row["ts"] = row["created"]?.DeepClone();
        return JsonSerializer.Deserialize(row, CoreJson.Default.MobileChatItem) ?? throw new JsonException();
    }
    // One agent's newest chat rows, newest first.
    public IReadOnlyList<string> ChatWindow(string agent, int limit = 100) => Page("SELECT body FROM rows WHERE agent=? ORDER BY created DESC,kind DESC,key DESC LIMIT ?", agent, null, limit);
    // A page of open needs, newest first.
    public IReadOnlyList<string> OpenNeeds(long before = long.MaxValue, int limit = 50) => Page("SELECT body FROM needs WHERE open=1 AND id<? ORDER BY id DESC LIMIT ?", null, before, limit);
    /// <summary>
    /// Parameters are bound in order: scope if given, then before if given, then the limit.
    /// Example: BoardPage binds state ?1, before ?2, limit ?3; OpenNeeds binds before ?1, limit ?2;
    /// ChatWindow binds agent ?1, limit ?2.
    /// </summary>
    private List<string> Page(string sql, string scope, long? before, int limit)
    {
        lock (gate)
        {
            nint s = Prepare(sql);
            int binding = 1;
            if (scope != null) Bind(s, binding++, scope);
            if (before is { } position) Check(sqlite3_bind_int64(s, binding++, position));
            // The limit is clamped to 0..1000, so 5000 returns at most 1000 rows and a negative
            // limit returns none.
            Check(sqlite3_bind_int64(s, binding, Math.Clamp(limit, 0, 1000)));
            List<string> result = [];
            int r;
            while ((r = sqlite3_step(s)) == Row) result.Add(Text(s, 0));
            if (r != Done) Check(r);
            return result;
        }
    }

    // ------------------------------------------------------------- indexing

    private void TrackTask(string key, long? parent, string table)
    {
        // Marks the task, its new parent and its stored parent, so a parent whose children change
        // is reclassified. It must run before the row is written or deleted, while the old parent
        // is still readable.
        if (!boardReady || (inTx && txSkipTracking)) return;
        long id = long.Parse(key, CultureInfo.InvariantCulture);
        MarkHeadChanged(id);
        if (parent.HasValue) MarkHeadChanged(parent.Value);
        // table is tasks or history, whichever table's old row is being replaced.
        nint old = Prepare($"SELECT parent FROM {table} WHERE id=? AND parent IS NOT NULL");
        Check(sqlite3_bind_int64(old, 1, id));
        if (sqlite3_step(old) == Row) MarkHeadChanged(sqlite3_column_int64(old, 0));
        sqlite3_reset(old);
    }
    private MobileTaskHead BoardHead(long id)
    {
        // The first match wins: an open row in tasks, then the history row, then a terminal row in
        // tasks. Example: task 7 completed in tasks and also present in history gives the history
        // body; no row at all gives null.
        nint s = Prepare("SELECT body FROM tasks WHERE id=?1 AND state NOT IN ('completed','failed','rejected','canceled') UNION ALL SELECT body FROM history WHERE id=?1 UNION ALL SELECT body FROM tasks WHERE id=?1 LIMIT 1");
        Check(sqlite3_bind_int64(s, 1, id));
        try
        {
            int r = sqlite3_step(s);
            if (r == Done) return null;
            if (r != Row) Check(r);
            return JsonSerializer.Deserialize(Text(s, 0), CoreJson.Default.MobileTaskHead) ?? throw new JsonException();
        }
        finally { sqlite3_reset(s); }
    }
    private List<MobileTaskHead> WithChildren(IEnumerable<MobileTaskHead> heads)
    {
        // Heads must have distinct ids or ToDictionary throws; children found below replace
        // entries with the same id.
        Dictionary<long, MobileTaskHead> result = heads.ToDictionary(t => t.Id);
        // Only working heads whose Works is false get their open children added, so relationship
        // checks see them.
        foreach (long parent in result.Values.Where(t => t.State == "working" && t.Works == false).Select(t => t.Id).ToArray())
        {
            nint s = Prepare("SELECT body FROM tasks WHERE parent=? AND state NOT IN ('completed','failed','rejected','canceled')");
            Check(sqlite3_bind_int64(s, 1, parent));
            int r;
            while ((r = sqlite3_step(s)) == Row)
            {
                MobileTaskHead child = JsonSerializer.Deserialize(Text(s, 0), CoreJson.Default.MobileTaskHead) ?? throw new JsonException();
                result[child.Id] = child;
            }
            if (r != Done) Check(r);
        }
        return [.. result.Values];
    }
    private void UpdateBoardIndex(MobileSnapshot fleet)
    {
        // Fast path: nothing changed and the same fleet instance, so the caches built on the index
        // stay valid.
        if (boardReady && changedHeads.Count == 0 && ReferenceEquals(boardSnapshot, fleet)) return;
        AgentRules[] agents = [.. fleet.Agents.Select(a => new AgentRules(a.Name, a.Role, a.Can?.Contains("shell") == true, a.Limit is not null))];
        var features = (works: fleet.Offers("task_limit"), outcome: fleet.Offers("outcome_checks"));
        // A full rebuild when the index was never built or the rules classification reads differ.
        bool rulesChanged = !boardReady || boardFeatures != features || !boardAgents.AsSpan().SequenceEqual(agents);
        // Same rules and no changed heads: only a new fleet instance, adopted without touching the
        // index.
        if (!rulesChanged && changedHeads.Count == 0)
        {
            boardSnapshot = fleet;
            return;
        }
        Exec("BEGIN IMMEDIATE");
        try
        {
            if (rulesChanged)
            {
                // Triggers are dropped so the bulk insert does no per-row counter work; the counts
                // are filled with one GROUP BY and the triggers recreated before COMMIT.
                Exec("DROP TRIGGER IF EXISTS board_count_in; DROP TRIGGER IF EXISTS board_count_out; DROP TRIGGER IF EXISTS board_count_move;"
                    + "DELETE FROM board_index; DELETE FROM board_counts;");
                // Each id once, in BoardHead's priority: open tasks rows, history rows without an
                // open tasks row, terminal tasks rows without a history row.
                nint read = Prepare("SELECT body FROM tasks WHERE state NOT IN ('completed','failed','rejected','canceled') UNION ALL SELECT body FROM history WHERE NOT EXISTS (SELECT 1 FROM tasks t WHERE t.id=history.id AND t.state NOT IN ('completed','failed','rejected','canceled')) UNION ALL SELECT body FROM tasks WHERE state IN ('completed','failed','rejected','canceled') AND NOT EXISTS (SELECT 1 FROM history h WHERE h.id=tasks.id)");
                List<MobileTaskHead> batch = new(128);
                try
                {
                    int result;
                    while ((result = sqlite3_step(read)) == Row)
                    {
                        batch.Add(JsonSerializer.Deserialize(Text(read, 0), CoreJson.Default.MobileTaskHead) ?? throw new JsonException());
                        // Heads are classified in batches of 128; 300 heads go as 128, 128 and a
                        // final 44.
                        if (batch.Count == 128)
                        {
                            Classify(fleet, batch);
                            batch.Clear();
                        }
                    }
                    if (result != Done) Check(result);
                    // The final partial batch, which may be empty.
                    Classify(fleet, batch);
                }
                finally { sqlite3_reset(read); }
                Exec("INSERT INTO board_counts SELECT lane,owner,count(*),sum(bad),sum(open) FROM board_index GROUP BY lane,owner;" +
                     "CREATE TRIGGER board_count_in AFTER INSERT ON board_index BEGIN\n" +
                     "    INSERT INTO board_counts VALUES(new.lane,new.owner,1,new.bad,new.open) ON CONFLICT(lane,owner) DO UPDATE SET n=n+1,bad=bad+excluded.bad,open=open+excluded.open;\nEND;\n" +
                     "CREATE TRIGGER board_count_out AFTER DELETE ON board_index BEGIN\n" +
                     "    UPDATE board_counts SET n=n-1,bad=bad-old.bad,open=open-old.open WHERE lane=old.lane AND owner=old.owner;\nEND;\n" +
                     "CREATE TRIGGER board_count_move AFTER UPDATE OF lane,owner,bad,open ON board_index BEGIN\n" +
                     "    UPDATE board_counts SET n=n-1,bad=bad-old.bad,open=open-old.open WHERE lane=old.lane AND owner=old.owner;\n" +
                     "    INSERT INTO board_counts VALUES(new.lane,new.owner,1,new.bad,new.open) ON CONFLICT(lane,owner) DO UPDATE SET n=n+1,bad=bad+excluded.bad,open=open+excluded.open;\nEND;");
            }
            else
            {
                List<MobileTaskHead> current = [];
                // Incremental path: each changed id is re-read; an id with no row left loses its
                // index row, and the delete trigger lowers the counters.
                foreach (long id in changedHeads)
                {
                    MobileTaskHead row = BoardHead(id);
                    if (row != null) current.Add(row);
                    else
                    {
                        nint delete = Prepare("DELETE FROM board_index WHERE id=?");
                        Check(sqlite3_bind_int64(delete, 1, id)); Finish(delete);
                    }
                }
                Classify(fleet, current);
            }
            Exec("COMMIT");
        }
        catch
        {
            // boardReady is cleared so the next read rebuilds rather than trusting a partly
            // updated index.
            try { Exec("ROLLBACK"); } catch (IOException) { }
            boardReady = false;
            throw;
        }
        // The index changed, so cached boards and sidebar slices are dropped.
        lastBoard = null;
        agentSlices.Clear();
        changedHeads.Clear();
        boardSnapshot = fleet;
        boardAgents = agents;
        boardFeatures = features;
        boardReady = true;
    }
    /// <summary>
    /// Classifies heads against the fleet and upserts one board_index row per head. Relationships
    /// are worked out over these heads plus their open children, not the fleet's own task list.
    /// </summary>
    private void Classify(MobileSnapshot fleet, IReadOnlyList<MobileTaskHead> heads)
    {
        MobileSnapshot relationships = fleet with { Tasks = WithChildren(heads), Recent = [] };
        IReadOnlySet<long> working = Activity.OwnerOnly(relationships, null);
        // Holds that are not released; a held task, or one under a task limit, is passed to
        // Activity.Column as held.
        HashSet<long> holds = [.. fleet.Holds.Where(h => h.State != "released").Select(h => h.Task)];
        IReadOnlyDictionary<long, OwnerWait> waits = Activity.OwnerWaits(relationships, null);
        IReadOnlyDictionary<long, IReadOnlyList<string>> subtasks = Activity.SubtaskWaits(relationships);
        AgentBook agents = AgentBook.Of(fleet);
        foreach (MobileTaskHead task in heads)
        {
            ActivityColumn lane = Activity.Column(
                task, holds.Contains(task.Id) || TaskLimit.Of(fleet, task) != null, working.Contains(task.Id), subtasks.ContainsKey(task.Id));
            // An upsert rather than INSERT OR REPLACE: a REPLACE deletes the old row without
            // firing delete triggers unless recursive triggers are on, so the counters would keep
            // the old lane. The SET list names lane, owner, bad and open, so the move trigger
            // fires and nets out.
            nint s = Prepare(
                "INSERT INTO board_index VALUES(?,?,?,?,?,?,?,?,?,?,?) ON CONFLICT(id) DO UPDATE SET lane=excluded.lane,owner=excluded.owner,at=excluded.at,attention=excluded.attention,bad=excluded.bad,open=excluded.open,in_work=excluded.in_work,marked=excluded.marked,moved=excluded.moved,doing=excluded.doing");
            Check(sqlite3_bind_int64(s, 1, task.Id));
            Check(sqlite3_bind_int64(s, 2, (int)lane));
            Bind(s, 3, task.Owner);
            Check(sqlite3_bind_double(s, 4, Activity.ActivityTime(task)));
            // attention records whether the task has an owner wait; marked below records
            // TaskMark's attention flag.
            Check(sqlite3_bind_int64(s, 5, waits.ContainsKey(task.Id) ? 1 : 0));
            Check(sqlite3_bind_int64(s, 6, Activity.EndedBadly(task) ? 1 : 0));
            TaskMark mark = TaskMark.Of(task, fleet.Holds, agents, false, false);
            // open is 1 for any non-terminal task.
            Check(sqlite3_bind_int64(s, 7, task.IsTerminal ? 0 : 1));
            Check(sqlite3_bind_int64(s, 8, mark.InWork ? 1 : 0));
            Check(sqlite3_bind_int64(s, 9, mark.Attention ? 1 : 0));
            // moved falls back from last activity to start to creation time.
            Check(sqlite3_bind_double(s, 10, task.LastActivity ?? task.Started ?? task.Created));
            // doing is set only for an open working task with Works true and non-blank Doing text.
            bool doing = !task.IsTerminal && task.State == "working" && task.Works == true && !string.IsNullOrWhiteSpace(task.Doing);
            Check(sqlite3_bind_int64(s, 11, doing ? 1 : 0));
            Finish(s);
        }
    }
    /// <summary>
    /// Marks the index rows of tasks whose classification depends on the changed row; value is null
    /// for a delete.
    /// </summary>
    private void TrackDependency(string kind, string key, JsonElement? value)
    {
        if (!boardReady || (inTx && txSkipTracking)) return;
        if (kind is "holds" or "outcomes")
        {
            // The stored row's task before it is overwritten, then the new row's task, so moving a
            // hold from task 3 to task 5 refreshes both.
            nint s = Prepare("SELECT task FROM extra WHERE kind=? AND key=? AND task IS NOT NULL");
            Bind(s, 1, kind); Bind(s, 2, key);
            if (sqlite3_step(s) == Row) MarkHeadChanged(sqlite3_column_int64(s, 0));
            sqlite3_reset(s);
            if (value is JsonElement row && row.TryGetProperty("task", out JsonElement task))
                MarkHeadChanged(task.GetInt64());
        }
        else if (kind == "needs")
        {
            // Tasks refer to a need as N-<id> or, through its question, as Q-<question>. Example:
            // need 12 whose old row has question 4 gives N-12 and Q-4, and every tasks or history
            // row waiting on either is marked.
            HashSet<string> refs = ["N-" + key];
            void AddQuestion(JsonElement row)
            {
                if (row.TryGetProperty("question", out JsonElement question) && question.ValueKind == JsonValueKind.Number)
                    refs.Add("Q-" + question.GetInt64().ToString(CultureInfo.InvariantCulture));
            }
            nint s = Prepare("SELECT body FROM needs WHERE id=?"); Bind(s, 1, key);
            if (sqlite3_step(s) == Row)
            {
                using var old = JsonDocument.Parse(Text(s, 0)); AddQuestion(old.RootElement);
            }
            sqlite3_reset(s);
            if (value is JsonElement row) AddQuestion(row);
            foreach (string waiting in refs)
            {
                nint tasks = Prepare("SELECT id FROM tasks WHERE waiting=?1 UNION SELECT id FROM history WHERE waiting=?1");
                Bind(tasks, 1, waiting);
                int tr;
                while ((tr = sqlite3_step(tasks)) == Row) MarkHeadChanged(sqlite3_column_int64(tasks, 0));
                if (tr != Done) Check(tr);
            }
        }
    }
    /// <summary>
    /// Returns null when the read fails in a way OwnerStore treats as a cache failure, or when the
    /// fleet does not match the stored cursor.
    /// </summary>
    internal AgentSlice SidebarAgent(StoreState state, string agent) => Drawn(() => ReadSidebarAgent(state, agent));
    private AgentSlice ReadSidebarAgent(StoreState state, string agent)
    {
        // The agent's first index row for `clause`, as its head.
        MobileTaskHead AgentHead(string clause)
        {
            // Each distinct clause is its own cached statement; the clauses match the partial
            // indexes board_working, board_marked, board_last and board_doing.
            nint s = Prepare("SELECT id FROM board_index WHERE owner=? AND " + clause + " LIMIT 1");
            Bind(s, 1, agent);
            int r = sqlite3_step(s);
            long id = r == Row ? sqlite3_column_int64(s, 0) : 0;
            sqlite3_reset(s);
            if (r != Row && r != Done) Check(r);
            // No matching row gives null, and so does a row whose task BoardHead no longer finds.
            return r != Done ? BoardHead(id) : null;
        }
        lock (gate)
        {
            // Only a fleet that matches the stored cursor is read from the database.
            if (db == 0 || state.Fleet is not { } fleet || fleet.Seq is not { } fleetSeq || Cursor is not { } cursor || cursor.Database != fleet.Db || cursor.Seq != fleetSeq)
                return null;
            // History is mirrored only from an ended reading of the same database; otherwise null
            // empties it.
            IndexHistory(state.Ended?.Db == fleet.Db ? state.Ended : null);
            UpdateBoardIndex(fleet);
            // A cached slice is still valid here, since UpdateBoardIndex clears the cache whenever
            // it changes the index.
            if (agentSlices.TryGetValue(agent, out AgentSlice reused)) return reused;
            List<MobileTaskHead> heads = [];
            // Both heads may be the same task when it is both in work and marked.
            MobileTaskHead status = AgentHead("open=1 AND in_work=1 ORDER BY id");
            if (status != null) heads.Add(status);
            MobileTaskHead attention = AgentHead("open=1 AND marked=1 ORDER BY id");
            if (attention != null) heads.Add(attention);
            // The agent's open total from the maintained counters.
            nint tally = Prepare("SELECT coalesce(sum(open),0) FROM board_counts WHERE owner=?"); Bind(tally, 1, agent);
            int tallied = sqlite3_step(tally); if (tallied != Row) Check(tallied);
            long open = sqlite3_column_int64(tally, 0); sqlite3_reset(tally);
            MobileTaskHead last = AgentHead("open=1 ORDER BY moved DESC,id");
            // Doing and Moved come from the open task moved most recently, Action from the newest
            // task flagged doing, which need not be the same task.
            return agentSlices[agent] = new AgentSlice(heads, last == null ? null : ChatLine.DoingWords(last.Title, open),
                last?.LastActivity ?? last?.Started ?? last?.Created, AgentHead("doing=1 ORDER BY at DESC,id")?.Doing);
        }
    }
    internal BoardWindow VisibleBoard(StoreState state, string agent, double? start, int limit, bool expanded)
        => Drawn(() => ReadBoard(state, agent, start, limit, expanded));
    private BoardWindow ReadBoard(StoreState state, string agent, double? start, int limit, bool expanded)
    {
        // Binds lane at ?1, the agent at ?2 when filtering, and start at ?3 only when the SQL
        // names it; ?4 is bound by the caller.
        nint Query(string sql, ActivityColumn lane)
        {
            nint s = Prepare(sql);
            Check(sqlite3_bind_int64(s, 1, (int)lane));
            if (agent != null) Bind(s, 2, agent);
            if (start is { } from && sql.Contains("?3", StringComparison.Ordinal)) Check(sqlite3_bind_double(s, 3, from));
            return s;
        }
        lock (gate)
        {
            // Only a fleet that matches the stored cursor is read from the database.
            if (db == 0 || state.Fleet is not { } fleet || fleet.Seq is not { } fleetSeq || Cursor is not { } cursor || cursor.Database != fleet.Db || cursor.Seq != fleetSeq)
                return null;
            IndexHistory(state.Ended?.Db == fleet.Db ? state.Ended : null);
            UpdateBoardIndex(fleet);
            PageKey key = new(agent, start, limit, expanded);
            // An identical request reuses the last result until the index changes.
            if (lastBoard is (var cached, var window) && cached == key) return window;
            Dictionary<ActivityColumn, IReadOnlyList<MobileTaskHead>> columns = [];
            Dictionary<ActivityColumn, int> counts = [];
            // filter numbers its parameters explicitly, so ?3 and ?4 keep their slots whether or
            // not ?2 appears.
            string filter = " FROM board_index WHERE lane=?1" + (agent == null ? "" : " AND owner=?2");
            // Without a start the maintained counters give the totals; with one, the index is counted.
            string count = start is null
                ? "SELECT coalesce(sum(n),0),coalesce(sum(bad),0) FROM board_counts WHERE lane=?1" + (agent == null ? "" : " AND owner=?2")
                : "SELECT coalesce(sum(c),0),coalesce(sum(b),0) FROM (SELECT count(*) c,sum(bad) b" + filter + " AND attention=1 UNION ALL SELECT count(*),sum(bad)" + filter + " AND attention=0 AND at>=?3)";
            int endedRest = 0;
            foreach (ActivityColumn lane in Enum.GetValues<ActivityColumn>())
            {
                // Example with a start of 100: 3 attention rows plus 5 other rows with at of 100
                // or more give a count of 8; without a start, board_counts gives the lane's whole
                // total.
                nint statement = Query(count, lane);
                int result = sqlite3_step(statement);
                if (result != Row) Check(result);
                int bucket = counts[lane] = (int)sqlite3_column_int64(statement, 0);
                // Example: Done holds 40 tasks, 6 of which ended badly, so endedRest is 34.
                if (lane == ActivityColumn.Done) endedRest = bucket - (int)sqlite3_column_int64(statement, 1);
                sqlite3_reset(statement);
                // Unexpanded, the Done column lists only tasks that ended badly.
                string badness = lane == ActivityColumn.Done && !expanded ? " AND bad=1" : "";
                // Done is not capped; every other column takes at most limit heads.
                int want = lane == ActivityColumn.Done ? int.MaxValue : limit;
                List<MobileTaskHead> page = [];
                // With a start, attention rows come first and the rest share what remains.
                // Example: limit 10 and 4 attention rows leave 6 for rows at or after the start.
                string[] queries = start is null
                    ? [" ORDER BY attention DESC,at DESC,id DESC LIMIT ?4"]
                    : [" AND attention=1 ORDER BY at DESC,id DESC LIMIT ?4", " AND attention=0 AND at>=?3 ORDER BY at DESC,id DESC LIMIT ?4"];
                foreach (string rest in queries)
                {
                    if (page.Count >= want) break;
                    nint rows = Query("SELECT id" + filter + badness + rest, lane);
                    // The LIMIT is what the column still needs.
                    Check(sqlite3_bind_int64(rows, 4, want - page.Count));
                    while ((result = sqlite3_step(rows)) == Row)
                    {
                        MobileTaskHead head = BoardHead(sqlite3_column_int64(rows, 0));
                        // Ids whose task has vanished are skipped, so a page can be shorter than
                        // its LIMIT.
                        if (head != null) page.Add(head);
                    }
                    if (result != Done) Check(result);
                }
                columns[lane] = page;
            }
            List<string> ownerRows = [];
            // Skip-scan of distinct owners: each step seeks the smallest owner above the last, one
            // index lookup per owner instead of reading every row.
            nint scan = Prepare("WITH RECURSIVE o(owner) AS (SELECT min(owner) FROM board_index UNION ALL SELECT (SELECT min(owner) FROM board_index WHERE owner>o.owner) FROM o WHERE o.owner IS NOT NULL) SELECT owner FROM o WHERE owner IS NOT NULL ORDER BY owner");
            int scanned;
            while ((scanned = sqlite3_step(scan)) == Row) ownerRows.Add(Text(scan, 0));
            if (scanned != Done) Check(scanned);
            // Waits and subtask waits are worked out only for the Waiting column and its open
            // children.
            MobileSnapshot columnFleet = fleet with { Tasks = WithChildren(columns[ActivityColumn.Waiting]), Recent = [] };
            BoardWindow board = new(
                columns, counts, ownerRows, endedRest,
                Activity.OwnerWaits(columnFleet, null), Activity.SubtaskWaits(columnFleet));
            lastBoard = (key, board);
            return board;
        }
    }
    internal (long statements, long changes) Work()
    {
        lock (gate)
        {
            long run = 0;
            // Operation 4 is SQLite's virtual machine step counter and the 1 resets it, so each
            // call returns steps run since the previous call across every cached statement,
            // alongside the connection's total changes since open.
            foreach (nint statement in statements.Values) run += sqlite3_stmt_status(statement, 4, 1);
            return (run, sqlite3_total_changes(db));
        }
    }
    /// <summary>
    /// Renders the trigger-kept counters and a fresh GROUP BY over board_index as lines "lane owner
    /// n bad open"; equal strings mean the counters match the index. Zero rows are filtered from
    /// the counters because a GROUP BY never yields them.
    /// </summary>
    internal (string actual, string counted) BoardCounts()
    {
        string render(string sql)
        {
            nint s = Prepare(sql);
            List<string> lines = [];
            int r;
            while ((r = sqlite3_step(s)) == Row)
                lines.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{sqlite3_column_int64(s, 0)} {Text(s, 1)} {sqlite3_column_int64(s, 2)} {sqlite3_column_int64(s, 3)} {sqlite3_column_int64(s, 4)}"));
            if (r != Row && r != Done) Check(r);
            return string.Join('\n', lines);
        }
        lock (gate)
        {
            return (render("SELECT lane,owner,n,bad,open FROM board_counts WHERE n<>0 OR bad<>0 OR open<>0 ORDER BY lane,owner"),
              render("SELECT lane,owner,count(*),coalesce(sum(bad),0),coalesce(sum(open),0) FROM board_index GROUP BY lane,owner ORDER BY lane,owner"));
        }
    }
    /// <summary>
    /// Returns null on a read failure OwnerStore treats as a cache failure, or when the fleet does
    /// not match the stored cursor.
    /// </summary>
    internal NeedWindow VisibleNeeds(
        StoreState state,
        IReadOnlySet<long> sent,
        IReadOnlySet<long> asleep,
        long? chosen,
        IReadOnlyList<long> oldOrder,
        int limit) => Drawn(() => ReadNeeds(state, sent, asleep, chosen, oldOrder, limit));
    private NeedWindow ReadNeeds(StoreState state, IReadOnlySet<long> sent, IReadOnlySet<long> asleep,
        long? chosen, IReadOnlyList<long> oldOrder, int limit)
    {
        lock (gate)
        {
            if (db == 0 || state.Fleet is not { } fleet || fleet.Seq is not { } fleetSeq ||
                Cursor is not { } cursor || cursor.Database != fleet.Db || cursor.Seq != fleetSeq)
                return null;
            // Rebuilt only after a needs row changed, through MarkOpenIdsDirty.
            if (openIds == null)
            {
                nint all = Prepare("SELECT id FROM needs WHERE open=1 ORDER BY id DESC");
                List<long> open = [];
                int read;
                while ((read = sqlite3_step(all)) == Row) open.Add(sqlite3_column_int64(all, 0));
                if (read != Done) Check(read);
                openIds = open;
            }
            // Sent and asleep needs are left out before the cap, then always added back.
            IReadOnlyList<long> unsent = sent.Count == 0 && asleep.Count == 0
                ? openIds
                : openIds.Where(id => !sent.Contains(id) && !asleep.Contains(id)).ToList();
            // Example: open ids 9,8,7,6, sent {8}, limit 2: unsent is 9,7,6, the cap keeps 9 and
            // 7, and 8 is added back, so rows are read for 9, 7 and 8.
            HashSet<long> ids = unsent.Take(limit).ToHashSet();
            // oldOrder, when given, is the order the caller showed before; otherwise the new
            // unsent order is used.
            if (NeedsLane.AtHand(chosen, oldOrder ?? unsent, unsent) is { } kept) ids.Add(kept);
            ids.UnionWith(sent);
            ids.UnionWith(asleep);
            List<OwnerNeed> rows = [];
            foreach (long id in ids)
            {
                // An id no longer open, such as a sent need since answered, gives no row.
                nint row = Prepare("SELECT body FROM needs WHERE id=? AND open=1");
                Check(sqlite3_bind_int64(row, 1, id));
                int result = sqlite3_step(row);
                if (result == Row) rows.Add(JsonSerializer.Deserialize(Text(row, 0), CoreJson.Default.OwnerNeed) ?? throw new JsonException());
                else if (result != Done) Check(result);
                sqlite3_reset(row);
            }
            return new NeedWindow(unsent, rows);
        }
    }
    internal IReadOnlyList<MobileTaskHead> TasksForNeeds(StoreState state) => Drawn(() => ReadTasksForNeeds(state));
    private IReadOnlyList<MobileTaskHead> ReadTasksForNeeds(StoreState state)
    {
        lock (gate)
        {
            if (db == 0 || state.Fleet is not { } fleet || fleet.Seq is not { } fleetSeq || Cursor is not { } cursor || cursor.Database != fleet.Db || cursor.Seq != fleetSeq)
                return null;
            IndexHistory(state.Ended?.Db == fleet.Db ? state.Ended : null);
            // Cached until a task, hold or outcome changes.
            if (needTasks is not null) return needTasks;
            // Tasks that wait on something or carry a hold or outcome, each id once: a tasks row
            // unless it is terminal and history has the id, and a history row unless tasks has an
            // open row for it, sorted by id across both parts.
            nint s = Prepare("SELECT id,body FROM tasks WHERE (waiting IS NOT NULL OR id IN (SELECT task FROM extra WHERE kind IN ('holds','outcomes') AND task IS NOT NULL)) AND NOT EXISTS (SELECT 1 FROM history h WHERE h.id=tasks.id AND tasks.state IN ('completed','failed','rejected','canceled')) UNION ALL SELECT id,body FROM history WHERE (waiting IS NOT NULL OR id IN (SELECT task FROM extra WHERE kind IN ('holds','outcomes') AND task IS NOT NULL)) AND NOT EXISTS (SELECT 1 FROM tasks t WHERE t.id=history.id AND t.state NOT IN ('completed','failed','rejected','canceled')) ORDER BY id");
            List<MobileTaskHead> tasks = [];
            int relation;
            while ((relation = sqlite3_step(s)) == Row)
                tasks.Add(JsonSerializer.Deserialize(Text(s, 1), CoreJson.Default.MobileTaskHead) ?? throw new JsonException());
            if (relation != Done) Check(relation);
            return needTasks = tasks;
        }
    }
    public (long tasks, long history, long needs, long agents) SidebarCounts()
    {
        lock (gate)
        {
            // The second value counts chat rows in rows, not history rows; only open needs are
            // counted.
            nint s = Prepare("SELECT (SELECT count(*) FROM tasks),(SELECT count(*) FROM rows),(SELECT count(*) FROM needs WHERE open=1),(SELECT count(*) FROM agents)");
            try { int r = sqlite3_step(s); if (r != Row) Check(r); return (sqlite3_column_int64(s, 0), sqlite3_column_int64(s, 1), sqlite3_column_int64(s, 2), sqlite3_column_int64(s, 3)); }
            finally { sqlite3_reset(s); }
        }
    }
    /// <summary>
    /// Finalizes every cached statement, then closes the handle; with db at zero a second call does
    /// nothing, and later calls throw or return null.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            foreach (nint statement in statements.Values) sqlite3_finalize(statement);
            statements.Clear();
            if (db != 0) sqlite3_close(db);
            db = 0;
        }
    }

    /// <summary>
    /// Clears only needTasks; agentSlices and lastBoard are cleared by the board code.
    /// </summary>
    private void ForgetSlices() { needTasks = null; }
    /// <summary>
    /// Runs a read and turns failures that OwnerStore.CacheFailure accepts into null; any other
    /// exception propagates. Every cached statement is reset so none is left holding a read open.
    /// </summary>
    private T Drawn<T>(Func<T> read) where T : class
    {
        try { return read(); }
        catch (Exception exception) when (OwnerStore.CacheFailure(exception))
        {
            // A failed read leaves no statement mid-step.
            lock (gate) foreach (nint statement in statements.Values) sqlite3_reset(statement);
            return null;
        }
    }
    /// <summary>
    /// Writes one tasks or history row from its JSON, deriving owner, activity, waiting and parent
    /// columns. TrackTask runs first so the old parent is read before the row is replaced.
    /// </summary>
    private void IndexTask(string table, string key, JsonElement v)
    {
        bool Num(string field, out double n)
        {
            n = 0;
            return v.TryGetProperty(field, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out n);
        }
        // parent counts only when it is a JSON number; anything else stores NULL.
        var parent = v.TryGetProperty("parent", out JsonElement p) && p.ValueKind == JsonValueKind.Number ? (long?)p.GetInt64() : null;
        TrackTask(key, parent, table);
        nint s = Prepare($"INSERT OR REPLACE INTO {table}(id,state,body,owner,activity,waiting,parent) VALUES(?,?,?,?,?,?,?)");
        Bind(s, 1, key); Bind(s, 2, v.GetProperty("state").GetString()); Bind(s, 3, v.GetRawText());
        // A missing or null owner is stored as an empty string.
        Bind(s, 4, v.TryGetProperty("owner", out var owner) ? owner.GetString() ?? "" : "");
        // activity is last_activity when started is present, else started; without started it is
        // created, else 0. Example: {started:5,last_activity:9} gives 9, {started:5} gives 5,
        // {created:3} gives 3.
        double activity = Num("started", out double started) ? Num("last_activity", out double last) ? last : started : Num("created", out double created) ? created : 0;
        Check(sqlite3_bind_double(s, 5, activity));
        // waiting_on is stored only when it is a string; otherwise the cleared binding leaves
        // NULL.
        if (v.TryGetProperty("waiting_on", out JsonElement waiting) && waiting.ValueKind == JsonValueKind.String) Bind(s, 6, waiting.GetString());
        if (parent is { } value) Check(sqlite3_bind_int64(s, 7, value));
        Finish(s);
    }
    // Mirrors the ended reading into history, re-indexing only the heads that changed.
    private void IndexHistory(EndedReading history)
    {
        // Skipped when this exact reading is already mirrored.
        if (historyLoaded && ReferenceEquals(indexedHistory, history)) return;
        // Nothing mirrored yet, or no reading now: the table is emptied and refilled with tracking
        // off, and the board is rebuilt after commit.
        bool rebuild = indexedHistory == null || history == null;
        bool committed = false;
        HashSet<long> committedHeads = null;
        Exec("BEGIN IMMEDIATE");
        BeginTxCache(track: !rebuild);
        try
        {
            // The previously mirrored heads by id; whatever remains after the loop is what the new
            // reading dropped.
            Dictionary<long, MobileTaskHead> old = indexedHistory
                ?.Tasks.ToDictionary(t => t.Id) ?? [];
            if (rebuild) Exec("DELETE FROM history");
            foreach (MobileTaskHead task in history?.Tasks ?? [])
            {
                // Unchanged heads are skipped; changed or new ones are rewritten through
                // IndexTask, which marks them and their parents.
                if (old.Remove(task.Id, out MobileTaskHead previous) && previous == task) continue;
                IndexTask("history", task.Id.ToString(CultureInfo.InvariantCulture), JsonSerializer.SerializeToElement(task, CoreJson.Default.MobileTaskHead));
            }
            // Ids the new reading no longer names leave history.
            if (history != null)
                foreach (long id in old.Keys)
                {
                    // Marked before the delete, so the next board read recomputes the id from
                    // tasks or removes its index row.
                    MarkHeadChanged(id);
                    nint s = Prepare("DELETE FROM history WHERE id=?"); Check(sqlite3_bind_int64(s, 1, id)); Finish(s);
                }
            Exec("COMMIT");
            committed = true;
            // Captured before EndTxCache clears it.
            committedHeads = txChangedHeads;
        }
        catch { try { Exec("ROLLBACK"); } catch (IOException) { } throw; }
        finally { EndTxCache(); }
        if (committed)
        {
            // A rebuild already resets the board; otherwise only the collected heads are queued.
            if (rebuild) { boardReady = false; changedHeads.Clear(); }
            else if (committedHeads is { Count: > 0 }) changedHeads.UnionWith(committedHeads);
            // ForgetSlices clears needTasks, which is read partly from history.
            indexedHistory = history; historyLoaded = true; ForgetSlices();
        }
    }
}
