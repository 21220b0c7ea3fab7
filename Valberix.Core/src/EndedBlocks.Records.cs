/*
 * Records describe a listing of ended blocks and one block's tasks; Head copies Before, Block and
 * Mark into an EndedOlder.
 */
namespace Valberix.Core;

public sealed record EndedBlockList(string Db, long Before, long Block, string Mark,
    IReadOnlyList<EndedBlockEntry> Blocks)
{
    public EndedOlder Head => new(Before, Block, Mark);
}

public sealed record EndedBlockEntry(long From, string Mark, long Tasks);
public sealed record EndedBlock(string Db, long From, string Mark, IReadOnlyList<MobileTaskHead> Tasks);
