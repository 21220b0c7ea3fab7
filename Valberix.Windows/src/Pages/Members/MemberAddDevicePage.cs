/*
 * Runs the add-device flow for one shared link. The constructor builds the form and sends a first
 * device-state request. Show is then called with each snapshot and works out which panel to
 * display from the link's Devices data and the answers to three requests: state, code and join.
 * While no ask has arrived, a repeating timer sends the state request again once the previous one
 * has finished. Continue sends the typed number against the newest ask, and Detach stops the timer
 * and ends a code that was never confirmed.
 */
using Valberix.App.Design;
using System;
using System.Linq;
using Valberix.Core.Members;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Valberix.Windows.Pages.Members;

// Links a new device to a shared link: a code to type on the new device, the
// number it shows typed back here, then the digits to confirm on the other side.
internal sealed class MemberAddDevicePage : IMemberPage
{
    /// <summary>
    /// Interval of the state re-ask timer, which runs only while the page is loaded and not ended.
    /// </summary>
    private static readonly TimeSpan AskEvery = TimeSpan.FromSeconds(3);

    private readonly MemberContext context;
    private readonly Guid link;
    private readonly Grid page;
    private readonly StackPanel form;
    private readonly MemberBox typed;
    private readonly DispatcherQueueTimer asking;
    /// <summary>
    /// Handles returned by DeviceState, DeviceCode and DeviceJoin, passed back to Answer and GaveUp
    /// to read each outcome; null means not sent or not created.
    /// </summary>
    private string stateAsk;
    private string codeAsk;
    private string joinAsk;
    /// <summary>
    /// Keeps DeviceCode to a single request for the life of the page.
    /// </summary>
    private bool codeAsked;
    /// <summary>
    /// Latches true once any snapshot carried a code, so a later missing code with Ended set reads
    /// as expiry and not as a code that never started.
    /// </summary>
    private bool sawCode;
    /// <summary>
    /// Set by Show; AskAgain polls only while this is true.
    /// </summary>
    private bool waits;
    private readonly bool sample;
    /// <summary>
    /// Set once by Detach; every entry point returns early afterwards.
    /// </summary>
    private bool ended;

    private readonly ShimmerText waiting = MemberLook.Moving("Connecting…", 14, 20, false);
    private readonly StackPanel code = new StackPanel { Spacing = 12 };
    private readonly TextBlock letters = MemberLook.Digits("", 24, false);
    private readonly StackPanel number = new StackPanel { Spacing = 12, Margin = new Thickness(0, 26, 0, 0) };
    private readonly StackPanel check = new StackPanel { Spacing = 14 };
    private readonly TextBlock digits = MemberLook.Digits("", 24, false);
    private readonly TextBlock line = Look.Words("", 13, 18, Look.Orange, false, true);
    private readonly Button finish = Form.Plain("Done");

    public MemberAddDevicePage(MemberContext context, Guid link, Action done)
    {
        this.context = context;
        this.link = link;
        sample = false;

        var (grid, panel) = Form.Page("Add device");
        page = grid;
        form = panel;

        waiting.HorizontalAlignment = HorizontalAlignment.Left;
        form.Children.Add(waiting);

        code.Children.Add(Look.Words("Type this code on your new device:", 14, 20, Look.Muted, false, true));
        var copy = Capsules.Outline("Copy", null);
        copy.VerticalAlignment = VerticalAlignment.Center;
        copy.Click += (_, _) => ClipboardText.Copy(letters.Text, false);
        code.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { letters, copy } });
        form.Children.Add(code);

        typed = new MemberBox("00000 00000", 220, 44, 18, true, true, null) { HorizontalAlignment = HorizontalAlignment.Left };
        typed.Box.MaxLength = 16;
        typed.Box.KeyDown += (object _, KeyRoutedEventArgs e) =>
        {
            if (e.Key != global::Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            Continue();
        };
        var proceed = Capsules.White("Continue", null);
        proceed.VerticalAlignment = VerticalAlignment.Center;
        proceed.Click += (_, _) => Continue();
        number.Children.Add(Look.Words("Type the number that your new device shows:", 14, 20, Look.Muted, false, true));
        number.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { typed, proceed } });
        form.Children.Add(number);

        check.Children.Add(Look.Words("Type these 4 digits on your other device:", 14, 20, Look.Muted, false, true));
        digits.CharacterSpacing = 0;
        check.Children.Add(digits);
        form.Children.Add(check);

        line.Margin = new Thickness(2, 12, 0, 0);
        form.Children.Add(line);

        finish.HorizontalAlignment = HorizontalAlignment.Left;
        finish.Margin = new Thickness(0, 22, 0, 0);
        finish.Click += (_, _) => done();
        form.Children.Add(finish);

        // While waiting for the new device, the state is asked again on a timer.
        asking = DispatcherQueue.GetForCurrentThread()?.CreateTimer();
        if (asking != null)
        {
            asking.Interval = AskEvery;
            asking.IsRepeating = true;
            UiQueue.OnTick(asking, AskAgain);
        }
        page.Loaded += (_, _) =>
        {
            // Loaded can fire again after the page is re-added; the check keeps a detached page
            // from restarting the timer.
            if (!ended) asking?.Start();
        };
        page.Unloaded += (_, _) => asking?.Stop();

        stateAsk = context.Members.DeviceState(link);
    }

    public FrameworkElement View => page;

    public void Detach()
    {
        if (ended) return;
        ended = true;
        asking?.Stop();
        // Reads the current snapshot, not the last one passed to Show.
        var devices = context.Members.Snapshot.Links.FirstOrDefault(view => view.Id == link)?.Devices;
        // A code still shown but never confirmed is ended on the way out.
        if (devices != null && devices.Code != null && devices.Confirm == null)
            context.Members.DeviceCodeEnd(link);
    }

    public void Show(SharedLinksSnapshot snapshot)
    {
        if (ended) return;
        var view = snapshot.Links.FirstOrDefault(v => v.Id == link);
        if (view == null) return;

        var members = context.Members;
        var devices = view.Devices;
        sawCode |= devices.Code != null;

        // The code is requested only after the state answer carries ok and no code is present yet.
        if (!codeAsked && devices.Code == null && stateAsk != null)
        {
            if (members.Answer(link, stateAsk)?.Flag("ok") == true)
            {
                codeAsked = true;
                codeAsk = members.DeviceCode(link);
            }
        }

        string refused;
        // A missing state handle, or a code request that returned no handle, yields "", which
        // counts as over. Otherwise a code refusal wins, and a state refusal counts only while no
        // code is shown.
        if ((stateAsk != null || sample) && (!codeAsked || codeAsk != null))
            refused = Refusal(codeAsk) ?? (devices.Code != null ? null : Refusal(stateAsk));
        else
            refused = "";

        var joinRefused = Refusal(joinAsk);
        var confirmed = devices.Confirm != null
            && (sample || (joinAsk != null && members.Answer(link, joinAsk)?.Flag("ok") == true));
        var expired = !confirmed && sawCode && devices.Ended != null && devices.Code == null;
        // A join refusal of "wrong" is left out, so the flow stays open and the number can be
        // typed again.
        var over = expired || refused != null || joinRefused is "again" or "unknown" or "";
        var showLetters = !confirmed && !over && devices.Letters != null;
        var showNumber = !confirmed && !over && devices.Asks.Count > 0;
        // Waiting means nothing has asked yet; AskAgain depends on this.
        waits = !confirmed && !over && devices.Asks.Count == 0;

        // The shimmer stays hidden once letters are available, even though no ask has arrived.
        waiting.Visibility = waits && !showLetters ? Visibility.Visible : Visibility.Collapsed;
        waiting.Shimmer = waiting.Visibility == Visibility.Visible && !context.ReduceMotion();
        check.Visibility = confirmed ? Visibility.Visible : Visibility.Collapsed;
        // Spaces out the confirm digits, so "1234" shows as "1 2 3 4".
        digits.Text = confirmed ? string.Join(" ", devices.Confirm.ToCharArray()) : "";
        code.Visibility = showLetters ? Visibility.Visible : Visibility.Collapsed;
        letters.Text = showLetters ? SharedLinkTyped.ShownCode(devices.Letters) : "";
        number.Visibility = showNumber ? Visibility.Visible : Visibility.Collapsed;

        // Precedence is expiry, then join refusals, then state or code refusals, with "most"
        // getting its own text.
        string message = confirmed ? null
            : expired ? "This code ended. Start Add device again."
            : joinRefused == "wrong" ? "This number does not match. Check it on your new device."
            : joinRefused is "again" or "unknown" ? "This code ended. Start Add device again."
            : joinRefused != null ? "Add device does not work now. Try again later."
            : refused == "most" ? "You have the most devices that a company allows. Remove one first."
            : refused != null ? "Add device does not work now. Try again later."
            : null;
        line.Text = message ?? "";
        line.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        finish.Visibility = confirmed || over ? Visibility.Visible : Visibility.Collapsed;
    }

    // null while unanswered or accepted; the refusal's code otherwise, and ""
    // once the request was given up.
    private string Refusal(string request)
    {
        // An answer without ok and without a code text gives "unknown", and a request given up
        // with no answer gives "".
        if (request == null) return null;
        var answer = context.Members.Answer(link, request);
        if (answer != null)
            return answer.Flag("ok") == true ? null : answer.Text("code") ?? "unknown";
        return context.Members.GaveUp(link, request) ? "" : null;
    }

    private void AskAgain()
    {
        // Only one state request is out at a time. A new one is sent only after the last was
        // answered or given up.
        if (ended || !waits || stateAsk == null) return;
        if (context.Members.Answer(link, stateAsk) == null && !context.Members.GaveUp(link, stateAsk)) return;
        // If DeviceState returns null, the old handle is kept so Show still reads its answer.
        stateAsk = context.Members.DeviceState(link) ?? stateAsk;
    }

    private void Continue()
    {
        if (ended) return;
        var view = context.Members.Snapshot.Links.FirstOrDefault(v => v.Id == link);
        // The newest ask is the one the typed number is checked against.
        var ask = view?.Devices.Asks.LastOrDefault();
        if (ask == null) return;
        var typedNumber = SharedLinkTyped.Number(typed.Box.Text);
        // Unparsable input sends nothing and leaves the box as typed.
        if (typedNumber == null) return;
        // A null result keeps the earlier join handle. The box is cleared only after a send.
        joinAsk = context.Members.DeviceJoin(link, ask.Ask, typedNumber) ?? joinAsk;
        typed.Box.Text = "";
    }
}
