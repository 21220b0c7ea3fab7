namespace Valberix.Owner.Vault;

/// <summary>The colour of a his-key line on the setup tab: a confirmed save is green,
/// a save that did not stick red, a save on its way grey.</summary>
public enum KeySaveLook
{
    /// <summary>
    /// Grey shows while saving with no outcome yet, or for any outcome but a clean save while still
    /// busy or saving.
    /// </summary>
    Goes,
    /// <summary>
    /// Green is given only for a done record with no warning. A warning turns a done save red once
    /// nothing is busy or saving.
    /// </summary>
    Saved,
    Failed,
}

/// <summary>
/// Which line of the his-key card the setup tab shows for a save: green for
/// confirmed, red for a save that did not stick, grey for the save on its way.
/// </summary>
public static class KeySaveLooks
{
    /// <summary>The colour one his-key record lends, which of the two stamps won.</summary>
    public static KeySaveLook? Of(bool? done, bool warned, bool busy, bool saving) =>
        done is not { } d ? saving ? KeySaveLook.Goes : null
        : d && !warned ? KeySaveLook.Saved
        : busy || saving ? KeySaveLook.Goes : KeySaveLook.Failed;
}

/// <summary>A his-key save's hold after an answer: the colour of the answer, then
/// green, settled once the timeout passes.</summary>
public sealed class KeySaveCard
{
    /// <summary>
    /// Drawing and Settled both look Saved and differ only in Holds. Only Settle moves Drawing on.
    /// Goes and Failed hold until the next Take or End.
    /// </summary>
    private enum State { None, Goes, Failed, Drawing, Settled }
    private State state;

    /// <summary>The case's plain line, unless a save's outcome takes the look.</summary>
    public KeySaveLook? Look => state switch
    {
        State.Goes => KeySaveLook.Goes,
        State.Failed => KeySaveLook.Failed,
        State.Drawing or State.Settled => KeySaveLook.Saved,
        _ => null,
    };

    /// <summary>The hold is spent: no patience runs against a case once it settled.</summary>
    public bool Settled => state == State.Settled;

    /// <summary>A file re-offered, or a save of it: the answer to it is the one to
    /// show. A case already showing that colour is not drawn again.</summary>
    public bool Take(KeySaveLook? look)
    {
        // No hold: the plain case, or the same answer answering again.
        if (look is null && Look == KeySaveLook.Saved || look == Look)
            return false;

        // Saved starts in Drawing, so the green line holds until Settle. A null look from grey or
        // red clears to None.
        state = look switch
        {
            KeySaveLook.Goes => State.Goes,
            KeySaveLook.Failed => State.Failed,
            KeySaveLook.Saved => State.Drawing,
            _ => State.None,
        };
        // True means the look changed.
        return true;
    }

    /// <summary>The timeout passed: the hold is spent, the line stays saved.</summary>
    public void Settle() { if (state == State.Drawing) state = State.Settled; }

    /// <summary>The case left the screen: the next case starts without the hold.</summary>
    public void End() => state = State.None;

    /// <summary>Whether a case shows collapsed: a closed one whose line is on its way
    /// or saved.</summary>
    public bool Collapsed(bool expanded) => !expanded && Look is KeySaveLook.Goes or KeySaveLook.Saved;

    /// <summary>Whether a colour or a hold is on this case's heading.</summary>
    public bool Holds => state is State.Goes or State.Failed or State.Drawing;

    /// <summary>Whether an answered case folds to its heading: once collapsed, a
    /// colour holds the old line out until the hold runs dry.</summary>
    public bool Folds(bool answered, bool expanded) => answered && !expanded && !Holds;

    /// <summary>Whether a file's form stays on screen: one that was opened, or a hold
    /// that runs after it closed.</summary>
    public bool ShowsForm(bool open) => open || Holds;
}
