namespace Valberix.Core;

// How long an uninterrupted measured height has been standing, per card. Pure and
// UI-free, so the rule lives in the core and is unit-tested without the app in the loop.
//
// A recession has to stand still first; a change of width restarts the wait.
public sealed class CardHeights
{
    // Seconds a recession has to stand before it counts
    public const double Settles = 0.25;

    private readonly Dictionary<long, (double Width, double Height, double Since)> cards = [];

    // Whether the card's measure recessed below the last height while the width has
    // stood for `Settles` seconds
    public bool Measured(long id, double width, double height, double now)
    {
        // A first sighting, or a width change of half a point or more, restarts the wait.
        if (!cards.TryGetValue(id, out var heldBefore) || Math.Abs(heldBefore.Width - width) >= 0.5)
        {
            cards[id] = (width, height, now);
            return false;
        }

        // The start time stays while the height is replaced. Example: since 0, heights 300 then
        // 280 at 0.3 return true.
        cards[id] = (width, height, heldBefore.Since);
        return height < heldBefore.Height - 0.5 && now - heldBefore.Since >= Settles;
    }

    public void Forget(long id) => cards.Remove(id);
}
