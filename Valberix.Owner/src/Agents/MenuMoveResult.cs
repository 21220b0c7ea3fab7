/*
 * The result of a menu move is either an agent move or a hub share.
 */
namespace Valberix.Owner.Agents;

public abstract record MenuMoveResult
{
    /// <summary>
    /// The private constructor keeps the two nested records as the only subtypes.
    /// </summary>
    private MenuMoveResult()
    {
    }

    public sealed record Moved(AgentMoveReceipt Receipt) : MenuMoveResult;

    public sealed record RootStep(HubShareReceipt Receipt) : MenuMoveResult;
}
