using Valberix.Core.Members;
using static Valberix.Tests.Members.MemberPc;

namespace Valberix.Tests.Members;

/// <summary>Member mode's jobs, through SharedLinksStore as MemberStoreSource builds it, against the team side of
/// the hub stand-in over the relay stand-in.</summary>
public class MemberJobsTests
{
    [Fact]
    public async Task A_code_made_by_the_team_joins_this_PC_and_a_mistyped_one_finds_nothing()
    {
        await using var team = await TeamAtHand.StartAsync();
        await using var pc = new MemberPc(team.Relay);
        var code = await team.CodeAsync();

        var joined = await pc.JoinAsync(code, "Ana", team.LetIn(code));
        Assert.Equal("Northwind", joined.Link.Company?.Name);
        Assert.Equal(["manager", "writer"], joined.Link.Agents.Select(agent => agent.Agent));
        // The company's logo, asked by the id the team names it by, is kept for the company page.
        await Until(() => pc.Store.Logo(joined.Id) is not null);

        // One letter off, with the check letter that fits it: a code no team made.
        var seven = (code[0] == 'B' ? "C" : "B") + code[1..7];
        var typo = seven + SharedLinkTyped.Alphabet[seven.Select((c, i) => SharedLinkTyped.Weights[i] * SharedLinkTyped.Alphabet.IndexOf(c)).Sum() % 20];
        Assert.NotNull(pc.Store.Joins.Start(typo, DateTimeOffset.UtcNow));
        await Until(() => pc.Store.Joins.State(typo)?.Stage == SharedLinkCodeStage.Line);
        Assert.Equal(SharedLinkWords.English.NotNow, SharedLinkWords.English.Line(pc.Store.Joins.State(typo)!.Line!));
    }

    [Fact]
    public async Task A_message_reaches_the_team_its_answer_shows_a_chat_app_is_connected_until_removed_and_a_link_the_team_ends_is_forgotten()
    {
        await using var team = await TeamAtHand.StartAsync();
        await using var pc = new MemberPc(team.Relay);
        var code = await team.CodeAsync();
        var link = (await pc.JoinAsync(code, "Ana", team.LetIn(code))).Id;
        var keys = "member-links/" + link.ToString("D");
        Assert.NotNull(pc.Box.Read(keys));

        Assert.True(pc.Store.Send(link, "writer", "Is the launch note ready?").Sent);
        await Until(() => team.Team.Chat("Ana", "writer").Any(line => line is { Who: "you", Text: "Is the launch note ready?" }));
        await team.Team.SayAsync("Ana", "writer", "Yes, it is on the site.");
        await Until(() => pc.View(link)!.Link.Conversations.GetValueOrDefault("writer")?.Messages
            .Any(message => message is { Who: SharedWho.Agent, Text: "Yes, it is on the site." }) == true);

        // A chat app connected to an agent is among the person's handles until it is removed.
        Assert.NotNull(pc.Store.Connect(link, "whatsapp", "writer", "en"));
        await Until(() => pc.View(link)!.Connect?.Answer?.Flag("ok") == true);
        Assert.Equal([("whatsapp", "writer")], (await pc.AnswerAsync(link, pc.Store.Handles(link))).Objects("handles")!
            .Select(one => (one.Text("app"), one.Text("shown"))));
        Assert.True((await pc.AnswerAsync(link, pc.Store.RemoveHandle(link, "whatsapp"))).Flag("ok"));
        Assert.Empty((await pc.AnswerAsync(link, pc.Store.Handles(link))).Objects("handles")!);

        // The team ends the link; forgotten, it leaves no folder or keys.
        await team.EndAsync("Ana");
        await Until(() => pc.View(link)?.Link.Phase == SharedLinkPhase.Ended);
        // Forget, as the company page offers it on a link that is no longer shared.
        pc.Store.Remove(link);
        Assert.Empty(pc.Store.Snapshot().Links);
        Assert.False(Directory.Exists(Path.Combine(pc.Folder, link.ToString("D"))));
        Assert.Null(pc.Box.Read(keys));
    }

    [Fact]
    public async Task A_device_code_is_made_the_team_letting_the_device_in_ends_it_and_the_device_is_removed()
    {
        await using var team = await TeamAtHand.StartAsync();
        await using var pc = new MemberPc(team.Relay);
        await using var phone = new MemberPc(team.Relay);
        var code = await team.CodeAsync();
        var link = (await pc.JoinAsync(code, "Ana", team.LetIn(code))).Id;

        Assert.NotNull(pc.Store.DeviceCode(link));
        await Until(() => pc.View(link)!.Devices.Letters is not null);
        // The new device joins with the letters; this PC types the number it shows, and it types the digits back.
        var added = await phone.JoinAsync(pc.View(link)!.Devices.Letters!, null, async number =>
        {
            await Until(() => pc.View(link)!.Devices.Asks.Count > 0);
            Assert.NotNull(pc.Store.DeviceJoin(link, pc.View(link)!.Devices.Asks[^1].Ask, number));
            await Until(() => pc.View(link)!.Devices.Confirm is not null);
            return pc.View(link)!.Devices.Confirm!;
        });
        Assert.Equal(SharedLinkPurpose.Device, added.Link.Kind);
        await Until(() => pc.View(link)!.Devices is { Code: null, Ended: "done", Added.Count: 1 });

        // Removed, the device is gone from the person's devices, and its link is ended.
        Assert.True((await pc.AnswerAsync(link, pc.Store.DeviceRemove(link, pc.View(link)!.Devices.Added[0].Ref))).Flag("ok"));
        await Until(() => phone.View(added.Id)?.Link.Phase == SharedLinkPhase.Ended);
        Assert.Equal([true], (await pc.AnswerAsync(link, pc.Store.ListDevices(link))).Objects("devices")!.Select(device => device.Flag("this")));
    }

    [Fact]
    public async Task A_forgotten_link_is_removed_and_its_mailbox_no_longer_read()
    {
        await using var team = await TeamAtHand.StartAsync();
        await using var pc = new MemberPc(team.Relay);
        var code = await team.CodeAsync();
        var link = (await pc.JoinAsync(code, "Ana", team.LetIn(code))).Id;
        var box = team.Team.AnswerBoxes("Ana").Single();
        await Until(() => team.Relay.Reading(box));

        pc.Store.Remove(link);
        Assert.Empty(pc.Store.Snapshot().Links);
        Assert.False(Directory.Exists(Path.Combine(pc.Folder, link.ToString("D"))));
        // News on the box ends the wait that still named it; no later pass names it again.
        await team.Team.SayAsync("Ana", "writer", "Still there?");
        await Until(() => !team.Relay.Reading(box));
        pc.Store.WakeUp();
        await Task.Delay(1000);
        Assert.False(team.Relay.Reading(box));
    }
}
