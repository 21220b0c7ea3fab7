using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using FirstRunLook = Valberix.Windows.Pages.Look;
using FirstRunStepLook = Valberix.Windows.Pages.FirstRun.StepLook;
using FirstRunStepControls = Valberix.Windows.Pages.FirstRun.StepControls;

namespace Valberix.Windows.Pages.Members;

/// <summary>
/// Asked when a link is opened: reach the agents in a chat app of the person's own, or only here.
/// Choosing an app asks for a connection to the link's first agent.
/// </summary>
internal sealed class MemberReachPage : IMemberPage
{
    private readonly MemberContext context;
    private readonly Guid link;
    private readonly StackPanel column = new() { Width = 520 };
    private readonly Button whatsApp;
    private readonly Button telegram;
    /// <summary>
    /// Shimmer starts off and is switched on only by Show, while a request is pending.
    /// </summary>
    private readonly ShimmerText connecting = MemberLook.Moving("Connecting…", 15, 21);
    private readonly TextBlock said = MemberLook.Muted(string.Empty);

    public MemberReachPage(MemberContext context, Guid link, Action onlyHere)
    {
        this.context = context;
        this.link = link;

        column.Children.Add(MemberLook.Title("Where do you want to reach your agents?"));

        // The second argument is the app key: it is shown through AppName and is sent as is to
        // Connect.
        whatsApp = Card(ChatBrand.WhatsApp, "whatsapp");
        telegram = Card(ChatBrand.Telegram, "telegram");
        var reached = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 28, 0, 0),
            Children = { whatsApp, telegram },
        };
        column.Children.Add(reached);

        connecting.Margin = said.Margin = new Thickness(0, 18, 0, 0);
        connecting.Visibility = said.Visibility = Visibility.Collapsed;
        column.Children.Add(connecting);
        column.Children.Add(said);

        var only_here = FirstRunStepControls.Link("Only here", "member-only-here");
        only_here.Margin = new Thickness(0, 22, 0, 0);
        only_here.Click += (_, _) => onlyHere();
        column.Children.Add(only_here);
    }

    public FrameworkElement View => column;

    public void Show(SharedLinksSnapshot snapshot)
    {
        var it = snapshot.Links.FirstOrDefault(one => one.Id == link);
        // The lifted comparison is false when the link is missing from the snapshot, so the cards
        // are disabled then as well as when it has no agents.
        whatsApp.IsEnabled = telegram.IsEnabled = it?.Link.Agents.Count > 0;

        // While the request is unanswered and not given up on, it reads as still connecting; after that the
        // answer says whether the connection worked.
        var conversation = it?.Connect;
        if (conversation == null)
        {
            connecting.Visibility = said.Visibility = Visibility.Collapsed;
            connecting.Shimmer = false;
            return;
        }
        var where = MemberWords.AppName(conversation.App);
        var moving = conversation.Answer == null && !context.Members.GaveUp(link, conversation.Request);
        connecting.Visibility = moving ? Visibility.Visible : Visibility.Collapsed;
        // Shimmer also stays off when the person has asked for reduced motion.
        connecting.Shimmer = moving && !context.ReduceMotion();
        said.Visibility = moving ? Visibility.Collapsed : Visibility.Visible;
        // A missing answer or a missing "ok" flag reads as failure, so a request that was given up
        // on shows the cannot-connect words.
        var ok = conversation.Answer?.Flag("ok") ?? false;
        said.Text = ok ? MemberWords.OpenToFinish(where) : MemberWords.CannotConnect(where);
        said.Foreground = ok ? Look.Muted : Look.Orange;
    }

    private Button Card(ChatBrand brand, string app)
    {
        // The padded piece inside the card, named so the pointer and enabled states can repaint it.
        var face = new Border
        {
            Height = 52,
            MinWidth = 164,
            Padding = new Thickness(18, 0, 22, 0),
            CornerRadius = new CornerRadius(10),
            Background = Look.Brush(Look.CardFill),
            BorderBrush = Look.CardEdge,
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Icons.Of(brand, 20),
                    Look.Words(MemberWords.AppName(app), size: 15, lineHeight: 20),
                },
            },
        };
        // The button copies the face's corners so its own shape matches what is drawn.
        var card = new Button
        {
            Style = FirstRunStepControls.Plain,
            CornerRadius = face.CornerRadius,
            Content = face,
        };
        // The card lifts while the pointer is over it and dims while it cannot be chosen.
        card.PointerEntered += (_, _) => face.Background = Look.Brush(Look.Lifted);
        card.PointerExited += (_, _) => face.Background = Look.Brush(Look.CardFill);
        // A card disabled while under the pointer drops its lift at once rather than staying
        // raised.
        card.IsEnabledChanged += (_, _) =>
        {
            face.Opacity = card.IsEnabled ? 1 : 0.5;
            if (!card.IsEnabled)
            {
                face.Background = Look.Brush(Look.CardFill);
            }
        };
        AutomationProperties.SetName(card, MemberWords.AppName(app));

        // The link's first agent is the one asked for; with no agent yet, nothing is asked.
        card.Click += (_, _) =>
        {
            // The agent is read from the current snapshot at click time, not from the one last
            // passed to Show.
            var agent = context.Members.Snapshot.Links.FirstOrDefault(one => one.Id == link)?.Link.Agents.FirstOrDefault()?.Agent;
            if (agent != null)
            {
                context.Members.Connect(link, app, agent);
            }
        };
        return card;
    }
}
