using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Windows.Pages.Members;

namespace Valberix.Windows.Fleet;

/// <summary>A store for sharing, on a real folder and a real mailbox at the service: this PC
/// can have a link shared to it, join, answer, and leave, against a real hub. The store is
/// asked to run its loop at creation only where the folder already holds a link.</summary>
internal sealed class MemberStoreSource : IMemberSource, IAsyncDisposable
{
    /// <summary>
    /// DisposeAsync waits at most this long for the loop after cancelling it, then goes on.
    /// </summary>
    private static readonly TimeSpan EndWait = TimeSpan.FromSeconds(2);

    private readonly SharedLinksStore store;
    private readonly HttpMailboxTransport transport;

    private bool ended;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, string> handlesAsked = new();
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();

    /// <summary>The store's current snapshot.</summary>
    public SharedLinksSnapshot Snapshot => store.Snapshot();

    public event Action<SharedLinksSnapshot>? Changed;

    private Task? running;

    /// <summary>The words this device uses.</summary>
    public SharedLinkWords Words { get; }

    /// <summary>The tag of the language this device asks with, taken from the UI culture
    /// at the time it is built.</summary>
    public string Language { get; }

    private MemberStoreSource(string folder, ISecretBox box)
    {
        transport = new HttpMailboxTransport();
        store = new SharedLinksStore(
            folder,
            box,
            new SharedLinksMailboxClient(transport, "https://platform.example"));
        // Store changes are forwarded through this source's own event, so subscribers attach here.
        store.Changed += snapshot => Changed?.Invoke(snapshot);
        // Read once here; a later change of UI culture does not change Language.
        Language = SharedLinkWords.Language(System.Globalization.CultureInfo.CurrentUICulture);
        Words = SharedLinkWords.English;

        // A folder with at least one subfolder counts as holding a link. Only then does the loop
        // start here; otherwise it starts on the first StartCode.
        if (HoldsALink(folder))
        {
            Run();
        }
    }

    private static bool HoldsALink(string folder)
    {
        try
        {
            return Directory.Exists(folder) && Directory.EnumerateDirectories(folder).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be read counts as holding no link, so construction does not
            // fail on it.
            return false;
        }
    }

    public static MemberStoreSource Create()
    {
        return new MemberStoreSource(
            AppFolders.Members,
            new FileSecretBox(AppFolders.Keys, new UserKeyProtection("Valberix for Windows: secret box")));
    }

    public SharedLinkCodeState StartCode(string code)
    {
        // The loop is started before the code, so a PC that held no link has its loop running once
        // it asks with a code.
        Run();
        return store.Joins.Start(code, DateTimeOffset.UtcNow);
    }

    /// <summary>What the hub is saying about a code this device asked with.</summary>
    public SharedLinkCodeState CodeState(string code)
    {
        return store.Joins.State(code);
    }

    /// <summary>The reason the hub ended the code pull, read once.</summary>
    public string TakeEndedCheck()
    {
        return store.Joins.TakeEndedCheck();
    }

    /// <summary>Joins the link under the given name.</summary>
    public string? Join(Guid link, string name)
    {
        return store.Joins.Join(link, name, DateTimeOffset.UtcNow);
    }

    public void BackJoin(Guid link)
    {
        store.Joins.Back(link, DateTimeOffset.UtcNow);
    }

    public SharedLinkCheck? Confirm(Guid link, string typed)
    {
        return store.Joins.Check(link, typed, DateTimeOffset.UtcNow);
    }

    /// <summary>The company's logo as the store has it, or null where it has none.</summary>
    public byte[]? Logo(Guid link, bool large) => store.Logo(link, large);

    /// <summary>Starts sending one message to an agent of the company.</summary>
    public SharedSendStart Send(Guid link, string agent, string text) => store.Send(link, agent, text);

    public void Drew(Guid link, string agent) => store.Drew(link, agent);

    public void Drop(Guid link, string agent, string message) => store.Drop(link, agent, message);

    public void Leave(Guid link)
    {
        store.Leave(link);
    }

    public string? LeaveCompany(Guid link) => store.LeaveCompany(link);

    public void TakeLeftAlone(Guid link) => store.TakeLeftAlone(link);

    public void Remove(Guid link) => store.Remove(link);

    /// <summary>Takes one of the person's handles onto this PC for the given agent.</summary>
    public string? Connect(Guid link, string app, string agent)
    {
        handlesAsked.TryRemove(link, out _);
        return store.Connect(link, app, agent, Language);
    }

    /// <summary>Takes one of the person's handles off this PC.</summary>
    public string? RemoveHandle(Guid link, string app)
    {
        handlesAsked.TryRemove(link, out _);
        return store.RemoveHandle(link, app);
    }

    public string? ListDevices(Guid link) => store.ListDevices(link);

    public string? DeviceCode(Guid link) => store.DeviceCode(link);

    public string? DeviceState(Guid link) => store.DeviceState(link);

    public string? DeviceJoin(Guid link, string ask, string typed) => store.DeviceJoin(link, ask, typed);

    public string? DeviceCodeEnd(Guid link) => store.DeviceCodeEnd(link);

    public string? DeviceRemove(Guid link, string reference) => store.DeviceRemove(link, reference);

    public SharedLinkMessage Answer(Guid link, string request) => store.Answer(link, request);

    public bool GaveUp(Guid link, string request) => store.GaveUp(link, request);

    public MemberBranch? Branch(Guid link) =>
        Snapshot.Links.FirstOrDefault(view => view.Id == link) is { } view ? MemberFleet.Branches(view.Link)[0] : null;

    /// <summary>The person's chat apps on this company: the team is asked once a link (and again after a
    /// connection or a removal), and what shows is the answer the store keeps, as the company page reads the devices.</summary>
    public IReadOnlyList<MemberHandle> Handles(Guid link)
    {
        if (!handlesAsked.TryGetValue(link, out var ask) && store.Handles(link) is { } asked)
            ask = handlesAsked.GetOrAdd(link, asked);
        return (ask is null ? null : store.Answer(link, ask)?.Objects("handles"))?
            .Where(one => one.Text("app") is not null && one.Text("shown") is not null)
            .Select(one => new MemberHandle(one.Text("app")!, one.Text("shown")!)).ToList() ?? [];
    }

    /// <summary>Starts the store's loop once, unless this source has ended.</summary>
    private void Run()
    {
        lock (gate)
        {
            // The loop starts at most once, and never after DisposeAsync has begun, so a later Run
            // does nothing.
            if (!ended && running is null)
            {
                // Task.Run keeps the synchronous start of RunAsync off the caller's thread, which
                // is the constructor or StartCode.
                running = Task.Run(() => store.RunAsync(stop.Token));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;
        lock (gate)
        {
            // A second dispose returns at once.
            if (ended)
            {
                return;
            }

            ended = true;
            loop = running;
        }

        // Order matters: cancel the loop, dispose the store, wait for the loop, and only then
        // dispose the transport and the token source the loop uses.
        stop.Cancel();
        store.Dispose();
        if (loop is not null)
        {
            // WhenAny does not throw when the loop faults or is cancelled, so a failed loop does
            // not fail disposal. The wait is capped at EndWait, and disposal then goes on.
            await Task.WhenAny(loop, Task.Delay(EndWait)).ConfigureAwait(false);
        }

        transport.Dispose();
        stop.Dispose();
    }
}
