using System.Text.Json.Nodes;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Setup.Agents;
using Valberix.Setup.FirstRun;
using Valberix.Stubs.Hub;
using Valberix.Tests.Owner;

namespace Valberix.Tests.Setup;

// The manager's first setup (ManagerSetup as StoreSource builds it) on a manager placed but not on yet: the owner pastes
// the sign-in code, the setup has its server checked, then turns it on. The hub stand-in holds what the machine's daemon
// reports; the test reports for it.
public sealed class ManagerSignInTests
{
    [Fact]
    public async Task TheCodeGoesToTheSignInThenTheCheckedServerIsTurnedOn()
    {
        await using var at = await HubClientsOwner.StartAsync();
        at.Hub.Change(fleet =>
        {
            Line(fleet)["active"] = false;
            HubStandIn.List(fleet, "agents").Single(a => (string?)a!["name"] == "manager")!["active"] = false;
            fleet["machines"] = JsonNode.Parse($$"""
                {"manager": {"signed_in": false, "login": {"id": 1, "runtime": "claude", "state": "needs_owner",
                  "started_at": {{HubStandIn.Now}}, "updated_at": {{HubStandIn.Now}}, "wants_code": true,
                  "url": "https://claude.ai/oauth/authorize?code=true"} } }
                """);
        });
        at.Store.SetFront(true);
        await at.Until(s => s.Fleet!.Agents.Single(a => a.Name == "manager").Active == false);
        var choices = new MemoryChoices();
        new ManagerSetupMark(at.Hub.Address, at.Hub.Db, "manager", "claude").Keep(choices);
        using var setup = new ManagerSetup(new ManagerSetupSettings
        {
            Calls = OwnerReads.Of(at.Store),
            Fleet = () => at.Store.State.Fleet,
            Hub = () => at.Store.State.Hub,
            Choices = choices,
            Refresh = at.Store.RefreshAsync,
            Fresh = ManagerSetupSettings.InFront(() => at.Store.State, () => DateTimeOffset.UtcNow),
            CanWrite = () => at.Store.State.CanWrite(DateTimeOffset.UtcNow),
        }, ManagerSetupMark.Shown(at.Store.State, choices)!);

        await setup.StepAsync();
        Assert.True(setup.TakesCode);
        Assert.True(await setup.SendCodeAsync("AB12-CD34"));
        Assert.True(setup.View.SignIn!.Waits);
        lock (at.Hub.Gate) Assert.Equal("AB12-CD34", (string?)at.Hub.Fleet["machines"]!["manager"]!["code"]);

        // Signed in: the setup asks the hub to check the server.
        at.Hub.Change(fleet => (fleet["machines"]!["manager"]!["login"]!["state"], fleet["machines"]!["manager"]!["signed_in"]) = ("done", true));
        await setup.StepAsync();
        Assert.Equal(AgentSetupPage.Activate, setup.View.Page!.Kind);
        long check;
        lock (at.Hub.Gate) check = (long)at.Hub.Fleet["machines"]!["manager"]!["check"]!["id"]!;

        // The check passed: the setup turns the manager on.
        at.Hub.Change(fleet =>
        {
            var machine = fleet["machines"]!["manager"]!;
            (machine["check"]!["state"], machine["check"]!["completed_at"]) = ("completed", HubStandIn.Now);
            machine["verify"] = JsonNode.Parse($$"""
                {"check": {{check}}, "checked_at": {{HubStandIn.Now}}, "revision": "r1", "holds": true,
                 "items": [{"kind": "runtime", "ref": "claude", "state": "ok", "detail": "", "required": true}]}
                """);
        });
        await setup.StepAsync();
        Assert.Null(setup.View.Refusal);
        Assert.True((await OwnerReads.TeamAsync(OwnerReads.Of(at.Store))).Value!.Manager!.Active);
    }

    private static JsonObject Line(JsonObject fleet) =>
        HubStandIn.List(fleet["team"]!.AsObject(), "lines").OfType<JsonObject>().Single(l => (string?)l["agent"] == "manager");
}
