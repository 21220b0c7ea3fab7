/*
 * Counts how many times a view is loaded so that repeated load and unload events balance out.
 * Unloaded clamps the count at zero and reports when the last load is gone.
 */
using System;

namespace Valberix.Owner.Vault;

public sealed class KeyViewPresence
{
    private int loads;

    public bool OnScreen => loads > 0;

    public void Loaded() => loads++;

    public bool Unloaded()
    {
        loads = Math.Max(0, loads - 1);
        return loads == 0;
    }
}
