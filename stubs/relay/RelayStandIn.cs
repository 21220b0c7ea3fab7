// Stands in for the member relay (https://platform.example): the mailboxes that Core's SharedLinksMailboxClient
// reaches through ISharedLinksMailboxTransport (api/link/find, api/link/put, api/link/wait), and the two calls a
// team side makes there for a code (api/link/open, api/link/close). Reached in-process: the transport is this object.
using System.Security.Cryptography;
using System.Text.Json;
using Valberix.Core.Members;

namespace Valberix.Stubs.Relay;

/// <summary>
/// Mailboxes by box id, each message numbered from 1 in its box. A box opened for a lookup has an owner key;
/// a message put with that key reads as the box's own (<c>own</c>), any other as not. Messages stay a day.
/// Lookups that find nothing are held back past <see cref="MissesMost"/> a minute (429), and a box holding
/// <see cref="BoxMost"/> messages takes no more until the oldest goes (503); both say when to come back.
/// </summary>
public sealed class RelayStandIn : ISharedLinksMailboxTransport
{
    public const int DataMost = 20480;
    public const int WaitMost = 25;
    public const int BoxesMost = 256;
    public const int BoxMost = 1000;
    public const int MissesMost = 30;
    /// <summary>At most this many messages go in one wait's answer; the rest come on the next.</summary>
    public const int AnswerMost = 32;
    public static readonly TimeSpan Kept = TimeSpan.FromDays(1);

    private readonly object gate = new();
    private readonly string start = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    private readonly Dictionary<string, Box> boxes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> lookups = new(StringComparer.Ordinal);
    private readonly Queue<DateTimeOffset> misses = new();
    private readonly Dictionary<string, int> reading = new(StringComparer.Ordinal);
    private TaskCompletionSource moved = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private sealed class Box
    {
        public string? Owner;
        public bool Closed;
        public long N;
        public readonly List<(long N, byte[] Data, bool Own, DateTimeOffset At)> Messages = new();
    }

    /// <summary>Whether a wait in the air names the box: someone reads it now.</summary>
    public bool Reading(string box)
    {
        lock (gate) return reading.GetValueOrDefault(box) > 0;
    }

    public async Task<MailboxAnswer> PostAsync(Uri address, byte[] body, int most, TimeSpan time, CancellationToken cancel)
    {
        var asked = SharedLinkMessage.Parse(body);
        if (asked is null) return Refuse(400, "invalid");
        return address.AbsolutePath switch
        {
            "/api/link/find" => Find(asked),
            "/api/link/put" => Put(asked),
            "/api/link/wait" => await WaitAsync(body, asked, time, cancel),
            "/api/link/open" => Open(asked),
            "/api/link/close" => Close(asked),
            _ => Refuse(404, "no_route"),
        };
    }

    /// <summary>{lookup} → {box}; 404 when no open box has that lookup.</summary>
    private MailboxAnswer Find(SharedLinkMessage asked)
    {
        if (asked.Text("lookup") is not { } lookup || !SharedLinkWire.IsBox(lookup)) return Refuse(400, "invalid");
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            while (misses.Count > 0 && now - misses.Peek() >= TimeSpan.FromMinutes(1)) misses.Dequeue();
            if (misses.Count >= MissesMost) return Held(429, misses.Peek() + TimeSpan.FromMinutes(1) - now);
            if (lookups.TryGetValue(lookup, out var box)) return Answer(("box", SharedLinkJson.Text(box)));
            misses.Enqueue(now);
            return Refuse(404, "not_found");
        }
    }

    /// <summary>{box, data, owner?} → {start, n}; 404 closed when the box's owner closed it.</summary>
    private MailboxAnswer Put(SharedLinkMessage asked)
    {
        if (asked.Text("box") is not { } name || !SharedLinkWire.IsBox(name)
            || asked.Text("data") is not { } text || SharedLinkWire.Unbase64(text) is not { } data
            || data.Length is < 1 or > DataMost)
            return Refuse(400, "invalid");
        TaskCompletionSource woken;
        long n;
        lock (gate)
        {
            var box = boxes.TryGetValue(name, out var held) ? held : boxes[name] = new Box();
            if (box.Closed) return Refuse(404, "closed");
            var now = DateTimeOffset.UtcNow;
            box.Messages.RemoveAll(message => now - message.At >= Kept);
            if (box.Messages.Count >= BoxMost) return Held(503, box.Messages[0].At + Kept - now);
            n = ++box.N;
            box.Messages.Add((n, data, box.Owner is not null && asked.Text("owner") == box.Owner, now));
            woken = Moved();
        }
        woken.TrySetResult();
        return Answer(("start", SharedLinkJson.Text(start)), ("n", SharedLinkJson.Number(n)));
    }

    /// <summary>
    /// {boxes: {box: after}, wait} → {start, messages[{box, n, data, own}], closed[]}: at once when a named box
    /// holds a message past its position or is closed, else when one does, else empty after the wait.
    /// </summary>
    private async Task<MailboxAnswer> WaitAsync(byte[] body, SharedLinkMessage asked, TimeSpan time, CancellationToken cancel)
    {
        var named = new Dictionary<string, long>(StringComparer.Ordinal);
        using (var json = JsonDocument.Parse(body))
            if (json.RootElement.TryGetProperty("boxes", out var given) && given.ValueKind == JsonValueKind.Object)
                foreach (var box in given.EnumerateObject())
                    named[box.Name] = SharedLinkWire.IsBox(box.Name) && box.Value.ValueKind == JsonValueKind.Number
                        && box.Value.TryGetInt64(out var after) && after >= 0 ? after : -1;
        if (named.Count is < 1 or > BoxesMost || named.Values.Any(after => after < 0)
            || asked.Whole("wait") is not { } seconds || seconds > WaitMost)
            return Refuse(400, "invalid");
        var until = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(Math.Min(seconds, time.TotalSeconds));
        lock (gate) foreach (var box in named.Keys) reading[box] = reading.GetValueOrDefault(box) + 1;
        try
        {
            while (true)
            {
                Task next;
                lock (gate)
                {
                    var messages = named.SelectMany(pair => boxes.TryGetValue(pair.Key, out var box)
                            ? box.Messages.Where(message => message.N > pair.Value).Select(message => (Box: pair.Key, Message: message))
                            : [])
                        .Take(AnswerMost).ToList();
                    var closed = named.Keys.Where(name => boxes.TryGetValue(name, out var box) && box.Closed).ToList();
                    if (messages.Count > 0 || closed.Count > 0 || DateTimeOffset.UtcNow >= until)
                        return Answer(("start", SharedLinkJson.Text(start)),
                            ("messages", SharedLinkJson.List(messages.Select(one => SharedLinkJson.Object([
                                ("box", SharedLinkJson.Text(one.Box)), ("n", SharedLinkJson.Number(one.Message.N)),
                                ("data", SharedLinkJson.Text(Convert.ToBase64String(one.Message.Data))),
                                ("own", SharedLinkJson.Flag(one.Message.Own))])))),
                            ("closed", SharedLinkJson.List(closed.Select(SharedLinkJson.Text))));
                    next = moved.Task;
                }
                var left = until - DateTimeOffset.UtcNow;
                if (left > TimeSpan.Zero) await Task.WhenAny(next, Task.Delay(left, cancel));
                cancel.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            lock (gate) foreach (var box in named.Keys) reading[box]--;
        }
    }

    /// <summary>The team side's call: {lookup} → {box, owner}, a new box that the lookup finds until it is closed.</summary>
    private MailboxAnswer Open(SharedLinkMessage asked)
    {
        if (asked.Text("lookup") is not { } lookup || !SharedLinkWire.IsBox(lookup)) return Refuse(400, "invalid");
        var name = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var owner = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        lock (gate)
        {
            if (lookups.ContainsKey(lookup)) return Refuse(409, "taken");
            boxes[name] = new Box { Owner = owner };
            lookups[lookup] = name;
        }
        return Answer(("box", SharedLinkJson.Text(name)), ("owner", SharedLinkJson.Text(owner)));
    }

    /// <summary>The team side's call: {box, owner} closes the box; its lookup finds nothing from then on.</summary>
    private MailboxAnswer Close(SharedLinkMessage asked)
    {
        TaskCompletionSource woken;
        lock (gate)
        {
            if (asked.Text("box") is not { } name || !boxes.TryGetValue(name, out var box)
                || box.Owner is null || asked.Text("owner") != box.Owner)
                return Refuse(403, "not_owner");
            box.Closed = true;
            foreach (var lookup in lookups.Where(pair => pair.Value == name).Select(pair => pair.Key).ToList())
                lookups.Remove(lookup);
            woken = Moved();
        }
        woken.TrySetResult();
        return Answer(("ok", SharedLinkJson.Flag(true)));
    }

    /// <summary>Swaps in a new wake-up for the waits; the caller sets the old one once out of the gate.</summary>
    private TaskCompletionSource Moved()
    {
        var was = moved;
        moved = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return was;
    }

    private static MailboxAnswer Answer(params (string, SharedLinkJson)[] fields) =>
        new(200, null, System.Text.Encoding.UTF8.GetBytes(SharedLinkJson.Object(fields).Written));

    private static MailboxAnswer Refuse(int status, string error) =>
        new(status, null, System.Text.Encoding.UTF8.GetBytes(SharedLinkJson.Object([("error", SharedLinkJson.Text(error))]).Written));

    private static MailboxAnswer Held(int status, TimeSpan wait) =>
        Refuse(status, "held") with { RetryAfter = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds)).ToString() };
}
