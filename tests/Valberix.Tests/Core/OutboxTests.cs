/*
 * Tests that a chat message the hub refuses stays in the owner store's outbox file across a store
 * restart, and that once the hub accepts it, it is sent exactly once under its original request
 * id. A small HttpListener on a free loopback port plays the hub. It serves a fixed snapshot at
 * /ui/mobile and records the request id of each /ui/messages call, either as taken or as refused
 * with a 500, depending on Takes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Valberix.Core;

namespace Valberix.Tests.Core;

public sealed class OutboxTests
{
    /// <summary>A hub on 127.0.0.1 that serves one snapshot and takes chat messages, or refuses them with 500.</summary>
    private sealed class Hub : IDisposable
    {
        private readonly HttpListener listener = new();
        public readonly List<string> Taken = new();
        /// <summary>
        /// Volatile because the test sets it while the listener loop reads it on another thread.
        /// </summary>
        public volatile bool Takes;
        public Uri Address { get; }

        public Hub()
        {
            // Port 0 makes the OS choose a free port, which is read back from the endpoint and
            // released so HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, the pending GetContextAsync throws and the
                // loop returns.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var request = context.Request;
                string body;
                if (request.Url!.AbsolutePath == "/ui/mobile")
                    body = """{"schema_version":1,"db":"d1","time":1000,"agents":[{"name":"manager","role":"manager","runtime":"claude","open_tasks":0,"usage":[]}],"needs":[],"tasks":[],"recent":[],"holds":[],"outcomes":[]}""";
                else if (request.Url.AbsolutePath == "/ui/messages" && Takes)
                {
                    var id = request.Headers["X-Fleet-Request-Id"]!;
                    lock (Taken) Taken.Add(id);
                    // The event id is the count of recorded entries, refused ones included, so the
                    // first accepted send after one refusal gets 2.
                    body = $$"""{"ok":true,"request_id":"{{id}}","event_id":{{Taken.Count}},"created":1001,"replayed":false,"client":"{{request.Headers["X-Fleet-Client"]}}"}""";
                }
                else
                {
                    // Refused sends get a "refused " prefix so the test can tell them from
                    // accepted ones.
                    if (request.Url.AbsolutePath == "/ui/messages") lock (Taken) Taken.Add("refused " + request.Headers["X-Fleet-Request-Id"]);
                    context.Response.StatusCode = 500;
                    body = """{"error":"the hub is busy"}""";
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms for at most 200 rounds, about 10 seconds, then asserts once more so a
        // timeout fails the test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task AQueuedWriteSurvivesARestartAndIsSentOnce()
    {
        var folder = Path.Combine(Path.GetTempPath(), "valberix-store-" + Guid.NewGuid().ToString("N"));
        using var hub = new Hub();
        var settings = new StoreSettings { Folder = folder, Keys = new MemoryKeyStore() };
        try
        {
            // The hub refuses the send, so the message stays in the outbox when the store ends.
            var first = new OwnerStore(settings);
            // A non-null send result here follows from the hub answering 500.
            Assert.Null(await first.ConnectAsync(hub.Address.ToString()));
            Assert.NotNull(await first.SendMessageAsync("manager", "hello"));
            var queued = Assert.Single(first.State.OutboxRequests);
            await first.DisposeAsync();
            // The queued request is read back directly from outbox.json after the store is
            // disposed, which shows it was written to disk.
            Assert.Equal(queued.RequestId, Assert.Single(new Outbox(Path.Combine(folder, "outbox.json")).LoadAll()).RequestId);

            // A new store over the same folder holds it; sent again, it goes with its own request id.
            hub.Takes = true;
            var again = new OwnerStore(settings);
            Assert.Equal(queued.RequestId, Assert.Single(again.State.OutboxRequests).RequestId);
            await again.RefreshAsync();
            // Retrying once before and once after the outbox empties means the hub must still
            // record only a single accepted entry for that id.
            await again.RetryAsync(queued.RequestId);
            await Until(() => !again.State.OutboxRequests.Any());
            await again.RetryAsync(queued.RequestId);
            await again.RefreshAsync();
            await again.DisposeAsync();

            lock (hub.Taken)
            {
                // Exactly one refused entry and one accepted entry, both carrying the queued
                // request's id text.
                Assert.Equal("refused " + queued.RequestIdText, Assert.Single(hub.Taken, id => id.StartsWith("refused ")));
                Assert.Equal(queued.RequestIdText, Assert.Single(hub.Taken, id => !id.StartsWith("refused ")));
            }
            Assert.Empty(new Outbox(Path.Combine(folder, "outbox.json")).LoadAll());
        }
        finally { Directory.Delete(folder, true); }
    }
}
