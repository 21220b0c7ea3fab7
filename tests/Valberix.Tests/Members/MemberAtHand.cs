using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Stubs.Hub;
using Valberix.Stubs.Relay;
using Valberix.Tests.Hub;

namespace Valberix.Tests.Members;

/// <summary>
/// The team: the hub stand-in with its owner's PC enrolled (HubAtHand), answering member links on the relay
/// stand-in. Codes are made and joins let in through the owner's store, on the hub's people routes.
/// </summary>
public sealed class TeamAtHand : IAsyncDisposable
{
    private static readonly JsonTypeInfo<JsonObject> Json = (JsonTypeInfo<JsonObject>)JsonSerializerOptions.Default.GetTypeInfo(typeof(JsonObject));

    public required HubAtHand Owner { get; init; }
    public RelayStandIn Relay { get; } = new();
    public TeamSide Team => Owner.Hub.People!;

    public static async Task<TeamAtHand> StartAsync()
    {
        var team = new TeamAtHand { Owner = await HubAtHand.StartAsync() };
        team.Owner.Hub.Relay = team.Relay;
        return team;
    }

    /// <summary>A code for a person who names themselves when they join.</summary>
    public async Task<string> CodeAsync() => (string)(await PostAsync("ui/people/codes", new JsonObject()))["code"]!;

    /// <summary>The owner types the number the member reads out; the hub gives the 4 digits to tell them.</summary>
    public Func<string, Task<string>> LetIn(string code) => async number =>
        (string)(await PostAsync("ui/people/codes/join", new JsonObject { ["code"] = code, ["number"] = number }))["check"]!;

    /// <summary>The owner ends a person's links.</summary>
    public Task EndAsync(string person) => PostAsync("ui/people/end", new JsonObject { ["person"] = person });

    /// <summary>An owner's write, with the call of the enrolled PC (its key, the hub's database).</summary>
    private async Task<JsonObject> PostAsync(string route, JsonObject body) =>
        (await Owner.Store.OwnerPostAsync(new OwnerCall(Owner.Hub.Address, Owner.Keys.Read(), Owner.Hub.Db, Owner.Settings.ClientLabel!),
            route, body, Json, Json))!.Value!;

    public async ValueTask DisposeAsync()
    {
        Owner.Hub.People?.Dispose();
        await Owner.DisposeAsync();
    }
}

/// <summary>
/// A member's PC as MemberStoreSource builds it: a SharedLinksStore over its own folder and secret box, whose
/// mailbox client reaches the relay at https://platform.example through ISharedLinksMailboxTransport, its loop run.
/// </summary>
public sealed class MemberPc : IAsyncDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly Task loop;

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "valberix-members-" + Guid.NewGuid().ToString("N"));
    public MemorySecretBox Box { get; } = new();
    public SharedLinksStore Store { get; }

    public MemberPc(RelayStandIn relay)
    {
        Store = new SharedLinksStore(Folder, Box, new SharedLinksMailboxClient(relay, "https://platform.example"));
        loop = Task.Run(() => Store.RunAsync(stop.Token));
    }

    public MemberLinkView? View(Guid link) => Store.Snapshot().Links.FirstOrDefault(view => view.Id == link);

    /// <summary>
    /// Joins with a code as the member pages do (MemberCodePage, MemberOfferPage, MemberWaitPage, MemberCheckPage):
    /// the code is looked up, its offer opened, the join sent under the name, the number read out to whoever lets it
    /// in, and the 4 digits they give typed back. The link, active with the team's agents.
    /// </summary>
    public async Task<MemberLinkView> JoinAsync(string code, string? name, Func<string, Task<string>> letIn)
    {
        Assert.NotNull(Store.Joins.Start(code, DateTimeOffset.UtcNow));
        await Until(() => Store.Joins.State(code)?.Link is not null);
        var link = Store.Joins.State(code)!.Link!.Value;
        // Join is pressed on the offer page, which shows once the store holds the opened offer.
        string? sent = null;
        await Until(() => (sent ??= Store.Joins.Join(link, name, DateTimeOffset.UtcNow)) is not null);
        await Until(() => View(link)?.Number is not null);
        var check = await letIn(View(link)!.Number!);
        await Until(() => View(link)?.Link.Phase == SharedLinkPhase.Checking);
        Assert.Equal(SharedLinkCheckKind.Right, Store.Joins.Check(link, check, DateTimeOffset.UtcNow)?.Kind);
        await Until(() => View(link) is { Link.Phase: SharedLinkPhase.Active, Link.Agents.Count: > 0 });
        return View(link)!;
    }

    /// <summary>The team's answer to an ask of the member's (as the member pages read it), once it came.</summary>
    public async Task<SharedLinkMessage> AnswerAsync(Guid link, string? asked)
    {
        Assert.NotNull(asked);
        await Until(() => Store.Answer(link, asked) is not null);
        return Store.Answer(link, asked)!;
    }

    /// <summary>Waits (up to 40 s: the store's own pace, a list every 5 s while waiting) until it holds.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 800 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    public async ValueTask DisposeAsync()
    {
        // The loop ends on the cancel before the store is disposed: a disposed store can leave a wait the
        // cancel has not yet ended pending for good.
        stop.Cancel();
        await loop;
        Store.Dispose();
        try { Directory.Delete(Folder, true); } catch (DirectoryNotFoundException) { }
    }
}
