/*
 * Computes widths for a server card and lists candidate layouts in order, from widest to
 * narrowest. ServerCardParts sums fixed part sizes into span widths. Candidates uses the larger of
 * Figures and AccountLeast as the lowest account width for wide layouts.
 */
namespace Valberix.Owner.Servers;

public enum ServerCardMode
{
    Wide = 1,
    Compact = 2,
}

public sealed record ServerStep(string Id, string Title);

public sealed record ServerCardParts(
    double Percent,
    double Label,
    double Figures,
    double AccountLeast,
    double Tile = 34,
    double Glyph = 16,
    double Logo = 14,
    double Mark = 22,
    double Gap = 12,
    double Small = 6,
    double LogoGap = 8,
    double Meter = 44,
    double MeterGap = 8,
    double RoleLeast = 96)
{
    public double BeforeRole => Tile + Gap + Glyph + Small;

    public double RoleToAccount => Gap + Logo + LogoGap;

    public double End => Gap + Mark;

    public double WideCell => Meter + MeterGap + Percent;

    /// <summary>
    /// Adds a leading gap, then the cells with one gap between each pair: 2 windows of 50 with gap
    /// 12 give 12 + 100 + 12 = 124. Zero windows give 0.
    /// </summary>
    public double Cells(int windows, double cell)
        => windows is 0 ? 0 : Gap + windows * cell + (windows - 1) * Gap;

    public double CompactCell(bool meters)
        => Label + Small + (meters ? Meter + MeterGap : 0) + Percent;
}

public sealed record ServerCardLayout(
    ServerCardMode Mode,
    double? Role,
    double? Account,
    bool Meters)
{
    public static IReadOnlyList<ServerCardLayout> Candidates(
        double role,
        double account,
        ServerCardParts parts)
    {
        var margin = Math.Max(parts.Figures, parts.AccountLeast);
        var list = new List<ServerCardLayout>
        {
            new(ServerCardMode.Wide, role, Math.Max(account, margin), true),
        };

        // The shrunk wide layout is added only when it differs from the first one, with role
        // capped at RoleLeast and account set to the margin.
        if (role > parts.RoleLeast || account > margin)
        {
            list.Add(new ServerCardLayout(
                ServerCardMode.Wide,
                Math.Min(role, parts.RoleLeast),
                margin,
                true));
        }

        // Compact layouts have no role or account width, and the version with meters comes before
        // the one without.
        list.Add(new ServerCardLayout(ServerCardMode.Compact, null, null, true));
        list.Add(new ServerCardLayout(ServerCardMode.Compact, null, null, false));
        return list;
    }
}
