using Valberix.Core;
using Valberix.Owner.Vault;
using Valberix.Windows.Fleet;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Valberix.Windows.Pages.Cards;

/// <summary>
/// The answer form as its own modal: the same <see cref="KeyFormView"/> on a
/// dimmed popup screen. Used by the hub's agent chip and any view that opens
/// the form without its own card mounted.
/// </summary>
internal static class SecretSheet
{
    /// <summary>The one open form, if any: a second open is refused.</summary>
    private static Popup open;

    /// <summary>
    /// The agent chip's door: open the form for <paramref name="key"/>,
    /// telling the agent when it can chat.
    /// </summary>
    public static bool Save(FrameworkElement from, IFleetSource source,
        string agent, string key)
    {
        // A source that cannot make forms cannot open the sheet.
        if (source is not IKeyForms forms) { return false; }
        var s = source.State;
        // The agent is named only when it can chat. Otherwise the note reads as the general vault
        // line.
        return Open(from, forms, s,
            new SecretPreset { Tell = s.Fleet?.CanChat(agent) == true ? agent : null,
                Key = key });
    }

    /// <summary>
    /// The form in a centered card over a dimmed screen.
    /// </summary>
    public static bool Open(FrameworkElement from, IKeyForms forms, StoreState s,
        SecretPreset preset)
    {
        // Only one sheet is open at a time. A second open returns false and leaves the first
        // alone.
        if (open is { IsOpen: true }) { return false; }
        // An element that is not in a live tree has no root to show the popup on.
        if (from.XamlRoot is not { } root) { return false; }
        if (s.Hub is not { } u || s.Fleet?.Db is not { } db) { return false; }
        // The maker may refuse the preset. Then nothing opens.
        if (forms.Make(preset) is not { } form) { return false; }

        // A fresh hold that is not on the fleet shelf. It is closed when the sheet shuts.
        var hold = new KeyFormShelf.Hold(form);
        var view = new KeyFormView(KeyFormAt.Sheet);
        var title = Look.Words("Save a secret", 14, 20, semibold: true);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        var note = Look.Words(preset.Tell is { } who
                ? KeyCardWords.GoesStraight(s.Names.Label(who))
                : "It goes straight into the vault. No agent sees its value.",
            12, 16, Look.Muted);
        var card = Look.Card(new StackPanel
        {
            Spacing = 16,
            Children =
            {
                new StackPanel { Spacing = 4, Children = { title, note } },
                view,
            },
        }, new Thickness(22));
        card.Width = 560;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // Named for automation, so a scan can find the form.
        AutomationProperties.SetAutomationId(card, "secret-form-card");
        // Centered; scrolls whole on a window shorter than the card.
        var frame = new ScrollViewer
        {
            Content = card,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            Padding = new Thickness(24),
        };
        // The dim layer is sized to the root by hand. OnRootChanged keeps it matched when the
        // window resizes.
        var dim = new Grid
        {
            Width = root.Size.Width,
            Height = root.Size.Height,
            Background = Look.Brush(Color.FromArgb(0x80, 0, 0, 0)),
            Children = { frame },
        };
        // Light dismiss is off, so a click on the dim does not close the sheet. Only Escape or the
        // form's end shuts it.
        var p = new Popup { XamlRoot = root, Child = dim, IsLightDismissEnabled = false };
        root.Changed += OnRootChanged;

        void Shut()
        {
            hold.Form.Close();
            view.Release();
            // Unsubscribing keeps a shut sheet from resizing on later root changes.
            root.Changed -= OnRootChanged;
            p.IsOpen = false;
            // Clears the slot only if it still holds this popup.
            if (ReferenceEquals(open, p)) { open = null; }
        }
        void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs e)
        {
            dim.Width = sender.Size.Width;
            dim.Height = sender.Size.Height;
        }
        view.Ended += Shut;
        // Escape closes the form unless it is busy.
        dim.KeyDown += (_, e) =>
        {
            // Escape is ignored while the form is busy, so a save in flight is not cut off.
            if (e.Key != global::Windows.System.VirtualKey.Escape || hold.Form.Busy) { return; }
            e.Handled = true;
            Shut();
        };
        view.Show(hold, forms.Drafts, u, db, true,
            names: n => s.Names.Label(n),
            faces: n => s.Agent(n) is not null
                ? MarkLook.Of(s.MarkOf(n), AgentState.Attention, moves: false) : null);
        // Recorded before showing, so any later open is refused.
        open = p;
        p.IsOpen = true;
        return true;
    }
}
