using System.Globalization;
using Valberix.Core;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Navigation;
using Valberix.Windows.Pages.FirstRun;

namespace Valberix.Windows.Navigation;

/// <summary>Where you have been, for back and forward.</summary>
/// <remarks>Going somewhere new clears forward; going to where you already are is not a step;
/// stepping back offers where you came from, not where you are.</remarks>
public sealed class History
{
    private readonly List<Core.Page> back = [];
    private readonly List<Core.Page> forward = [];

    public History(Core.Page first) { Current = first; }

    public Core.Page Current { get; private set; }

    public bool CanGoBack => back.Count > 0;
    public bool CanGoForward => forward.Count > 0;

    /// <summary>Whoever shows the page does this, whoever did not ask: a sidebar click, a
    /// row's back chevron, the palette, the agent entering its own front door.</summary>
    public event Action? Changed;

    public void Go(Core.Page page)
    {
        // An equal page adds no history and raises no Changed.
        if (page == Current) { return; }
        back.Add(Current);
        // A new step makes the old forward entries unreachable.
        forward.Clear();
        Current = page;
        Changed?.Invoke();
    }

    public void GoBack()
    {
        if (back.Count == 0) { return; }
        // The last element of each list is its top. Example: from S, Go(A) then Go(B) gives back
        // [S, A]; GoBack gives current A, forward [B].
        forward.Add(Current);
        Current = back[^1];
        back.RemoveAt(back.Count - 1);
        Changed?.Invoke();
    }

    public void GoForward()
    {
        if (forward.Count == 0) { return; }
        back.Add(Current);
        Current = forward[^1];
        forward.RemoveAt(forward.Count - 1);
        Changed?.Invoke();
    }

    /// <summary>The page the fleet started on, cleared first. Not a step.</summary>
    public void Start(Core.Page page)
    {
        // Both lists are emptied even when the page is already current, in which case Changed is
        // not raised.
        back.Clear();
        forward.Clear();
        if (page == Current) { return; }
        Current = page;
        Changed?.Invoke();
    }

    /// <summary>The fleet renamed an agent: every place in the history that named it names the
    /// new one.</summary>
    public void Rename(string was, string now)
    {
        // Pages naming another agent, or none, are kept as they are. Renaming raises no Changed.
        Core.Page Moved(Core.Page p) => p.Agent == was ? p with { Agent = now } : p;
        Current = Moved(Current);
        for (var i = 0; i < back.Count; i++) { back[i] = Moved(back[i]); }
        for (var i = 0; i < forward.Count; i++) { forward[i] = Moved(forward[i]); }
    }

    /// <summary>An agent that is gone from the fleet: the place it held is not there to go back
    /// to or forward to. Which is a different thing from <c>Go</c>, which moves.</summary>
    public void Forget(Func<Core.Page, bool> gone)
    {
        // Current is left as it is and Changed is not raised.
        back.RemoveAll(p => gone(p));
        forward.RemoveAll(p => gone(p));
    }

    /// <summary>
    /// The place named at the command line.
    /// </summary>
    /// <remarks>
    /// Values that cannot be turned into a place are nothing, not a guess.
    /// </remarks>
    public static Core.Page? Asked(IReadOnlyList<string> arguments)
    {
        // The flag must be followed by a value, so a trailing -openPage is ignored.
        for (var i = 0; i + 1 < arguments.Count; i++)
        {
            if (arguments[i] != "-openPage") { continue; }
            var value = arguments[i + 1];
            // Only the first -openPage counts, even when its value gives null; later ones are not
            // looked at.
            return value switch
            {
                "needs" => Core.Page.Needs,
                "tasks" or "activity" => Core.Page.Tasks,
                "settings" => Core.Page.Settings,
                _ when value.StartsWith("agent.", StringComparison.Ordinal) && value.Length > 6
                    => Core.Page.Chat(value[6..]),
                _ when value.StartsWith("task.", StringComparison.Ordinal)
                       && long.TryParse(value[5..], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                       && id > 0
                    => Core.Page.OfTask(id),
                _ => null,
            };
        }
        return null;
    }
}

/// <summary>
/// The badges of the sidebar, pure so they can be asserted.
/// </summary>
public static class PaneMarks
{
    /// <summary>
    /// The number on a pane with things waiting: nothing at all when the count is nothing.
    /// </summary>
    public static string? NeedsBadge(PaneModel pane)
        => pane.NeedsCount > 0 ? pane.NeedsCount.ToString(CultureInfo.CurrentCulture) : null;
}
