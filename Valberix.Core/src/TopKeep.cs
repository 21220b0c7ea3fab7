namespace Valberix.Core;

// Whether the reader sits at the front of the notebook, keeping its presence asked for
// once growth is asked for rather than at scroll zero.
public sealed class TopKeep
{
    public bool Keeps { get; private set; }

    // Presence was asked for: the keep persists until it is ended
    public void Grows() => Keeps = true;

    // Ends the keep when asked; returns whether no keep is active afterwards
    public bool Follows(bool ends)
    {
        // A false ends leaves the keep as it was; only a true ends or End clears it.
        if (ends) Keeps = false;
        return !Keeps;
    }

    // The reader moved
    public void End() => Keeps = false;
}
