using Valberix.Core;
using Valberix.Owner.Vault;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;

namespace Valberix.Tests.Setup;

// The app's root rounds (007 RootRounds → RootRoundWork), one test a round, through the classes as RootRoundWork
// calls them: as root over SSH against the server's stand-in in .ci/run's namespace, the hub stand-in at a tailnet address.
// The server's /root is shared with the install's tests, so these run in their collection.
[Collection("Server")]
public sealed class RootRoundsTests
{
    private const string Hub = RootRoundsAtHand.HubMachine, Member = RootRoundsAtHand.Member;

    [Fact]
    public async Task VaultRoundInstallsTheVaultPinsItsKeyAndTrustsOnlyAServerWhoseKeyItReads()
    {
        await using var world = await RootRoundsAtHand.StartAsync();
        // The hub's machine as its install left it (the kit in its checkout), with no vault yet.
        var target = new InstallTarget(world.HubAddress);
        var code = (StepAction.Run)InstallPlan.Hub(target, InstallPlan.DefaultSource, null).Steps.Single(s => s.Id == "code").Action;
        await world.RunAsync(target, code.Program, TimeSpan.FromMinutes(2));
        var reads = world.Reads();
        Assert.Null((await reads.VaultAsync(default))!.Central);

        var log = new List<string>();
        var context = new VaultRoundContext(world.Hub, world.Calls.Database, world.Calls, world.Servers(reads), _ => null,
            world.Remote, world.Tailnet, RootRoundsAtHand.Now, log.Add);
        Assert.True((await new VaultRound(world.OwnerKeys, world.Box, "", world.Folder).RunAsync(context, default)).Served);

        // Installed by the kit on the hub's machine; this PC pinned the key it printed, and the hub names that key.
        var reading = (await VaultRoutes.ReadingAsync(world.Calls))!;
        Assert.Contains("the central vault is installed, and its key is pinned", log);
        var pins = new CentralVaultPinsFile(Path.Combine(world.Folder, VaultRound.PinsFile));
        Assert.Equal(pins.Recipient(world.Hub, reading.FleetId!), reading.Central!.Recipient);
        Assert.Equal(RecoveryKeeping.Kept(world.Box, reading.FleetId!, null).Recipient, reading.Central.Recovery);
        // Then the hub's machine is trusted, its key read over SSH being the one the hub reports; the member's is not.
        Assert.True(reading.Machines.Single(m => m.Machine == Hub).IsTrusted);
        Assert.False(reading.Machines.Single(m => m.Machine == Member).IsTrusted);
        Assert.Contains($"{Member}: its vault key is not pinned: The vault key on {Member} is not the one the hub reports for it. Valberix pinned nothing.", log);
    }

    [Fact]
    public async Task AccessLineInstallsTheOwnersKeyAsRootAndRefusesAServerTailscaleDoesNotName()
    {
        // Tailscale names another machine at the member's address.
        await using var world = await RootRoundsAtHand.StartAsync(memberNamed: false);
        var reads = world.Reads();
        var fleet = (await reads.VaultAsync(default))!.FleetId!;
        var (servers, _) = await reads.ServersAsync(default);
        var line = OwnerAccessKeeping.Kept(world.Box, fleet, null).PublicLine;

        await new AccessLine(world.Records).RoundAsync(world.Hub, servers.Servers, line, world.Servers(reads), world.Tailnet,
            world.RunAsync, RootRoundsAtHand.Now());

        // Root's keys on the server, read there: the sshd's sessions have a /root of their own.
        Assert.Contains(line, (await world.RunAsync(new InstallTarget(world.HubAddress), "cat " + AccessLine.RootKeys,
            TimeSpan.FromSeconds(20))).Split('\n'));
        var marks = world.Records.Marks();
        Assert.True(marks.InPlace(Hub, world.HubAddress, world.Hub, AccessLine.Fingerprint(line)));
        Assert.DoesNotContain(marks.All.Keys, mark => mark == AccessMarks.Name(Member, world.MemberAddress, world.Hub));
    }

    [Fact]
    public async Task RootRoundRunsTheHardeningSweepAndTheBrowserPartsAndReportsEach()
    {
        await using var world = await RootRoundsAtHand.StartAsync();
        var round = new RootRound(world.Records);
        var lines = new List<string>();
        // What calls for a job is seen in one round and acted on in the next.
        for (var turn = 0; turn < 2; turn++)
        {
            var reads = world.Reads();
            var (list, rows) = await reads.ServersAsync(default);
            var fleet = world.At.Store.State.Fleet!;
            lines.AddRange(await round.RunAsync(new RootFleet(world.Hub, list.Time, list.Join, rows,
                    fleet.Agents.Select(BrowserAgent.Of).ToList(), Activity.AllTasks(fleet, null).Select(BrowserTask.Of).ToList()),
                world.Servers(reads), world.Tailnet, world.RunAsync, RootRoundsAtHand.Now));
            Assert.True(turn == 1 || lines.Count == 0);
        }

        Assert.Contains($"{Hub}: hardened: ssh takes keys only, npm waits for a release to age", lines);
        Assert.Contains($"{Member}: a step to put in place the parts started", lines);
        Assert.Equal(2, lines.Count);
        // ssh was on, so the hub's machine took the overlay: its sshd, as sshd -T reads its config, takes keys only.
        Assert.Contains("passwordauthentication no", (await world.RunAsync(new InstallTarget(world.HubAddress), "sshd -T",
            TimeSpan.FromSeconds(20))).Split('\n'));
        // The step ran on the member (its result says running until it ends): the agent's account the hub names is not on that machine, so it stopped there.
        const string result = "/var/lib/fleet-browser/result";
        var said = await world.RunAsync(new InstallTarget(world.MemberAddress), $"for i in $(seq 250); do [ -s {result} ] && ! grep -q ' running$' {result} && break; sleep 0.1; done; cat {result}",
            TimeSpan.FromSeconds(30));
        Assert.EndsWith(" users-changed", said.Trim());
    }
}
