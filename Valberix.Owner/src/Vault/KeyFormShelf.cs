/*
 * Caches one Hold, made of a form with its own card and state, for each request number, and only
 * for a single hub and database at a time. Moving to another place closes and drops every hold. Of
 * creates holds lazily through a factory and raises Made for each new one. Keep drops holds whose
 * request is no longer open unless their card still holds, and Empty closes them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Owner.Vault;

public sealed class KeyFormShelf
{
    private readonly Dictionary<long, Hold> holds = new();
    private (Uri Hub, string Database)? place;

    public IReadOnlyDictionary<long, Hold> Holds => holds;

    public event Action<Hold>? Made;

    /// <summary>
    /// Of moves to the given place first, so asking for another hub or database empties the shelf
    /// before the lookup.
    /// </summary>
    public Hold? Of(Uri hub, string database, long need, Func<SecretForm?> make)
    {
        Move(hub, database);
        if (holds.TryGetValue(need, out var hold))
        {
            return hold;
        }

        // When the factory returns null nothing is cached, so a later call tries again.
        var form = make();
        if (form is null)
        {
            return null;
        }

        hold = new Hold(form);
        holds[need] = hold;
        Made?.Invoke(hold);
        return hold;
    }

    public void Keep(Uri? hub, string? database, IReadOnlyCollection<long> open)
    {
        if (hub is null || database is null)
        {
            Empty();
            return;
        }

        Move(hub, database);
        // The holds are copied first so that entries can be removed while looping.
        foreach (var (need, hold) in holds.ToList())
        {
            // A hold whose card still holds stays, even after its request has closed.
            if (!open.Contains(need) && !hold.Card.Holds)
            {
                hold.Form.Close();
                holds.Remove(need);
            }
        }
    }

    public void Empty()
    {
        foreach (var hold in holds.Values)
        {
            hold.Form.Close();
        }

        holds.Clear();
        place = null;
    }

    private void Move(Uri hub, string database)
    {
        if (place is { } at && (at.Hub != hub || at.Database != database))
        {
            Empty();
        }

        place = (hub, database);
    }

    /// <summary>
    /// Each Hold starts with a new card and state, and Started is left for callers to set.
    /// </summary>
    public sealed class Hold(SecretForm form)
    {
        public SecretForm Form { get; } = form;
        public KeySaveCard Card { get; } = new();
        public KeyFormState State { get; } = new();
        public bool Started { get; set; }
    }
}
