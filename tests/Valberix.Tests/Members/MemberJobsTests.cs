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

        // One letter off, with the check letter that fits it: a code no team made.
        var seven = (code[0] == 'B' ? "C" : "B") + code[1..7];
        var typo = seven + SharedLinkTyped.Alphabet[seven.Select((c, i) => SharedLinkTyped.Weights[i] * SharedLinkTyped.Alphabet.IndexOf(c)).Sum() % 20];
        Assert.NotNull(pc.Store.Joins.Start(typo, DateTimeOffset.UtcNow));
        await Until(() => pc.Store.Joins.State(typo)?.Stage == SharedLinkCodeStage.Line);
        Assert.Equal(SharedLinkWords.English.NotNow, SharedLinkWords.English.Line(pc.Store.Joins.State(typo)!.Line!));
    }

    [Fact]
    public async Task A_message_reaches_the_team_and_its_answer_shows_on_the_PC()
    {
        await using var team = await TeamAtHand.StartAsync();
        await using var pc = new MemberPc(team.Relay);
        var code = await team.CodeAsync();
        var link = (await pc.JoinAsync(code, "Ana", team.LetIn(code))).Id;

        Assert.True(pc.Store.Send(link, "writer", "Is the launch note ready?").Sent);
        await Until(() => team.Team.Chat("Ana", "writer").Any(line => line is { Who: "you", Text: "Is the launch note ready?" }));
        await team.Team.SayAsync("Ana", "writer", "Yes, it is on the site.");
        await Until(() => pc.View(link)!.Link.Conversations.GetValueOrDefault("writer")?.Messages
            .Any(message => message is { Who: SharedWho.Agent, Text: "Yes, it is on the site." }) == true);
    }

    [Fact]
    public async Task A_device_code_is_made_and_the_team_letting_the_device_in_ends_it()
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
