namespace Valberix.Core;

// The overview's height floor beneath a fold, pure and UI-free: a fold whose cards
// stay in view holds the largest height back until the floor is cleared
public sealed class FoldFloor
{
    public double Least { get; private set; }
    public int Folds { get; private set; }
    private HashSet<long>? open;

    // The open cards left after folds; a fold of cards whose tops are all in view
    // holds the natural height, any other fold clears the floor
    public bool Look(IEnumerable<long> nowOpen, IEnumerable<long> folded, double natural, Func<long, bool> topInView)
    {
        var prior = open;
        this.open = [.. nowOpen];
        // The first look only records the open cards, since a fold needs an earlier set to compare
        // with.
        if (prior is null) return false;
        var released = folded.Where(prior.Contains).ToList();
        if (released.Count == 0) return false;
        // A single folded card whose top left the view clears the floor instead of holding it.
        if (!released.All(topInView)) return Clear();
        Folds++;
        return Hold(natural);
    }

    public bool Hold(double shown)
    {
        var next = Math.Max(Least, shown);
        // The floor only rises; false means it did not change.
        if (next == Least) return false;
        Least = next;
        return true;
    }

    public bool Shrinks(bool topInView, double shown) => !topInView ? Clear() : Hold(shown);
    /// <summary>
    /// Half a point of slack absorbs layout rounding; once the natural height reaches the floor,
    /// the floor clears.
    /// </summary>
    public bool LaidOut(double natural) => Least > 0 && natural >= Least - 0.5 && Clear();

    // How much the floor still extends the page beyond its natural height
    public double Room(double natural) => Least > 0 ? Math.Max(0, Least - natural) : 0;

    // Scrolling far enough to use up the room the floor adds clears it
    public bool Scrolled(double under, double natural)
    {
        // Example: a floor of 800 over a natural 650 leaves 150 of room, and scrolling 149.5 or
        // more clears it.
        var room = Room(natural);
        return room > 0 && under >= room - 0.5 && Clear();
    }

    public bool Moved(bool answerWaits) => Least > 0 && !answerWaits;
    public bool AnswersEnd(bool went) => went && Least > 0;

    // Returns whether the hold still stands
    public bool Closing(double natural)
    {
        if (Room(natural) <= 0) { Clear(); return false; }
        // Room above zero means the floor exceeds natural, so this lowers it to natural.
        Least = natural;
        return true;
    }

    public bool Clear()
    {
        if (Least == 0) return false;
        Least = 0;
        return true;
    }

    // The page unmounted: the next fit builds a fresh floor
    public void Reset()
    {
        Clear();
        open = null;
    }
}
