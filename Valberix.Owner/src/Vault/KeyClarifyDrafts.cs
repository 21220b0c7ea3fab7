/*
 * Keeps unsent clarification drafts in memory, one per hub, database and request number, in an
 * ordinal dictionary whose key joins all three. Keep stores a draft or drops it, and Of reads it
 * back as "" when there is none. Forget and KeepOnly prune entries, and Limited caps the text at
 * 2000 code points.
 */
using Valberix.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valberix.Owner.Vault;

public sealed class KeyClarifyDrafts
{
    private readonly Dictionary<string, string> words = new(StringComparer.Ordinal);

    /// <summary>
    /// The number is formatted with the invariant culture so the same request always maps to the
    /// same key, e.g. need 42 gives the absolute URI, a space, the database, a space, then "42".
    /// </summary>
    private static string Key(Uri hub, string database, long need) =>
        hub.AbsoluteUri + " " + database + " " + need.ToString(CultureInfo.InvariantCulture);

    public string Of(Uri hub, string database, long need) =>
        words.GetValueOrDefault(Key(hub, database, need), "");

    public void Keep(Uri hub, string database, long need, string now, bool holdsKey)
    {
        var key = Key(hub, database, need);
        // A blank draft or one for a request whose key is already held is removed instead of
        // stored, so Of then returns "".
        if (holdsKey || FoundationText.Trim(now).Length == 0)
        {
            words.Remove(key);
        }
        else
        {
            words[key] = now;
        }
    }

    public void Forget(Uri hub, string database, long need) => words.Remove(Key(hub, database, need));

    public void KeepOnly(Uri hub, string database, IEnumerable<long> open)
    {
        // The trailing space in the prefix keeps database "db1" from matching keys of "db10".
        var here = hub.AbsoluteUri + " " + database + " ";
        var kept = open.Select(n => Key(hub, database, n)).ToHashSet(StringComparer.Ordinal);
        // The matching keys are copied with ToList first, because removing from the dictionary
        // while enumerating its Keys would throw.
        foreach (var key in words.Keys.Where(k => k.StartsWith(here, StringComparison.Ordinal) && !kept.Contains(k))
                     .ToList())
        {
            words.Remove(key);
        }
    }

    public static string Limited(string old, string now)
    {
        if (SecretRequest.CodePoints(now) <= 2000)
        {
            return now;
        }

        // If the new text is the old text plus exactly one text element and the old text was
        // within the limit, the old text is returned, so the typed character is refused. For
        // example, old text of 2000 code points plus one typed letter returns the old text. A
        // longer paste is cut to 2000 instead.
        if (new StringInfo(now).LengthInTextElements != new StringInfo(old).LengthInTextElements + 1 ||
            SecretRequest.CodePoints(old) > 2000)
        {
            return SecretRequest.Cut(now, 2000, false);
        }

        return old;
    }
}
