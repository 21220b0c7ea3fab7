/*
 * Two page views, each building its controls once in the constructor and then refreshing their
 * visibility and texts from the store state passed to Show. The add-this-PC page feeds every
 * change in its code field through an EnrollForm value, which it replaces after each step. When
 * that value says to send, the page awaits enrollment and feeds the answer back in, repeating
 * while the form keeps asking to send. The settings page rebuilds a Screens.Settings model on
 * every Show from the state and the text now in the address field, then maps each part of that
 * model onto its rows. Its connect, unlock, forget and pending-send actions go to the fleet
 * source, and the page changes only when a later Show arrives.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.FirstRun;
using Page = Valberix.Core.Page;

namespace Valberix.Windows.Pages;

/// <summary>
/// Add this PC: a field for the one-time code made in the Mac app, shown
/// uppercase, a line for the problem with it, and a link to join with a code
/// that shows only when this PC is not an enrolled owner.
/// </summary>
internal sealed class AddThisPcPage : IPageView
{
    readonly IFleetSource source;
    readonly Grid page;
    readonly Field code;
    readonly Button join;
    readonly TextBlock problem = Look.Words("", 12, 16, Look.Orange, false, true);
    /// <summary>
    /// Each Typed and Answered call replaces this value, and the loop below reads its Sent request
    /// and its Problem text.
    /// </summary>
    EnrollForm form = new();

    public AddThisPcPage(IFleetSource source, Action joinWithACode)
    {
        this.source = source;
        var (page, card) = Form.Page("Add this PC");
        this.page = page;
        card.Children.Add(Form.Heading("The code"));

        code = new(56, 26, 11,
            Form.TextBox(Look.Brush(Look.White(0.4)), true, true, 19, 9), 10);
        // The box turns typed letters uppercase and takes at most 20 characters.
        code.Box.CharacterCasing = CharacterCasing.Upper;
        code.Box.MaxLength = 20;
        // This is the same call that Settings feeds with the model's hub placeholder.
        code.Show("XXXX-XXXX");
        code.Typed += Typed;
        card.Children.Add(Form.Card(new StackPanel
        {
            Padding = new(16, 12, 16, 12),
            Children = { code },
        }));
        card.Children.Add(Form.Footer(
            "In the Mac app: Settings, Servers, Add device, New code. The code works for ten minutes and once."));
        problem.Margin = new(2, 6, 2, 0);
        problem.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(problem, "CodeProblem");
        card.Children.Add(problem);

        join = StepControls.Link("Join with a code", "add-this-pc-join-with-a-code");
        join.HorizontalAlignment = HorizontalAlignment.Left;
        join.Margin = new(-4, 18, 0, 0);
        // The page does not navigate by itself; the click only runs the action its creator passed
        // in.
        join.Click += (_, _) => joinWithACode();
        card.Children.Add(join);

        // The constructor calls Show once so the link already matches the current state before any
        // outside Show. Show ignores the time and reduceMotion arguments.
        Show(source.State, DateTimeOffset.UtcNow, reduceMotion: false);
    }

    public FrameworkElement View => page;

    public void Show(StoreState state, DateTimeOffset now, bool reduceMotion)
    {
        // This is the only thing Show updates; the code field and the problem line change only
        // through Typed.
        join.Visibility = MemberSources.IsEnrolledOwner(state)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    async void Typed(string text)
    {
        (form, bool sends) = form.Typed(text, source.State.Hub);
        // The loop runs again only if Answered asks for another send and holds a request. One
        // accepted code takes one pass: enroll, a null reason, then sends comes back false.
        while (sends && form.Sent is { } send)
        {
            // The old problem is hidden before each attempt, so a stale message doesn't stay up
            // while the request is out.
            problem.Visibility = Visibility.Collapsed;
            string? reason = await source.EnrollAsync(send);
            // A null reason means the enrollment went through, and the note records a fixed phrase
            // for it.
            Readings.Note("enroll: " + (reason ?? "the PC took its key"));
            (form, sends) = form.Answered(reason, source.State.Hub);
            // The field is cleared only on success, so a code that was refused stays in place to
            // be corrected.
            if (reason is null) code.Clear();
            // The line shows the form's own Problem text, not the raw reason, and collapses when
            // the form reports none.
            problem.Text = form.Problem ?? "";
            problem.Visibility = form.Problem is null
                ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}

/// <summary>
/// Settings: the hub address and connect, the last reading and its age, this
/// PC's key (unlocking it) and address, adding this PC and forgetting the key,
/// and what waits to be sent. Enter in the address field always connects.
/// </summary>
internal sealed class SettingsPage : IPageView
{
    readonly IFleetSource source;
    readonly Action<Page> go;
    readonly Action forgot;
    readonly Grid page;
    readonly Field address;
    readonly TextBlock addressError = Look.Words("", 12, 16, Look.Orange, false, true);
    readonly Border lastCard;
    readonly Border lastBlock = new() { Height = 22 };
    readonly TextBlock lastAge = Look.Words("", 14, 20, Look.Orange);
    readonly TextBlock keyWords = Look.Words("", 14, 20);
    readonly TextBlock keyDetail = Look.Words("", 12, 16, Look.Orange, false, true);
    readonly Button unlock;
    readonly Border unlockRule = Form.Rule();
    readonly Border pendingBlock = new() { Height = 22 };
    readonly Border pendingCard;
    readonly TextBlock pendingTitle = Look.Words("", 14, 20);
    readonly TextBlock pendingValue = Look.Words("", 14, 20, Look.Muted);
    readonly TextBlock pendingDetail = Look.Words("", 12, 16, Look.Muted, false, true);
    readonly TextBlock pendingText = Look.Words("", 12, 16, null, false, true);
    readonly TextBlock pendingFooter = Look.Words("", 12, 16, Look.Muted, false, true);
    readonly Button discard = Form.Plain("Discard");
    readonly Button again = Form.Plain("Try again");
    /// <summary>
    /// This is the request id captured at the last Show that had something pending; Discard and Try
    /// again do nothing while it is null.
    /// </summary>
    Guid? pendingRequest;
    readonly Grid addressRow;
    readonly TextBlock addressDetail = Look.Words("", 12, 16, Look.Muted);
    readonly TextBlock addressAge = Look.Words("", 14, 20, Look.Muted);
    readonly Border addressRule = Form.Rule();
    readonly Button forget;
    readonly Border forgetRule = Form.Rule();
    readonly TextBlock credit = Look.Words("", 12, 16, Look.Muted);
    readonly Run creditWords = new();
    readonly Hyperlink creditLink = new();
    /// <summary>
    /// Set once the user types text that differs from what was loaded. Only this class can write
    /// it, and nothing here sets it back to false, so from then on Show stops overwriting the
    /// address field.
    /// </summary>
    bool edited;
    /// <summary>
    /// This is the hub text last loaded into the field, kept so that store updates and the field's
    /// own Typed events can be told apart from real edits.
    /// </summary>
    string loadedText = "";

    public SettingsPage(IFleetSource source, Action<Page> go, Action forgot)
    {
        this.source = source;
        this.go = go;
        this.forgot = forgot;
        var (page, card) = Form.Page("Settings");
        this.page = page;
        card.Children.Add(Form.Heading("Hub"));

        address = new(32, 14, 11, Form.TextBox(), 10)
        { EnterAlwaysSends = true };
        address.Sent += Connect;
        // Show sets loadedText before calling Load. If Load raises Typed, the text equals
        // loadedText and the field is not marked as edited.
        address.Typed += text => { if (text != loadedText) edited = true; };
        var connect = Form.Plain("Connect");
        connect.Click += (_, _) => Connect();
        // The address column takes all spare width, and the Connect column is only as wide as its
        // button.
        var hubRow = new Grid { Padding = new(16, 12, 16, 12), MinHeight = 68, ColumnSpacing = 12 };
        address.VerticalAlignment = VerticalAlignment.Center;
        hubRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        hubRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        hubRow.Children.Add(address);
        Grid.SetColumn(connect, 1);
        hubRow.Children.Add(connect);
        card.Children.Add(Form.Card(new StackPanel { Children = { hubRow } }));
        addressError.Margin = new(2, 8, 2, 0);
        AutomationProperties.SetAutomationId(addressError, "AddressError");
        card.Children.Add(addressError);

        card.Children.Add(lastBlock);
        lastCard = Form.Card(new StackPanel
        {
            Children =
            {
                Form.Row(Look.Words(new SettingsModel().LastReadingLabel, 14, 20),
                         lastAge),
            },
        });
        AutomationProperties.SetAutomationId(lastAge, "LastReading");
        card.Children.Add(lastCard);
        card.Children.Add(new Border { Height = 22 });

        card.Children.Add(Form.Heading("This PC"));
        var device = new StackPanel();
        device.Children.Add(Form.Row(Look.Words("Device key", 14, 20), keyWords));
        // Why the key did not open, and the unlock the status line sends the owner to: the same hub
        // connected again takes the key up.
        keyDetail.Margin = new(16, 0, 16, 12);
        AutomationProperties.SetAutomationId(keyDetail, "KeyDetail");
        device.Children.Add(keyDetail);
        device.Children.Add(unlockRule);
        unlock = Form.Pressable(Form.Row(Look.Words("Unlock the key", 14, 20), null));
        AutomationProperties.SetName(unlock, "Unlock the key");
        unlock.Click += async (_, _) =>
        {
            // Nothing happens when there is no hub. The hub's full ToString is passed here, not
            // the trimmed text shown in the field.
            if (source.State.Hub is { } hub)
                Readings.Note("unlock: " + (await source.ConnectAsync(hub.ToString()) ?? "the store took the key up"));
        };
        device.Children.Add(unlock);
        device.Children.Add(addressRule);
        var addressText = new StackPanel
        {
            Padding = new(0, 12, 0, 12),
            Children =
            {
                Look.Words("This PC's address", 14, 20),
                addressDetail,
            },
        };
        AutomationProperties.SetAutomationId(addressDetail, "DeviceLine");
        addressRow = Form.Row(addressText, addressAge);
        device.Children.Add(addressRow);
        device.Children.Add(Form.Rule());
        var chevron = Icons.Of(new(16, "M5.65 3.15a.5.5 0 0 0 0 .7L9.79 8l-4.14 4.15a.5.5 0 0 0 .7.7l4.5-4.5a.5.5 0 0 0 0-.7l-4.5-4.5a.5.5 0 0 0-.7 0"), Look.Muted, 16);
        var add = Form.Pressable(Form.Row(Look.Words("Add this PC", 14, 20), chevron));
        AutomationProperties.SetName(add, "Add this PC");
        add.Click += (_, _) => go(Page.AddThisPc);
        device.Children.Add(add);
        device.Children.Add(forgetRule);
        forget = Form.Pressable(Form.Row(
            Look.Words("Forget the key", 14, 20, Look.Brush(Form.Red)), null));
        AutomationProperties.SetName(forget, "Forget the key");
        forget.Click += (_, _) =>
        {
            // A null result counts as success, and only then does the forgot callback run; any
            // other result leaves the page as it is.
            if (source.ForgetKey() is null) forgot();
        };
        device.Children.Add(forget);
        card.Children.Add(Form.Card(device));

        // What waits to be sent, or the storage error that blocks sending, with its one action.
        card.Children.Add(pendingBlock);
        pendingDetail.Margin = pendingText.Margin = pendingFooter.Margin = new(16, 0, 16, 8);
        // Both buttons act on the id stored by the last Show, not on whatever is pending at the
        // moment of the click.
        discard.Click += (_, _) => { if (pendingRequest is { } request) source.DiscardRefused(request); };
        again.Click += (_, _) => { if (pendingRequest is { } request) source.RetryAsync(request); };
        pendingCard = Form.Card(new StackPanel
        {
            Children =
            {
                Form.Row(pendingTitle, pendingValue), pendingDetail, pendingText, pendingFooter,
                Form.Row(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { discard, again } }),
            },
        });
        AutomationProperties.SetAutomationId(pendingCard, "PendingSend");
        card.Children.Add(pendingCard);

        credit.HorizontalAlignment = HorizontalAlignment.Center;
        credit.Margin = new(2, 22, 2, 0);
        creditLink.Foreground = Look.Link;
        creditLink.UnderlineStyle = UnderlineStyle.None;
        credit.Inlines.Add(creditWords);
        credit.Inlines.Add(creditLink);
        card.Children.Add(credit);

        // The read is started without waiting for it, so the constructor returns at once.
        source.ReadDeviceAsync();
    }

    public FrameworkElement View => page;

    public void Show(StoreState state, DateTimeOffset now, bool reduceMotion)
    {
        // A hub whose text ends in '/' loads without it, and no hub loads an empty field.
        string text = state.Hub?.ToString().TrimEnd('/') ?? "";
        if (!edited && text != loadedText)
        {
            loadedText = text;
            address.Load(text);
        }
        // Passing the box's current text lets the model judge what the user has typed, not only
        // the stored hub.
        var model = Valberix.Core.Screens.Settings(
            state, address.Box.Text, now, ScreenContext.Local, null);
        address.Show(model.HubPlaceholder);
        addressError.Text = model.AddressError ?? "";
        addressError.Visibility = model.AddressError is null
            ? Visibility.Collapsed : Visibility.Visible;

        lastAge.Text = model.LastReading ?? "";
        // The spacer above the card hides with it, so no gap is left when there is no reading.
        lastBlock.Visibility = lastCard.Visibility =
            model.LastReading is null ? Visibility.Collapsed : Visibility.Visible;

        keyWords.Text = model.KeyWords;
        // Any tone other than Online or Warning is drawn muted.
        keyWords.Foreground = model.KeyTone switch
        {
            StateTone.Online => Look.Brush(Form.Green),
            StateTone.Warning => Look.Orange,
            _ => Look.Muted,
        };
        keyDetail.Text = model.KeyDetail ?? "";
        keyDetail.Visibility = model.KeyDetail is null ? Visibility.Collapsed : Visibility.Visible;
        // The unlock row and the rule above it show or hide together.
        unlock.Visibility = unlockRule.Visibility =
            model.ShowsUnlock ? Visibility.Visible : Visibility.Collapsed;

        pendingBlock.Visibility = pendingCard.Visibility =
            model.Pending is null ? Visibility.Collapsed : Visibility.Visible;
        if (model.Pending is { } pending)
        {
            pendingTitle.Text = pending.Title;
            pendingValue.Text = pending.Value;
            pendingValue.Foreground = pending.Warning ? Look.Orange : Look.Muted;
            pendingDetail.Text = pending.Detail;
            pendingText.Text = pending.Text ?? "";
            pendingText.Visibility = pending.Text is null ? Visibility.Collapsed : Visibility.Visible;
            pendingFooter.Text = pending.Footer ?? "";
            pendingFooter.Visibility = pending.Footer is null ? Visibility.Collapsed : Visibility.Visible;
            // The action is the model's; the request it acts on is the one pending now.
            pendingRequest = state.Pending?.RequestId;
            // Action holds one value, so at most one of the two buttons shows, and neither shows
            // for any other action.
            discard.Visibility = pending.Action == WriteAction.Discard ? Visibility.Visible : Visibility.Collapsed;
            again.Visibility = pending.Action == WriteAction.TryAgain ? Visibility.Visible : Visibility.Collapsed;
        }

        bool shows = model.Address is not null;
        addressRow.Visibility = addressRule.Visibility =
            shows ? Visibility.Visible : Visibility.Collapsed;
        if (model.Address is { } name)
        {
            addressDetail.Text = name.Detail;
            addressAge.Text = name.Value;
        }
        // Forget needs both the model's permission and a role other than Standalone.
        forget.Visibility = forgetRule.Visibility =
            model.ShowsForget && state.Role != HubRole.Standalone
                ? Visibility.Visible : Visibility.Collapsed;

        if (model.Credit is { } by)
        {
            creditWords.Text = by.Words;
            // The handle run is added only on the first credit. Later Shows update the words and
            // the link target but keep the first handle text.
            if (creditLink.Inlines.Count == 0)
                creditLink.Inlines.Add(new Run { Text = by.Handle });
            creditLink.NavigateUri = by.Profile;
        }
    }

    async void Connect()
    {
        // The box text is sent as typed, without the trimming Show applies. The result is only
        // noted, and nothing here changes the view.
        string? reason = await source.ConnectAsync(address.Box.Text);
        Readings.Note("connect: " + (reason ?? "the store took the address"));
    }
}
