using System.Text.Json.Nodes;
using Valberix.Core;
using Valberix.Stubs.Hub;

namespace Valberix.Tests.Hub;

public sealed class OwnerJobsTests
{
    [Fact]
    public async Task TheStoreReadsTheHubAndFollowsItsChanges()
    {
        await using var at = await HubAtHand.StartAsync();
        Assert.Equal(at.Hub.Db, at.Store.State.Fleet!.Db);
        Assert.Contains(at.Store.State.Fleet.Agents, a => a.Name == "writer");

        // A task the hub takes on shows in the store without a refresh: the live route wakes it.
        at.Hub.Change(f => HubStandIn.List(f, "tasks").Add(JsonNode.Parse("""
            {"id": 22, "title": "Check the links", "state": "queued", "owner": "writer", "requester": "manager", "attempt": 1, "created": 1767222200}
            """)));
        await at.Until(s => s.Fleet!.Tasks.Any(t => t.Id == 22));
    }
}
