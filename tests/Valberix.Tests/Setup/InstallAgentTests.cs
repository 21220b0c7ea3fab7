using System.Text.Json.Nodes;
using Valberix.Owner.Reads;
using Valberix.Setup.Agents;
using Valberix.Stubs.Hub;
using Valberix.Tests.Server;

namespace Valberix.Tests.Setup;

// Setup's AddAgentModel against the hub stand-in, on the store that claimed it (in .ci/run's namespace).
public sealed class InstallAgentTests
{
    [Fact]
    public async Task AnAgentAddedOnAServerReachesTheHubAndIsListedInItsTeam()
    {
        await using var at = await ServerAtHand.ClaimedHubAsync();
        at.Hub.Change(fleet => HubStandIn.List(fleet, "servers").Add(new JsonObject
        {
            ["name"] = "box-2", ["hub"] = false, ["joined"] = true, ["kind"] = "linux", ["address"] = "100.64.0.3",
        }));
        var calls = OwnerReads.Of(at.Store);
        using var add = new AddAgentModel(new AddAgentSettings { Calls = calls, Refresh = at.Store.RefreshAsync });

        await add.ReadAsync();
        add.SetName("Otto");
        add.SelectServer("box-2");
        add.ChoosePlan("codex");
        Assert.True(await add.StartAsync(), add.View.Error);

        var line = (await OwnerReads.TeamAsync(calls)).Value!.LineOf("otto");
        Assert.Equal(("box-2", "codex"), (line?.Placement?.Machine, line?.Placement?.Runtime));
    }
}
