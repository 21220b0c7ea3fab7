using System.IO;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>Durable outbox keyed by scope, with boundary-safe recovery files.</summary>
public sealed class Outbox
{
    public const int MaxConcurrentScopes = 4;
    public const int MaxPerScopeDepth = 32;
    public const int RecordLimit = 256 * 1024;
    /// <summary>Admission ceiling over the whole queue: a new request is admitted only while the serialized
    /// record with that request added stays at or under this size; crossing it is
    /// <see cref="OutboxException.Problem.QueueFull"/>, never <see cref="OutboxException.Problem.InvalidRecord"/>.</summary>
    public const int QueuedLimit = 196_608;
    public const int BodyLimit = 64 * 1024;
    /// <summary>AI lane notices the client drops rather than replays; see <see cref="LoadAll"/>. Internal wire
    /// vocabulary the client retains for removing these legacy notices when it opens or joins a record — not
    /// something a runtime can type.</summary>
    internal const string DroppedKind = "need_talk";

    public Outbox(string file)
    {
        File = file;
    }

    public string File { get; }

    private string RecoveryFile => File + ".scrubbed";

    /// <summary>Every queued request in file order, joining any recovery file a secret reject left behind.
    /// The recovery file is removed only after the joined record is written.</summary>
    public IReadOnlyList<PendingRequest> LoadAll()
    {
        // A leftover recovery file takes priority. Joining rewrites the record without any dropped
        // notices, so the dropped flag is not needed on this path.
        if (System.IO.File.Exists(RecoveryFile))
            return JoinRecovery();
        List<PendingRequest> requests = Read(File, out bool dropped);
        if (dropped)
            WriteAll(requests);
        return requests;
    }

    private IReadOnlyList<PendingRequest> JoinRecovery()
    {
        // The joined record is written before the recovery file is deleted. A failure in between
        // leaves both files, and the next load joins again instead of losing the scrubbed copies.
        WriteAll(Joining(Read(RecoveryFile, out _), Read(File, out _)));
        System.IO.File.Delete(RecoveryFile);
        // The record is read back so callers get what the disk now holds, in its regrouped scope
        // order, rather than the in-memory join.
        return Read(File, out _);
    }

    /// <summary>Joins the scrubbed records (kept first, in their order) with the written file: a file request
    /// is appended only when the scrubbed records do not hold its id and its scope has not met a file request
    /// whose scrubbed copy carries a refusal. Internal so tests can drive it without touching secret
    /// storage.</summary>
    internal static List<PendingRequest> Joining(
        IReadOnlyList<PendingRequest> scrubbed,
        IReadOnlyList<PendingRequest> file)
    {
        HashSet<Guid> scrubbedIds = scrubbed.Select(r => r.RequestId).ToHashSet();
        HashSet<Guid> markedIds = scrubbed.Where(r => r.Refusal is not null).Select(r => r.RequestId).ToHashSet();
        HashSet<OutboxScope> forwarded = [];
        List<PendingRequest> joined = scrubbed.ToList();
        // Example: scrubbed [A refused, scope s] and file [B s, A s, C s, D t] give [A, B, D]. B
        // comes before A in the file, so it survives. C comes after the refused copy, so it is
        // dropped. D is in another scope.
        foreach (PendingRequest request in file)
        {
            if (markedIds.Contains(request.RequestId))
                forwarded.Add(request.Scope);
            if (!scrubbedIds.Contains(request.RequestId) && !forwarded.Contains(request.Scope))
                joined.Add(request);
        }
        return joined;
    }

    /// <summary>Decodes an outbox record bytearray in either of its two shapes. A v2 envelope ⇒ scopes in file
    /// order with queues in send order; legacy need-talk notices are dropped and reported through
    /// <paramref name="droppedAny"/>. A bare PendingRequestRecord — the shape every pre-envelope file took —
    /// becomes a one-element list.</summary>
    private static List<PendingRequest> Read(string path, out bool droppedAny)
    {
        droppedAny = false;
        if (!System.IO.File.Exists(path))
            return [];
        byte[] bytes = System.IO.File.ReadAllBytes(path);
        // The size is checked before parsing, so an oversized file never reaches the JSON reader.
        // It is reported as InvalidRecord, not QueueFull.
        if (bytes.Length > RecordLimit)
            throw new OutboxException(OutboxException.Problem.InvalidRecord);
        List<PendingRequest> requests;
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new OutboxException(OutboxException.Problem.InvalidRecord);
            var isScopeEnvelope = document.RootElement.TryGetProperty("lanes", out _)
                                  || document.RootElement.TryGetProperty("version", out _);
            if (isScopeEnvelope)
            {
                var envelope = JsonSerializer
                                   .Deserialize(bytes, CoreJson.Default.OutboxEnvelopeRecord)
                               ?? throw new OutboxException(OutboxException.Problem.InvalidRecord);
                // WriteAll stores an empty queue as no file at all, so an envelope with no lanes
                // cannot come from it and is rejected.
                if (envelope.Version != 2 || envelope.Lanes.Count == 0)
                    throw new OutboxException(OutboxException.Problem.InvalidRecord);
                HashSet<OutboxScope> scopeKeys = [];
                HashSet<Guid> requestIds = [];
                requests = [];
                foreach (OutboxLaneRecord lane in envelope.Lanes)
                {
                    var scope = OutboxScope.FromRecord(lane.Kind, lane.Agent, lane.Id);
                    // Encode never emits an empty lane or a repeated scope. A lane holding only
                    // dropped notices still passes this check and adds nothing.
                    if (lane.Requests.Count == 0 || !scopeKeys.Add(scope))
                        throw new OutboxException(OutboxException.Problem.InvalidRecord);
                    foreach (PendingRequestRecord request in lane.Requests)
                    {
                        // Dropped notices are skipped before decoding, so their scope and id are
                        // never checked.
                        if (request.Command == DroppedKind)
                        {
                            droppedAny = true;
                            continue;
                        }
                        var decoded = PendingRequest.FromRecord(request);
                        // Each request must match its lane's scope, and ids must be unique across
                        // all lanes, not only within one lane.
                        if (decoded.Scope != scope || !requestIds.Add(decoded.RequestId))
                            throw new OutboxException(OutboxException.Problem.InvalidRecord);
                        requests.Add(decoded);
                    }
                }
            }
            else
            {
                var record = JsonSerializer
                                 .Deserialize(bytes, CoreJson.Default.PendingRequestRecord)
                             ?? throw new OutboxException(OutboxException.Problem.InvalidRecord);
                if (record.Command == DroppedKind)
                {
                    droppedAny = true;
                    requests = [];
                }
                else
                {
                    requests = [PendingRequest.FromRecord(record)];
                }
            }
        }
        catch (JsonException)
        {
            throw new OutboxException(OutboxException.Problem.InvalidRecord);
        }
        return requests;
    }

    /// <summary>
    /// Every read goes through LoadAll, which may itself rewrite the file when it joins a recovery
    /// file or drops notices.
    /// </summary>
    public IReadOnlyList<PendingRequest> Load(OutboxScope scope) =>
        LoadAll().Where(r => r.Scope == scope).ToList();

    /// <summary>Queued work in file order: the earliest queued request, or null when the queue is empty.</summary>
    public PendingRequest? Load() => LoadAll().FirstOrDefault();

    public void Enqueue(PendingRequest request)
    {
        if (request.Body().Length > BodyLimit)
            throw new OutboxException(OutboxException.Problem.InvalidRecord);
        List<PendingRequest> all = LoadAll().ToList();
        // A repeat of a queued id keeps its position and is written without the new-request flag,
        // so it is not held to QueuedLimit. Only an appended request can raise QueueFull.
        var index = all.FindIndex(x => x.RequestId == request.RequestId);
        if (index >= 0)
        {
            // A repeat with new bytes is refused, not silently substituted.
            if (!all[index].SameRequest(request))
                throw new OutboxException(OutboxException.Problem.PendingRequest);
            all[index] = request;
            WriteAll(all);
            return;
        }
        all.Add(request);
        WriteAll(all, isNewRequest: true);
    }

    public void Save(PendingRequest request)
    {
        if (request.Body().Length > BodyLimit)
            throw new OutboxException(OutboxException.Problem.InvalidRecord);
        List<PendingRequest> all = LoadAll().ToList();
        var index = all.FindIndex(x => x.RequestId == request.RequestId);
        if (index >= 0)
        {
            if (!all[index].SameRequest(request))
                throw new OutboxException(OutboxException.Problem.PendingRequest);
            all[index] = request;
        }
        else
        {
            // Unlike Enqueue, Save refuses a new request when its scope already has one queued,
            // and it never raises QueueFull.
            if (all.Any(x => x.Scope == request.Scope))
                throw new OutboxException(OutboxException.Problem.PendingRequest);
            all.Add(request);
        }
        WriteAll(all);
    }

    public void Clear(Guid requestId)
    {
        List<PendingRequest> all = LoadAll().ToList();
        // An empty queue accepts any id silently. The missing-id error below applies only when
        // something is queued.
        if (all.Count == 0)
            return;
        // Missing id with non-empty file is the caller's contract violation, not corruption: a worker that
        // cleared its reservation must still name a queued head. Throwing PendingRequest (not InvalidRecord)
        // keeps the diagnostic on the right layer if a future caller gets it wrong — the file is readable.
        var index = all.FindIndex(x => x.RequestId == requestId);
        if (index < 0)
            throw new OutboxException(OutboxException.Problem.PendingRequest);
        all.RemoveAt(index);
        WriteAll(all);
    }

    /// <summary>Removes every queued request whose id is in the set; ids already gone are ignored. The record
    /// is rewritten only when something was removed.</summary>
    public void Clear(IReadOnlySet<Guid> requestIds)
    {
        IReadOnlyList<PendingRequest> all = LoadAll();
        List<PendingRequest> remaining = all.Where(x => !requestIds.Contains(x.RequestId)).ToList();
        if (remaining.Count != all.Count)
            WriteAll(remaining);
    }

    /// <summary>Scrubs a request after the hub refused its registered login text (422): clears the drafts,
    /// blanks the saved text, marks the refusal, drops the later requests of its scope, then rewrites the
    /// record.</summary>
    public PendingRequest RejectSecret(Guid requestId, Action clearDrafts) =>
        RejectSecret(requestId, clearDrafts, out _);

    /// <summary>Like <see cref="RejectSecret(Guid, Action)"/> but also returns the exact queue that durably
    /// replaced the live one.</summary>
    public PendingRequest RejectSecret(Guid requestId, Action clearDrafts, out IReadOnlyList<PendingRequest> kept)
    {
        // Drafts are cleared first, so they are gone even when WithoutSecret throws for an unknown
        // id.
        clearDrafts();
        kept = WithoutSecret(LoadAll(), requestId, out PendingRequest refused);
        try
        {
            WriteAll(kept);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The fresh write failed: overwrite the record in place instead, and when the scrubbed queue does
            // not fit, drop the refused request as well.
            if (!Overwrite(kept))
            {
                // This fallback also removes the refused request itself. kept is reassigned so the
                // caller still sees exactly what the disk holds, and the scrubbed refused copy is
                // returned either way.
                kept = kept.Where(r => r.RequestId != requestId).ToList();
                if (!Overwrite(kept))
                    throw;
            }
        }
        return refused;
    }

    private bool Overwrite(IReadOnlyList<PendingRequest> requests)
    {
        if (requests.Count == 0)
        {
            System.IO.File.Delete(File);
            return true;
        }
        var encoded = Encode(requests);
        using FileStream stream = new(File, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // The file is never grown or truncated here. The new record must fit in the old length,
        // and the rest is padded.
        if (encoded.Length > stream.Length)
            return false;
        // Blank-filled so the old bytes past the new record never survive on disk.
        var padded = new byte[stream.Length];
        encoded.CopyTo(padded, 0);
        // (byte)MaxPerScopeDepth is 32, the space byte. JSON allows trailing whitespace, so Read
        // still parses the padded file, and changing that constant changes this fill byte.
        Array.Fill(padded, (byte)MaxPerScopeDepth, encoded.Length, padded.Length - encoded.Length);
        stream.Write(padded);
        stream.Flush(flushToDisk: true);
        return true;
    }

    /// <summary>The scrubbed copy: the refused request's text and proposal text are blanked and its refusal
    /// marked, later requests of its scope are dropped, and every other request is returned as the same
    /// reference. Throws when no queued request carries the id (already removed or never stored), so the
    /// caller can compensate instead of dropping a secret it never scrubbed.</summary>
    public static IReadOnlyList<PendingRequest> WithoutSecret(
        IReadOnlyList<PendingRequest> all, Guid requestId, out PendingRequest refused)
    {
        PendingRequest? hit = all.FirstOrDefault(x => x.RequestId == requestId);
        if (hit is null)
            throw new OutboxException(OutboxException.Problem.InvalidRecord);
        // The with expression builds a new record, and the entry in the caller's list is left as
        // it was.
        refused = hit with
        {
            Text = "",
            ProposalText = null,
            Refusal = "The hub refused registered login text (422). Saved text and drafts were removed.",
        };
        OutboxScope scope = refused.Scope;
        List<PendingRequest> result = [];
        var parked = false;
        foreach (PendingRequest request in all)
        {
            if (request.RequestId == requestId)
            {
                result.Add(refused);
                parked = true;
                continue;
            }
            // Only requests after the refused one in its scope are dropped. Earlier requests of
            // the same scope stay.
            if (parked && request.Scope == scope)
                continue;
            result.Add(request);
        }
        return result;
    }

    private void WriteAll(
        IReadOnlyList<PendingRequest> requests,
        bool isNewRequest = false)
    {
        // An empty queue is represented by the absence of the file, and Read returns an empty list
        // for it.
        if (requests.Count == 0)
        {
            if (System.IO.File.Exists(File))
                System.IO.File.Delete(File);
            return;
        }
        var record = Encode(requests);
        // A new request is admitted only under the queue ceiling; the full-file limit guards every write.
        var exceedsQueueCeiling = record.Length > QueuedLimit;
        // 196,608 bytes is 192 KiB. A rewrite of existing requests may still grow up to
        // RecordLimit, 256 KiB, before InvalidRecord.
        if (isNewRequest && exceedsQueueCeiling)
            throw new OutboxException(OutboxException.Problem.QueueFull);
        if (record.Length > RecordLimit)
            throw new OutboxException(OutboxException.Problem.InvalidRecord);
        Write(record);
    }

    /// <summary>Groups the queue by scope into a v2 envelope, or emits a bare request record for the one-request
    /// common case — that record is exactly the pre-envelope format, so older clients decode such a file
    /// unchanged. The moment a second request appears the envelope form takes over.</summary>
    private static byte[] Encode(IReadOnlyList<PendingRequest> requests)
    {
        // One request is stored bare. Read tells the two shapes apart by the lanes and version
        // keys.
        if (requests.Count == 1)
            return JsonSerializer.SerializeToUtf8Bytes(requests[0].ToRecord(), CoreJson.Default.PendingRequestRecord);
        // Lanes follow first-appearance order, and requests are regrouped by scope. Interleaved
        // input comes back grouped: [a1, b1, a2] is read back as [a1, a2, b1].
        List<OutboxScope> scopes = [];
        Dictionary<OutboxScope, List<PendingRequestRecord>> grouped = [];
        foreach (PendingRequest request in requests)
        {
            OutboxScope scope = request.Scope;
            if (!grouped.TryGetValue(scope, out List<PendingRequestRecord>? lane))
            {
                lane = [];
                grouped[scope] = lane;
                scopes.Add(scope);
            }
            lane.Add(request.ToRecord());
        }
        List<OutboxLaneRecord> lanes = scopes
            .Select(s => new OutboxLaneRecord(s.Kind, grouped[s], s.Agent, s.Id))
            .ToList();
        return JsonSerializer.SerializeToUtf8Bytes(
            new OutboxEnvelopeRecord(2, lanes), CoreJson.Default.OutboxEnvelopeRecord);
    }

    private void Write(byte[] data)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(File))!;
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
        }
        else
        {
            // The mode applies when the directory is created: owner read, write and search only.
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Written to a temporary file and moved over the record; on Unix the file is created owner-only.
        var temp = File + ".new";
        // Create truncates a .new file left by an earlier failed write.
        FileStreamOptions open = new() { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            open.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, open))
        {
            stream.Write(data);
            // The data is flushed to disk before the move, so the file that replaces the record is
            // already complete.
            stream.Flush(flushToDisk: true);
        }
        // The old record stays whole until this move replaces it.
        System.IO.File.Move(temp, File, overwrite: true);
    }
}
