using Valberix.Core;
using Valberix.Owner.Agents;
using Valberix.Owner.Reads;
using Valberix.Owner.Servers;

namespace Valberix.Tests.Owner;

/// <summary>Owner's clients, built over an OwnerStore joined to the hub stand-in, each through one job.</summary>
public sealed class HubClientsTests
{
    [Fact]
    public async Task AgentsClientSettingsAndRenameReadBackFromTheTeam()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var agents = AgentsClient.On(at.Store);
        var team = (await agents.TeamAsync()).Value!;

        // A null effort goes to the hub as "back to the agent's default".
        var saved = (await agents.SaveSettingsAsync("writer", new AgentSettingsInput(["web", "shell"], "gpt-5-codex", null), team.Sha256)).Value!;
        Assert.Contains(saved.Changed, c => c.Field == "effort" && c.After == AgentSettingValue.None.Instance);
        var renamed = (await agents.RenameAgentAsync("writer", "scribe", saved.Sha256)).Value!;
        Assert.Equal("writer", renamed.Was);

        var now = (await agents.TeamAsync()).Value!;
        Assert.Null(now.LineOf("writer"));
        var line = now.LineOf("scribe")!;
        // Skills read back sorted: "web", "shell" comes back as "shell", "web".
        Assert.Equal(["shell", "web"], line.Can!);
        Assert.Null(line.Effort);
        // No write came after the rename, so the team's hash is the rename receipt's.
        Assert.Equal(renamed.Sha256, now.Sha256);
    }

    [Fact]
    public async Task AgentsClientLinesMovePrepareAndRemoveReadBack()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var agents = AgentsClient.On(at.Store);
        var reads = OwnerReads.Of(at.Store);
        var team = (await agents.TeamAsync()).Value!;

        var lines = (await agents.SaveLinesAsync(new TeamLinesInput(
            [new ReportingLinePosition("manager", "manager"), new ReportingLinePosition("writer", "lead", "manager")]), team.Sha256)).Value!;
        Assert.Equal("lead", (await agents.TeamAsync()).Value!.LineOf("writer")!.Role);

        var targets = (await agents.MoveTargetsAsync("writer")).Value!;
        Assert.Equal("box-1", targets.Server);
        // Only box-2 is offered, since writer already runs on box-1.
        Assert.Equal(["box-2"], targets.Servers.Where(s => s.To).Select(s => s.Name));
        // Passes the hash of the last write, the lines' one.
        var moved = Assert.IsType<MenuMoveResult.Moved>((await agents.MoveAgentAsync("writer", "box-2", lines.Sha256)).Value);
        Assert.Equal("box-1", moved.Receipt.Was);
        Assert.Equal("box-2", (await OwnerReads.ServersAsync(reads)).Value!.ServerOf("writer")!.Name);

        var prepared = (await agents.PrepareRuntimeAsync("box-2", "writer", "claude")).Value!;
        Assert.Equal(prepared.Job, (await OwnerReads.ServersAsync(reads)).Value!.Servers.Single(s => s.Name == "box-2").Preparation("writer")!.Id);

        // Removal takes the move receipt's hash, the latest.
        var removed = (await agents.RemoveAgentAsync("writer", moved.Receipt.Sha256)).Value!;
        Assert.Equal("box-2", removed.Server);
        Assert.Null((await agents.TeamAsync()).Value!.LineOf("writer"));
    }

    [Fact]
    public async Task ProfilesClientSavesAProfileAndTheDefaultModels()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var profiles = ProfilesClient.On(at.Store);
        var writer = (await profiles.ProfilesAsync()).Value!.Of("writer")!;
        // Only the must_ask section changes; the others go back as read.
        var sections = writer.Sections.Select(s => s.Key == "must_ask" ? s with { Text = "Before a page goes live." } : s).ToList();

        var receipt = (await profiles.SaveProfileAsync("writer", writer.Sha256, new ProfileInput(sections))).Value!;
        var read = (await profiles.ProfilesAsync()).Value!.Of("writer")!;
        Assert.Equal(receipt.Sha256, read.Sha256);
        Assert.Contains("Before a page goes live.", read.Text);

        await profiles.SaveDefaultModelAsync("codex", new ModelDefaultSetting("gpt-5-codex", "high"));
        Assert.Equal(new ModelDefaultSetting("gpt-5-codex", "high"), (await profiles.SettingsAsync()).Value!.Defaults["codex"]);
    }

    [Fact]
    public async Task ProfilesClientReadsTheMemoryNotesAndTriggers()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var profiles = ProfilesClient.On(at.Store);
        // These values are those the hub's fleet starts with.
        Assert.Equal("Link the price table, do not copy it.", Assert.Single((await profiles.MemoryAsync("writer")).Value!.Lessons).Text);
        var notes = (await profiles.NotesAsync("writer")).Value!;
        Assert.Equal((2, "Launch pages: the note, then the table."), (notes.Revision, notes.Said));
        Assert.Equal("writer", Assert.Single((await profiles.TriggersAsync()).Value!.Triggers).Agent);
    }

    [Fact]
    public async Task ModelAccountsClientSavesAnAccountThenDeletesIt()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var accounts = new ModelAccountsClient(at.Store);
        var reads = OwnerReads.Of(at.Store);

        var sha = (await OwnerReads.TeamAsync(reads)).Value!.Sha256;
        var saved = (await accounts.SaveAsync(sha, "local", ModelAccountWrite.ForServer("http://127.0.0.1:11434"))).Value!;
        Assert.True(saved.Changed);
        var team = (await OwnerReads.TeamAsync(reads)).Value!;
        Assert.True(team.TeamAccounts().ContainsKey("local"));

        // The delete passes the hash read after the save.
        Assert.True((await accounts.DeleteAsync(team.Sha256, "local")).Value!.Deleted);
        Assert.False((await OwnerReads.TeamAsync(reads)).Value!.TeamAccounts().ContainsKey("local"));
    }

    [Fact]
    public async Task UsageClientSharesTheCostsOfTheMinuteAsked()
    {
        await using var at = await HubClientsOwner.StartAsync();
        // The stand-in holds usage at 1767222000 (manager 1) and 1767222010 (writer 3), and an hour before (writer 5).
        var shares = (await new UsageClient(at.Store).AccountSharesAsync(1767222030)).Value!;
        Assert.Equal(0.75, shares.Share("writer", "team-claude", "5h"));
        Assert.Equal(0.25, shares.Share("manager", "team-claude", "5h"));
    }

    [Fact]
    public async Task OwnerReadsServersMachinesAndAnAgentPlacedWithNoOneToReportTo()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var calls = OwnerReads.Of(at.Store);
        Assert.Equal("box-1", (await OwnerReads.ServersAsync(calls)).Value!.ServerOf("writer")!.Name);
        Assert.Equal("box-1", (await OwnerReads.MachinesAsync(calls)).Value!.Of("writer")!.Machine);

        var sha = (await OwnerReads.TeamAsync(calls)).Value!.Sha256;
        // box-1 already runs an agent, so the hub answers 409, and the exception carries its
        // status and words.
        var taken = await Assert.ThrowsAsync<HubException>(() => OwnerReads.AddAgentAsync(calls, "box-1", sha, "tester", "claude", "worker"));
        Assert.Equal((409, "another agent runs on that server"), (taken.Status, taken.HubWords));
        // reportsTo: null, yet the state read below still puts tester under the manager.
        var placed = (await OwnerReads.AddAgentAsync(calls, "box-2", sha, "tester", "claude", "worker", reportsTo: null)).Value!;
        // A positive job number means a placement job was queued.
        Assert.True(placed.Job > 0);
        Assert.Contains("tester", (await OwnerReads.ServersAsync(calls)).Value!.Servers.Single(s => s.Name == "box-2").Agents);

        // The state has it under the manager, and each agent's usage as its records add up.
        var state = (await new UsageClient(at.Store).StateAsync()).Value!;
        var tester = state.Agent("tester")!;
        Assert.Equal(("worker", "claude", "manager", true), (tester.Role, tester.Runtime, tester.ReportsTo, tester.Placed));
        Assert.Equal(99000, state.Agent("writer")!.Usage!.Tokens!.Total);
    }

    [Fact]
    public async Task OwnerReadsMovesAnAgentAndAddsOneOnAnAccount()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var calls = OwnerReads.Of(at.Store);
        var moved = (await OwnerReads.MoveAsync(calls, "writer", (await OwnerReads.TeamAsync(calls)).Value!.Sha256, "box-2", "claude")).Value!;
        Assert.Equal("box-2", (await OwnerReads.MachinesAsync(calls)).Value!.Of("writer")!.Machine);

        // The new agent goes on the "router" account, and the team reads that back as its
        // AccountId.
        await OwnerReads.AddAgentOnAccountAsync(calls, "box-1", moved.Sha256, "helper", "router");
        Assert.Equal("router", (await OwnerReads.TeamAsync(calls)).Value!.LineOf("helper")!.AccountId);
    }

    [Fact]
    public async Task ServersClientReadsHealthAndCapacityAndRemovesAServer()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var calls = ServersClient.On(at.Store);
        Assert.Contains((await ServersClient.HealthAsync(calls)).Value!.Helpers, h => h.Agent == "writer" && !h.Offline);
        Assert.Contains((await ServersClient.CapacityAsync(calls)).Value!.Agents, a => a.Agent == "writer");

        var reads = OwnerReads.Of(at.Store);
        var sha = (await OwnerReads.TeamAsync(reads)).Value!.Sha256;
        Assert.True((await ServersClient.RemoveServerAsync(calls, "box-2", sha)).Value!.Removed);
        Assert.DoesNotContain((await OwnerReads.ServersAsync(reads)).Value!.Servers, s => s.Name == "box-2");
    }

    [Fact]
    public async Task ServersClientKeepsTheShapeAndAsksAnUpdateAndTheManagersStart()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var calls = ServersClient.On(at.Store);
        var reads = OwnerReads.Of(at.Store);

        await ServersClient.KeepShapeAsync(calls, (await OwnerReads.TeamAsync(reads)).Value!.Sha256, "one");
        var servers = (await OwnerReads.ServersAsync(reads)).Value!;
        Assert.Equal(("one", true), (servers.KeptStep, servers.HubShared));

        var update = (await ServersClient.UpdateMachineAsync(calls, "writer")).Value!;
        var machines = (await OwnerReads.MachinesAsync(reads)).Value!;
        var writer = machines.Of("writer")!;
        // After the update, the fleet's desired revision, writer's revision and its state
        // "current" all agree.
        Assert.Equal((update.DesiredRevision, update.DesiredRevision, "current"), (machines.DesiredRevision, writer.Revision, writer.Update.State));

        // No assertion: the start passes as long as the hub does not refuse it with a
        // HubException.
        await ServersClient.StartManagerAsync(calls, "manager");
    }

    [Fact]
    public async Task ARefusedWriteKeepsItsOwnStatusAndWords()
    {
        await using var at = await HubClientsOwner.StartAsync();
        var calls = ServersClient.On(at.Store);
        var reads = OwnerReads.Of(at.Store);
        var sha = (await OwnerReads.TeamAsync(reads)).Value!.Sha256;

        // An unknown server is refused with 404 and the hub's own words, not a generic error.
        var unknown = await Assert.ThrowsAsync<HubException>(() => ServersClient.RemoveServerAsync(calls, "box-9", sha));
        Assert.Equal((404, "no such server"), (unknown.Status, unknown.HubWords));
    }
}
