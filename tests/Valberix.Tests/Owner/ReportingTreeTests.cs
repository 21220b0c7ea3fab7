using Valberix.Owner.Agents;
using Valberix.Owner.Reads;

namespace Valberix.Tests.Owner;

public sealed class ReportingTreeTests
{
    [Fact]
    public void RosterIsLaidOutUnderItsLeadWithABoxAndStraysAfter()
    {
        var tree = new ReportingTree(
        [
            new TeamLine("ava", "manager"),
            new TeamLine("lee", "lead", ReportsTo: "ava"),
            new TeamLine("wren", "worker", ReportsTo: "lee"),
            new TeamLine("theo", "worker", ReportsTo: "lee"),
            new TeamLine("orla", "worker", ReportsTo: "nobody"),
        ], name => name.Length * 7);

        Assert.Equal("ava", tree.Manager);
        // A lead's members come before the lead. orla reports to someone not on the roster, so it
        // sits at depth 1, unlinked and last.
        Assert.Equal(
        [
            new ReportingTree.Node("wren", 2, 44, true),
            new ReportingTree.Node("theo", 2, 90, true),
            new ReportingTree.Node("lee", 1, 67, true),
            new ReportingTree.Node("orla", 1, 148, false),
        ], tree.Nodes);
        Assert.Equal([new TreeRect(452, 24, 210, 86)], tree.Boxes);
        // A tree this small takes the least width, not a width of its own.
        Assert.Equal(ReportingTree.Least, tree.Width);
        // The user's line to the manager, and one line to each linked member; none to the stray.
        Assert.Equal(new string?[] { null, "lee", "theo", "wren" }, tree.Lines.Select(l => l.Agent).Order());
    }
}
