using Valberix.Core;
using Valberix.Windows.Fleet;

namespace Valberix.Windows.Pages.Cards;

/// <summary>
/// The fleet's rule about secure-answer boxes (see <see cref="KeyFormShelf"/>
/// and <see cref="KeyFormDrafts"/>).
/// </summary>
internal static class KeyCards
{
    /// <summary>
    /// The open keeper requests keep their boxes: every other shelf entry and
    /// draft is freed.
    /// </summary>
    public static void Keep(IKeyForms forms, StoreState s)
    {
        // With no fleet the list is empty, so every shelf entry is freed.
        var open = (s.Fleet?.Needs ?? []).Where(n => n.IsOpen).Select(n => n.Id).ToList();
        forms.Shelf.Keep(s.Hub, s.Fleet?.Db, open);
        // Drafts are pruned only when there is a hub, while the shelf is pruned either way.
        if (s.Hub is not { } h) { return; }
        forms.Drafts.KeepOnly(h, s.Fleet?.Db, open);
    }
}
