namespace Valberix.Owner.Agents;

/// <summary>
/// The team's reporting tree for the roster area. Members who report to a manager or a lead
/// are placed under them, level by level, with a box around each team and a connector line
/// from each member to the one they report to; members without such a line are listed
/// at the first level after the rest. Pure placement: the caller hands the team's lines
/// and a way to measure a name.
/// </summary>
public sealed record ReportingTree
{
    /// <summary>The least width the area keeps.</summary>
    public const double Least = 680;

    /// <summary>The pitch per row, the top edge, the gap around a team, and a team box's inset.</summary>
    internal const double Row = 46, Edge = 44, TeamGap = 12, BoxInset = 20;

    /// <summary>The x of the user's mark and of the manager's mark.</summary>
    public const double YouX = 42, ManagerX = 150;

    /// <summary>The first level's mark, and the pitch per level deeper.</summary>
    public const double FirstX = 238, ColumnStep = 224;

    /// <summary>The mark sizes: the manager's, and the rest of the team's.</summary>
    public const double ManagerMark = 36, Mark = 28;

    /// <summary>The gap from a mark to its name's left edge.</summary>
    public const double WordsGap = 8;

    /// <summary>The widest a name is counted when a line is routed from it.</summary>
    public const double WordsMost = 150;

    /// <summary>The mark's x by level (1 = the first under the manager).</summary>
    public static double MarkX(int depth) => FirstX + ColumnStep * (depth - 1);

    /// <summary>A name's left edge, by its level's mark - past the mark, by <see cref="WordsGap" />.</summary>
    public static double WordsX(int depth) => MarkX(depth) + Mark + WordsGap;

    /// <summary>One placed mark: who it is, how deep it sits (1 = under the manager), its y, and whether it hangs on a reporting line.</summary>
    public sealed record Node(string Agent, int Depth, double Y, bool Linked);

    /// <summary>One connector, to the named member; a null name is the user's line to the manager.</summary>
    public sealed record Line(string? Agent, TreePoint From, TreePoint To)
    {
        /// <summary>The curve's two control points, either side of the midpoint.</summary>
        public (TreePoint, TreePoint) Controls
        {
            get
            {
                // The control points sit 6 px past the midpoint at the start's height and 6 px
                // short of it at the end's height. From x 176 to 228, they fall at 208 and 196.
                var middle = (From.X + To.X) / 2;
                return (new TreePoint(middle + 6, From.Y), new TreePoint(middle - 6, To.Y));
            }
        }
    }

    private readonly IReadOnlyList<Node> nodes;

    /// <summary>Every placed mark but the manager's.</summary>
    public IReadOnlyList<Node> Nodes
    {
        get
        {
            return nodes;
        }
    }

    private readonly IReadOnlyList<TreeRect> boxes;

    /// <summary>The teams' boxes.</summary>
    public IReadOnlyList<TreeRect> Boxes
    {
        get
        {
            return boxes;
        }
    }

    private readonly IReadOnlyList<Line> lines;

    /// <summary>The connectors.</summary>
    public IReadOnlyList<Line> Lines
    {
        get
        {
            return lines;
        }
    }

    private readonly TreePoint managerAt;

    /// <summary>The manager's mark.</summary>
    public TreePoint ManagerAt
    {
        get
        {
            return managerAt;
        }
    }

    private readonly TreePoint youAt;

    /// <summary>The user's mark.</summary>
    public TreePoint YouAt
    {
        get
        {
            return youAt;
        }
    }

    private readonly double width;

    /// <summary>The area's width - the widest of <see cref="Least" /> and the content.</summary>
    public double Width
    {
        get
        {
            return width;
        }
    }

    private readonly double height;

    /// <summary>The area's height, by the lowest mark or box.</summary>
    public double Height
    {
        get
        {
            return height;
        }
    }

    private readonly string manager;

    /// <summary>Who the tree opens from - the manager the layout drew.</summary>
    public string Manager
    {
        get
        {
            return manager;
        }
    }

    /// <summary>
    /// This holds the state for one depth-first pass. y is the next free row and only grows, so
    /// marks are handed out top to bottom in placement order.
    /// </summary>
    private sealed class Placement
    {
        public Dictionary<string, List<string>> kids;
        public HashSet<string> seen;
        public int deepest;
        public List<Node> nodes;
        public double y;
        public List<(double X, double Y, double H, int At)> teams;
        public double width;

        internal void Place(
          string parent,
          int depth)
        {
            if (!kids.TryGetValue(parent, out var children))
            {
                return;
            }
            foreach (var item in children)
            {
                // A member already placed is skipped, so a report listed under two leads or caught
                // in a loop is drawn once, and the recursion ends.
                if (seen.Add(item))
                {
                    if (depth > deepest)
                    {
                        deepest = depth;
                    }
                    // A report with no unplaced reports of its own takes a single row, even when
                    // it is a lead.
                    if (!kids.TryGetValue(item, out var grandchildren) || !grandchildren.Any(IsUnseen))
                    {
                        nodes.Add(new Node(item, depth, y, true));
                        y += Row;
                        continue;
                    }
                    // A team gets a 12 px gap above it, except when it opens the very first row at
                    // the top level.
                    if (y != Edge || depth > 1)
                    {
                        y += TeamGap;
                    }
                    var top = y;
                    var start = nodes.Count;
                    // Reports are placed before their lead, so the lead's node follows its team's
                    // nodes in the list.
                    Place(item, depth + 1);
                    double? firstY = null;
                    double? lastY = null;
                    for (var i = start; i < nodes.Count; i++)
                    {
                        if (nodes[i].Depth != depth + 1)
                        {
                            continue;
                        }
                        if (!firstY.HasValue)
                        {
                            firstY = nodes[i].Y;
                        }
                        lastY = nodes[i].Y;
                    }
                    // The box starts 10 px left of the reports' marks and 20 px above the team's
                    // first row. Example: a first-level lead with two single-row reports at 44 and
                    // 90 leaves y at 136, giving a box at x 452, y 24, 86 tall, with the lead's
                    // mark at 67.
                    teams.Add((ReportingTree.MarkX(depth + 1) - 10, top - BoxInset, y - Row - top + 40, depth));
                    var middle = Math.Floor(((firstY ?? top) + (lastY ?? top)) / 2.0);
                    nodes.Add(new Node(item, depth, middle, true));
                    y += TeamGap;
                }
            }
        }

        internal bool IsUnseen(string k)
        {
            return !seen.Contains(k);
        }

        internal TreeRect ToBox((double X, double Y, double H, int At) t)
        {
            // Each level deeper trims 8 px more off the right edge. With width 680, a first-level
            // box at x 452 is 210 wide.
            return new TreeRect(t.X, t.Y, width - 18 - (8 * (t.At - 1)) - t.X, t.H);
        }
    }

    /// <param name="lines">The team lines from the read.</param>
    /// <param name="wordsWidth">A name's rendered width; a line leaving a name starts past it, counting at most <see cref="WordsMost" />.</param>
    public ReportingTree(
      IReadOnlyList<Valberix.Owner.Reads.TeamLine> lines,
      Func<string, double> wordsWidth
    ) : this(lines.Select((l) => new ReportingLinePosition(l.Agent, l.Role, l.ReportsTo)).ToList(), wordsWidth)
    {
    }

    /// <summary>A tree drawn from plain line positions.</summary>
    public ReportingTree(
      IReadOnlyList<ReportingLinePosition> lines,
      Func<string, double> wordsWidth
    )
    {
        var layout = new Placement();
        // The first line with the manager role is the root. With none, every member falls to the
        // unlinked list below.
        var manager = lines.FirstOrDefault((l) => l.Role == "manager")?.Agent;
        var byAgent = new Dictionary<string, ReportingLinePosition>();
        // TryAdd keeps the first line for an agent, and later duplicates are ignored.
        foreach (ReportingLinePosition line in lines)
            byAgent.TryAdd(line.Agent, line);
        layout.kids = new Dictionary<string, List<string>>();
        ReportingLinePosition treeLinePos;
        foreach (ReportingLinePosition line in lines)
        {
            if (!(line.Agent == manager))
            {
                var boss = line.ReportsTo;
                // A link is made only to a boss who has a line, is not the member, and holds the
                // manager or lead role. Any other report lands in the unlinked list.
                if (boss != null && !(boss == line.Agent) && byAgent.TryGetValue(boss, out treeLinePos))
                {
                    var role = treeLinePos.Role;
                    if ((role == "manager" || role == "lead") && !(boss == line.Agent))
                    {
                        if (!layout.kids.TryGetValue(boss, out var reports))
                            layout.kids[boss] = reports = new List<string>();
                        reports.Add(line.Agent);
                    }
                }
            }
        }
        layout.nodes = new List<Node>();
        layout.seen = new HashSet<string>();
        layout.deepest = 1;
        layout.teams = new List<(double, double, double, int)>();
        layout.y = Edge;
        if (manager != null)
        {
            // Marking the manager seen stops a loop back to the manager from placing it again as a
            // report.
            layout.seen.Add(manager);
            layout.Place(manager, 1);
        }
        foreach (ReportingLinePosition line in lines)
        {
            // Members never reached from the manager are listed at the first level after the tree,
            // unlinked and without a connector.
            if (!(line.Agent == manager) && layout.seen.Add(line.Agent))
            {
                layout.nodes.Add(new Node(line.Agent, 1, layout.y, false));
                layout.y += Row;
            }
        }
        // Example: deepest level 3 gives 238 + 448 + 218 = 904. Levels 1 and 2 stay at the 680
        // least.
        layout.width = Math.Max(Least, ReportingTree.MarkX(layout.deepest) + 224 - 6);
        var boxList = layout.teams.Select(layout.ToBox).ToList();
        var firstLevel = layout.nodes.Where((n) => n.Depth == 1).Select((n) => n.Y).ToList();
        // The user's and manager's marks sit at the floored midpoint of the first level. With no
        // first-level marks, they sit at the top edge.
        var middle = firstLevel.Count == 0 ? Edge : Math.Floor((firstLevel.Min() + firstLevel.Max()) / 2.0);
        var lowest = Math.Max(layout.nodes.Count > 0 ? layout.nodes.Max((n) => n.Y) : Edge, boxList.Count > 0 ? boxList.Max((b) => b.MaxY - BoxInset) : 0.0);
        height = Math.Max(lowest + 44 + 6, middle + 62);
        width = layout.width;
        this.manager = manager;
        managerAt = new TreePoint(ManagerX, middle);
        youAt = new TreePoint(YouX, middle);
        nodes = layout.nodes;
        boxes = boxList;
        var connectors = new List<Line>();
        if (manager != null)
        {
            connectors.Add(new Line(null, new TreePoint(68, middle), new TreePoint(124, middle)));
        }
        // This is filled before any connector is drawn, because a lead's node comes after its
        // reports' nodes.
        var placed = new Dictionary<string, Node>();
        foreach (ReportingTree.Node node in layout.nodes)
        {
            placed.TryAdd(node.Agent, node);
        }
        foreach (ReportingTree.Node node in layout.nodes)
        {
            if (node.Linked && byAgent.TryGetValue(node.Agent, out treeLinePos))
            {
                var boss = treeLinePos.ReportsTo;
                if (boss != null)
                {
                    if (boss == manager)
                    {
                        connectors.Add(new Line(node.Agent, new TreePoint(176, middle), new TreePoint(228, node.Y)));
                    }
                    else if (placed.TryGetValue(boss, out var parent))
                    {
                        // The line leaves past the lead's name, counting at most 150 px of it.
                        // Example: a first-level lead whose name measures 200 starts its lines at
                        // 274 + 150 + 14 = 438.
                        double fromX = WordsX(parent.Depth) + Math.Min(wordsWidth(boss), WordsMost) + 14;
                        connectors.Add(new Line(node.Agent, new TreePoint(fromX, parent.Y), new TreePoint(MarkX(node.Depth) - 14, node.Y)));
                    }
                }
            }
        }
        this.lines = connectors;
    }

    /// <summary>
    /// Lists are compared through AgentPatterns.SequenceEquals instead of the record's default
    /// member comparison, and GetHashCode hashes them to match.
    /// </summary>
    public bool Equals(ReportingTree? other)
    {
        return other is not null
            && Manager == other.Manager
            && ManagerAt == other.ManagerAt
            && YouAt == other.YouAt
            && Width.Equals(other.Width)
            && Height.Equals(other.Height)
            && AgentPatterns.SequenceEquals(Nodes, other.Nodes)
            && AgentPatterns.SequenceEquals(Boxes, other.Boxes)
            && AgentPatterns.SequenceEquals(Lines, other.Lines);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Manager, ManagerAt, YouAt, Width, Height, AgentPatterns.SequenceHash(Nodes), AgentPatterns.SequenceHash(Boxes), AgentPatterns.SequenceHash(Lines));
    }
}
