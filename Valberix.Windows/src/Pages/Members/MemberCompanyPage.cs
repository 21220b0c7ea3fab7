/*
 * Shows one shared company link to a member as a WinUI form: branches with their people and
 * agents, the two chat apps, this PC and the other devices, and a leave or forget button. Show
 * finds the link in a snapshot and builds a signature string from every value the form depends on.
 * It redraws only when that signature differs from the last one drawn, and Draw then rebuilds the
 * whole form in a fixed order. Every remove and the leave action take two clicks. The first click
 * stores a place key in `asking` and redraws, so that one row shows Confirm and Cancel. Device
 * removal requests are kept in `removals` so that devices whose removal was answered ok drop out
 * of the list.
 */
using Valberix.App.Design;
using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Setup;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages.Members;

/// <summary>
/// A company as a member sees it: its people and agents, its chat apps,
/// this PC among the devices, and leaving.
/// </summary>
internal sealed class MemberCompanyPage : IMemberPage
{
    /// <summary>
    /// Rows are drawn in this order, and only these two app keys get a row.
    /// </summary>
    private static readonly string[] Apps = ["whatsapp", "telegram"];
    private readonly MemberContext context;
    private readonly Guid link;
    private readonly Action addDevice;
    private readonly Grid page;
    private readonly StackPanel form;
    private readonly TextBlock title;
    /// <summary>
    /// Place key of the single row now showing Confirm and Cancel: "app:&lt;app&gt;", "pc",
    /// "device:&lt;ref&gt;" or "leave"; null when nothing is being confirmed.
    /// </summary>
    private string? asking;
    /// <summary>
    /// Request key from ListDevices, sent once when the page is built; OtherDevices reads its
    /// answer on every Show. When it is null, only the link's own added devices are listed.
    /// </summary>
    private readonly string? devicesAsk;
    /// <summary>
    /// Maps a device ref to the request key returned by DeviceRemove for it.
    /// </summary>
    private readonly Dictionary<string, string> removals = new(StringComparer.Ordinal);
    /// <summary>
    /// Signature of the last drawing; an empty value guarantees the next Show draws.
    /// </summary>
    private string drawn = "";

    public MemberCompanyPage(MemberContext context, Guid link, Action addDevice)
    {
        this.context = context;
        this.link = link;
        this.addDevice = addDevice;
        (page, form) = Form.Page("");
        // The first child that Form.Page creates is the title; it is kept so Draw can put it back
        // after clearing the form.
        title = (TextBlock)form.Children[0];
        devicesAsk = context.Members.ListDevices(link);
    }

    public FrameworkElement View => page;

    public void Show(SharedLinksSnapshot snapshot)
    {
        MemberLinkView? view = snapshot.Links.FirstOrDefault(one => one.Id == link);
        // A link missing from the snapshot leaves the previous drawing as it was.
        if (view is null)
            return;
        SharedLink now = view.Link;
        List<SharedDeviceAdded> other = OtherDevices(view);

        // What the page is asking after is in the signature too.
        string signature = string.Join(
            "|",
            now.Phase,
            now.Company?.Name,
            now.From,
            asking,
            view.Connect?.App,
            view.Connect?.Answer is null,
            view.Connect is { } reaching && context.Members.GaveUp(link, reaching.Request),
            now.Agents.Count,
            !now.CompanyLeaveAsked.HasValue,
            context.ReduceMotion(),
            string.Join(",", other.Select(device => device.Ref + device.Kind)),
            string.Join(",", context.Members.Handles(link).Select(handle => handle.App + handle.Shown)));
        if (signature == drawn)
            return;
        drawn = signature;
        Draw(view, other);
    }

    /// <summary>
    /// The company's other devices, each once: those the device list answers
    /// with, then those added, less those whose removal went through.
    /// </summary>
    private List<SharedDeviceAdded> OtherDevices(MemberLinkView now)
    {
        // Devices are matched by Ref, so each device appears at most once.
        var other = new List<SharedDeviceAdded>();
        var listed = devicesAsk is null
            ? null
            : context.Members.Answer(link, devicesAsk)?.Objects("devices");
        // Entries flagged "this" are this PC, which has its own row, and entries whose ref FleetId
        // cannot parse are skipped. Example: the list answers refs A and B, and the link added B
        // and C, which gives A, B, C.
        foreach (SharedLinkMessage entry in listed ?? [])
            if (entry.Flag("this") != true &&
                SharedLinkWire.FleetId(entry.Text("ref")) is { } reference &&
                other.All(device => device.Ref != reference))
                other.Add(new SharedDeviceAdded(reference, entry.Text("kind")));
        foreach (SharedDeviceAdded added in now.Devices.Added)
            if (other.All(device => device.Ref != added.Ref))
                other.Add(added);
        // A device is dropped only once its removal request has an answer flagged ok; a pending or
        // refused removal keeps it. Continuing the example, if removals holds A and that answer is
        // ok, the result is B, C.
        other.RemoveAll(device => removals.TryGetValue(device.Ref, out string? asked) &&
                                  context.Members.Answer(link, asked)?.Flag("ok") == true);
        return other;
    }

    private void Draw(MemberLinkView view, List<SharedDeviceAdded> other)
    {
        // Each draw rebuilds the whole form from scratch, under the company's name.
        form.Children.Clear();
        // With no company name, the title falls back to a generic company word.
        title.Text = view.Link.Company?.Name ?? MemberWords.COMPANY_WORD;
        form.Children.Add(title);

        // Each branch gets its own heading, card and spacer, in the order MemberFleet returns
        // them.
        foreach (Fleet.MemberBranch branch in MemberFleet.Branches(view.Link))
            DrawBranch(branch);
        DrawApps(view);
        DrawDevices(other);
        // Only an active link can be left. In any other phase the page offers Forget instead.
        if (view.Link.Phase == SharedLinkPhase.Active)
            DrawLeave(title.Text, view.Link.CompanyLeaveAsked.HasValue);
        else
        {
            // A link no longer shared has nothing to leave: it is only forgotten on this PC.
            Button forget = Capsules.Danger("Forget");
            forget.Margin = new Thickness(0, 22, 0, 24);
            forget.Click += Forget;
            form.Children.Add(forget);
        }
    }

    private void DrawBranch(Fleet.MemberBranch branch)
    {
        form.Children.Add(Form.Heading(branch.Name));
        var card = new StackPanel();
        foreach (Fleet.MemberPerson person in branch.People)
        {
            // A rule goes between rows, never before the first one.
            if (card.Children.Count > 0) card.Children.Add(Form.Rule());
            card.Children.Add(Form.Row(Lead(Tile(new DalbeToGlyph(DalbeToIconId.People, 18)), person.Name, person.Role), null));
        }

        // All of a branch's agents share one horizontal strip, placed after the people.
        if (branch.Agents.Count > 0)
        {
            if (card.Children.Count > 0) card.Children.Add(Form.Rule());
            IReadOnlyDictionary<string, MarkLook> marks = MemberLook.Marks(branch.Agents);
            var strip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Thickness(16, 12, 16, 12),
            };
            foreach (SharedAgentName agent in branch.Agents)
            {
                // The agent's mark is looked up by name in the looks that MemberLook built for
                // this branch.
                var mark = Look.Glyph(marks.GetValueOrDefault(agent.Name), 18);
                mark.VerticalAlignment = VerticalAlignment.Center;

                var words = Look.Words(agent.Title, 14, 20, null, false, false);
                words.VerticalAlignment = VerticalAlignment.Center;

                strip.Children.Add(new Border
                {
                    Background = Look.Brush(Look.Lifted),
                    BorderBrush = Look.CardEdge,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(9, 5, 12, 5),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { mark, words },
                    },
                });
            }
            card.Children.Add(strip);
        }

        form.Children.Add(Form.Card(card));
        form.Children.Add(new Border { Height = 22 });
    }

    /// <summary>This company's chat apps: what is connected and what can be connected.</summary>
    private void DrawApps(MemberLinkView now)
    {
        form.Children.Add(Form.Heading("Your chat apps"));

        // Handles are this PC's connected chats for the link, and an app with a handle shows a
        // remove instead of a connect.
        IReadOnlyList<MemberHandle> here = context.Members.Handles(link);
        var card = new StackPanel();
        foreach (string app in Apps)
        {
            if (card.Children.Count > 0) card.Children.Add(Form.Rule());
            var mark = Icons.Of(app == "telegram" ? ChatBrand.Telegram : ChatBrand.WhatsApp, 20, null);
            string name = MemberWords.AppName(app);
            MemberHandle? handle = here.FirstOrDefault(one => one.App == app);

            if (handle is not null)
            {
                // Place key for this app's remove, for example "app:telegram", compared against
                // `asking` to choose between the bin and the confirm pair.
                string remove = "app:" + app;
                card.Children.Add(Form.Row(Lead(mark, name, handle.Shown),
                    asking == remove
                        ? Confirm("Remove", () => context.Members.RemoveHandle(link, app))
                        : Bin(name, remove)));
                continue;
            }

            // An app with no handle shows its connect state instead.
            card.Children.Add(Form.Row(Lead(mark, name, null), ConnectSlot(now, app)));
        }

        form.Children.Add(Form.Card(card));
        form.Children.Add(new Border { Height = 22 });
    }

    /// <summary>An app with no chat yet: how to reach it, then the state of the reach.</summary>
    private FrameworkElement ConnectSlot(MemberLinkView now, string app)
    {
        SharedLinkConnect? reaching = now.Connect;
        // Only the app named in the link's current connect attempt shows progress; the other app
        // shows a plain Connect button.
        if (reaching is not null && reaching.App == app)
        {
            string name = MemberWords.AppName(app);
            // Still waiting means there is no answer and GaveUp says to keep waiting. A refused
            // answer or a give-up both fall through to the cannot-connect line with a retry
            // button.
            if (reaching.Answer is null && !context.Members.GaveUp(link, reaching.Request))
            {
                ShimmerText moving = MemberLook.Moving("Connecting…", 14, 20, false);
                // The shimmer is turned off under reduce motion. ReduceMotion is part of the
                // signature, so toggling it redraws.
                moving.Shimmer = !context.ReduceMotion();
                return moving;
            }
            if (reaching.Answer?.Flag("ok") == true)
                return Look.Words(MemberWords.OpenToFinish(name), 14, 20, Look.Muted);
            var cannot = Look.Words(MemberWords.CannotConnect(name), 13, 18, Look.Orange, centered: false);
            cannot.VerticalAlignment = VerticalAlignment.Center;
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    cannot,
                    ConnectButton(now, app),
                },
            };
        }

        return ConnectButton(now, app);
    }

    private Button ConnectButton(MemberLinkView now, string app)
    {
        Button button = Capsules.Outline("Connect", null);
        // Connecting needs an agent, so the button stays disabled while the link has none.
        button.IsEnabled = now.Link.Agents.Count > 0;
        button.Click += (_, _) =>
        {
            // The click reads the latest snapshot instead of the view captured at draw time, so it
            // uses the first agent the link has when clicked. It does nothing if the link or its
            // agents are gone by then.
            SharedLinkAgent? agent = context.Members.Snapshot.Links
                .FirstOrDefault(one => one.Id == link)?.Link.Agents.FirstOrDefault();
            if (agent is not null)
                context.Members.Connect(link, app, agent.Agent);
        };
        return button;
    }

    /// <summary>
    /// The company's devices: this one and the rest, each with a remove that
    /// asks first.
    /// </summary>
    private void DrawDevices(IReadOnlyList<SharedDeviceAdded> other)
    {
        var head = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        var words = Form.Heading("Your devices");
        words.Margin = new Thickness(2, 0, 0, 0);
        words.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(words);
        Button add = Capsules.Outline("Add device", null);
        add.HorizontalAlignment = HorizontalAlignment.Right;
        // The host supplied this callback in the constructor; the page itself does nothing more on
        // this click.
        add.Click += (_, _) => addDevice();
        head.Children.Add(add);
        form.Children.Add(head);

        var card = new StackPanel();
        // This PC is always the first device row, and confirming its removal leaves the link
        // through Leave.
        card.Children.Add(Form.Row(
            Lead(Tile(Icons.Of(Icons.Desktop, Look.Text, 16)), "This PC", null),
            asking == "pc"
                ? Confirm("Remove this PC", () => context.Members.Leave(link))
                : Bin("This PC", "pc")));
        foreach (SharedDeviceAdded device in other)
        {
            card.Children.Add(Form.Rule());
            // Place key per device, for example "device:" followed by its ref.
            string place = "device:" + device.Ref;
            string deviceName = MemberWords.DeviceName(device.Kind);
            card.Children.Add(Form.Row(
                Lead(Tile(Icons.Of(Icons.Desktop, Look.Text, 16)), deviceName, null),
                asking == place
                    ? Confirm("Remove", () =>
                    {
                        // If DeviceRemove returns no request key, nothing is recorded and the
                        // device stays listed.
                        string? ask = context.Members.DeviceRemove(link, device.Ref);
                        if (ask is not null) removals[device.Ref] = ask;
                    })
                    : Bin(deviceName, place)));
        }
        form.Children.Add(Form.Card(card));
    }

    private void DrawLeave(string company, bool leaving)
    {
        // While a leave is already asked, the button reads "Leaving…" and is disabled.
        // CompanyLeaveAsked feeds the signature, so this state redraws when it changes.
        if (leaving || asking != "leave")
        {
            Button button = Capsules.Danger(leaving ? "Leaving…" : MemberWords.LeaveCompany(company));
            button.Margin = new Thickness(0, 22, 0, 24);
            button.IsEnabled = !leaving;
            button.Click += (_, _) => Ask("leave");
            form.Children.Add(button);
            return;
        }

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 22, 0, 24) };
        var words = Look.Words(MemberWords.LeaveAsk(company), 14, 20, centered: false);
        words.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(words);
        line.Children.Add(Confirm("Leave", () => context.Members.LeaveCompany(link)));
        form.Children.Add(line);
    }

    private static StackPanel Lead(FrameworkElement mark, string name, string? under)
    {
        mark.VerticalAlignment = VerticalAlignment.Center;
        // Vertical padding is added only when there is a second, muted line under the name.
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0, under is null ? 0 : 10, 0, under is null ? 0 : 10) };
        words.Children.Add(Look.Words(name, 14, 20, centered: false));
        if (under is not null)
            words.Children.Add(Look.Words(under, 13, 18, Look.Muted, centered: false));

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            MinHeight = 44,
            Children = { mark, words },
        };
    }

    /// <summary>
    /// Puts a mark in the centre of a fixed 28 by 28 rounded tile, shared by people and device
    /// rows.
    /// </summary>
    private static Border Tile(FrameworkElement mark)
    {
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = Look.Brush(Look.CardFill),
            BorderBrush = Look.CardEdge,
            BorderThickness = new Thickness(1),
            Child = mark,
        };
    }

    /// <summary>The remove mark on a row's trailing edge.</summary>
    private Button Bin(string name, string place)
    {
        var glyph = new DalbeToGlyph(DalbeToIconId.Delete, 18);
        var button = new Button
        {
            Width = 32,
            Height = 32,
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Content = glyph,
        };
        glyph.Follow(button);

        // The visible button is only a glyph, so screen readers get a name that includes the row,
        // such as "Remove This PC".
        AutomationProperties.SetName(button, $"Remove {name}");
        ToolTipService.SetToolTip(button, "Remove");
        // The click only marks this row as asking; nothing is removed until Confirm.
        button.Click += (_, _) => Ask(place);
        return button;
    }

    /// <summary>A confirming button beside Cancel, in place of the remove mark.</summary>
    private StackPanel Confirm(string words, Action act)
    {
        Button remove = Capsules.Danger(words);
        remove.Click += (_, _) =>
        {
            // `asking` is cleared before the action runs, so the redraw shows the row's bin again
            // rather than the confirm pair.
            asking = null;
            act();
            // The redraw uses the Members snapshot as it stands right after the action.
            Redraw();
        };
        Button cancel = Capsules.Outline("Cancel", null);
        // Cancel just clears `asking`, which brings the bin back.
        cancel.Click += (_, _) => Ask(null);
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { remove, cancel } };
    }

    private void Ask(string? place)
    {
        // A single field means only one row can be confirming at a time, and asking on another row
        // cancels the first.
        asking = place;
        Redraw();
    }

    private void Redraw()
    {
        // Clearing the signature forces Show to draw even when nothing else changed.
        drawn = "";
        Show(context.Members.Snapshot);
    }

    private void Forget(object sender, RoutedEventArgs e)
    {
        // Forget drops the link from Members and does not redraw this page.
        context.Members.Remove(link);
    }
}
