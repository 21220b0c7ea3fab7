/*
 * Shows one invitation link and lets the person accept it. The constructor builds the whole column
 * once from the offer: a logo slot, title, optional role, agent tiles in rows of three, then one
 * of three things. Device links get an ownership warning, links that name a person get a fixed
 * name, and other links get an editable name box. After that come the button and a reassurance
 * line. Later snapshots only refresh the logo, found by the link id kept at construction. Fits
 * sets the button state, and Join re-checks it before handing the trimmed name, or null, to the
 * member source.
 */
using Valberix.App.Design;
using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Windows.Pages.FirstRun;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using global::Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Valberix.Windows.Pages.Members;

/// <summary>An offer to join: who invites, their agents as tiles, one button, and a name box when the link carries no name.</summary>
internal sealed class MemberOfferPage : IMemberPage
{
    /// <summary>
    /// Chunk splits the agents by this count, so seven agents give rows of 3, 3 and 1, each
    /// centred.
    /// </summary>
    private const int TilesInRow = 3;
    private const double TileWidth = 172;

    private readonly MemberContext context;
    private readonly Guid link;
    /// <summary>
    /// Three tiles of TileWidth 172 plus two 14 gaps take 544, so a full row fits inside 600.
    /// </summary>
    private readonly StackPanel column = new() { Width = 600 };
    /// <summary>
    /// Starts collapsed and becomes visible only when DrawLogo produces a tile.
    /// </summary>
    private readonly ContentControl logo = new()
    {
        IsTabStop = false,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 20),
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Holds the (HasLogo, HasLogo128) pair last drawn. It starts as (false, false), so an offer
    /// with no logos skips drawing and the slot stays collapsed.
    /// </summary>
    private (bool, bool) logoDrawn;
    /// <summary>
    /// Stays null for device links and for links that name the person. Fits and Join treat null as
    /// needing no name.
    /// </summary>
    private readonly MemberBox? name;
    private readonly Button join;

    public MemberOfferPage(MemberContext context, MemberLinkView offer)
    {
        this.context = context;
        link = offer.Id;
        var stranger = offer.Link;
        // A device link changes the title and button text and never gets a name box.
        var device = stranger.Kind is SharedLinkPurpose.Device;

        column.Children.Add(logo);
        DrawLogo(offer);
        // A missing sender becomes an empty string, so the title still forms.
        column.Children.Add(MemberLook.Title(MemberWords.Invites(stranger.From ?? "", stranger.Company?.Name, stranger.Person, stranger.Kind)));
        if (stranger.Role is not null)
        {
            var role = MemberLook.Muted(MemberWords.As(stranger.Role), centred: true);
            role.Margin = new Thickness(0, 6, 0, 0);
            column.Children.Add(role);
        }

        if (stranger.JoinAgents.Count > 0)
        {
            var heading = StepLook.Words(MemberWords.YourAgents, null, 15, 21);
            heading.Margin = new Thickness(0, 28, 0, 12);
            column.Children.Add(heading);
            // The marks are built once for all agents, and each tile looks up its own mark by
            // name.
            var marks = MemberLook.Marks(stranger.JoinAgents.Select(agent => agent.Words));
            foreach (var row in stranger.JoinAgents.Chunk(TilesInRow))
            {
                var line = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 14),
                };
                foreach (var agent in row)
                    line.Children.Add(Tile(agent.Words, marks));
                column.Children.Add(line);
            }
        }

        if (device)
        {
            // A device link without a person adds nothing here: no warning and no name box.
            if (stranger.Person is { } owner)
            {
                var text = StepLook.Words(MemberWords.JoinsWhose(owner, stranger.Company?.Name, stranger.From ?? ""));
                text.Margin = new Thickness(0, 20, 0, 0);
                column.Children.Add(text);
            }
        }
        else if (stranger.Person is { } person)
        {
            // When the link already carries the name, it is shown read-only and cut with an
            // ellipsis at 340 wide instead of being asked for.
            var bound = new Border
            {
                Width = 340,
                Height = 44,
                CornerRadius = new CornerRadius(10),
                Background = Look.SurfaceBrush,
                Padding = new Thickness(18, 0, 18, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0),
                Child = new TextBlock
                {
                    Text = person,
                    FontFamily = Look.TextFont,
                    FontSize = 15,
                    Foreground = Look.Text,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            column.Children.Add(bound);
        }
        else
        {
            name = new MemberBox("Your name", 340, 44, 15, centred: false)
            {
                Margin = new Thickness(0, 16, 0, 0),
            };
            // Names are capped at 80 characters, and every edit re-runs Fits so the button follows
            // what was typed.
            name.Box.MaxLength = 80;
            name.Box.TextChanged += (_, _) => Fits();
            // Enter goes through Join, which checks the button state, so the keyboard cannot join
            // with a name that the button would refuse.
            name.Box.KeyDown += (_, e) =>
            {
                if (e.Key != VirtualKey.Enter)
                    return;
                e.Handled = true;
                Join();
            };
            column.Children.Add(name);
            // Focus is set on Loaded because an element can take focus only once it is in the
            // visual tree.
            column.Loaded += (_, _) => name.Box.Focus(FocusState.Programmatic);
        }

        join = Capsules.White(device ? "Add this PC" : "Join", null);
        join.HorizontalAlignment = HorizontalAlignment.Center;
        join.Margin = new Thickness(0, 20, 0, 0);
        join.Click += (_, _) => Join();
        column.Children.Add(join);

        var reassurance = MemberLook.Muted("They are AI agents.");
        reassurance.Margin = new Thickness(0, 16, 0, 0);
        column.Children.Add(reassurance);

        // Sets the first button state. With an empty name box, Join stays disabled unless NameFits
        // accepts an empty name.
        Fits();
    }

    public FrameworkElement View => column;

    public void Show(SharedLinksSnapshot snapshot)
    {
        // Looks the offer up by the id kept from construction. If the link is no longer in the
        // snapshot, the page keeps what it shows.
        var offer = snapshot.Links.FirstOrDefault(view => view.Id == link);
        if (offer is not null)
            DrawLogo(offer);
    }

    private void DrawLogo(MemberLinkView offer)
    {
        // Redraws only when the logo flags change, so repeated snapshots do not fetch and decode
        // the logo again.
        var key = (offer.HasLogo, offer.HasLogo128);
        if (key == logoDrawn)
            return;
        // The key is stored before fetching. A logo that fails to decode therefore collapses the
        // slot and is not tried again until the flags change.
        logoDrawn = key;
        // Prefers the 128 logo and falls back to the other one when there is no 128 one or it
        // returns null.
        var entry = offer.HasLogo128 ? context.Members.Logo(link, large: true) : null;
        entry ??= offer.HasLogo ? context.Members.Logo(link, large: false) : null;
        var tile = MemberLook.Logo(entry, 64);
        logo.Content = tile;
        logo.Visibility = tile is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Border Tile(SharedAgentName agent, IReadOnlyDictionary<string, MarkLook> marks)
    {
        var spec = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        // A name missing from marks passes null to Look.Glyph.
        var mark = Look.Glyph(marks.GetValueOrDefault(agent.Name), 36);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.Margin = new Thickness(0, 0, 0, 10);
        spec.Children.Add(mark);
        var title = StepLook.Words(agent.Title, semibold: true);
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        spec.Children.Add(title);
        // The optional second line appears only when the agent has one.
        if (agent.Grey is { } grey)
        {
            var group = StepLook.Words(grey, Look.Muted, 14, 20);
            group.TextWrapping = TextWrapping.NoWrap;
            group.TextTrimming = TextTrimming.CharacterEllipsis;
            spec.Children.Add(group);
        }

        // Screen readers read the tile as one name, agent.Line, instead of its separate texts.
        AutomationProperties.SetName(spec, agent.Line);
        return new Border
        {
            Width = TileWidth,
            Padding = new Thickness(16, 18, 16, 18),
            CornerRadius = new CornerRadius(12),
            Background = Look.Brush(Look.CardFill),
            BorderBrush = Look.CardEdge,
            BorderThickness = new Thickness(1),
            Child = spec,
        };
    }

    /// <summary>
    /// The text is trimmed before checking, so surrounding spaces neither help nor hurt a name.
    /// </summary>
    private void Fits() => join.IsEnabled = name is null || SharedLinkJoins.NameFits(name.Box.Text.Trim());

    private void Join()
    {
        // Guards the Enter path, which skips the button's own disabled state.
        if (!join.IsEnabled)
            return;
        // Passes null when the page has no name box; otherwise passes the same trimmed text that
        // Fits checked.
        context.Members.Join(link, name?.Box.Text.Trim());
    }
}
