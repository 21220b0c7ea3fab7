/*
 * The main window holds a navigation pane of agent rows and pane buttons, a custom title bar with
 * back, forward and search, and a page area whose content follows the store state and a navigation
 * history. Store, member, settings and first-run events are queued onto the UI thread. Store
 * changes reach Apply, which keeps the newer state, may restart the history at a first page, and
 * then refreshes the pane, search, notices, taskbar and page. The `shown` record tracks what fills
 * the page area and whether the pane is hidden; while a member mode exists, it owns the page area
 * and back and forward. Closing sets the phase to Closed, which every queued callback checks
 * first, and Teardown unhooks the listeners and stops the timers.
 */
using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Setup;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Valberix.Windows.Navigation;
using Valberix.Windows.Pages;
using Valberix.Windows.Pages.Agents.Setup;
using Valberix.Windows.Pages.FirstRun;
using Valberix.Windows.Pages.Members;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using Page = Valberix.Core.Page;

namespace Valberix.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the window's DPI; OpenPlace divides it by 96 to get a scale, so 144 gives 1.5.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    /// <summary>
    /// The fleet store the window reads and reports to: whether it is in front, which chat and task
    /// are open, and which page is observed. The first Closed handler disposes it.
    /// </summary>
    private readonly IFleetSource source;
    /// <summary>
    /// Non-null while member mode holds the window; ShowPage, GoBack and GoForward then defer to it
    /// instead of the history.
    /// </summary>
    private MemberMode? memberMode;
    /// <summary>
    /// Opened at construction, watched through membersChanged, and disposed at the end of Teardown.
    /// </summary>
    private readonly IMemberSource members = MemberSources.Open();
    /// <summary>
    /// Kept as a field so Teardown can remove the same delegate it added.
    /// </summary>
    private readonly Action<SharedLinksSnapshot> membersChanged;
    private readonly PageServices services;
    private readonly History history;
    private readonly ObservableCollection<AgentRowView> rows = [];
    private readonly UISettings settings = new();
    /// <summary>
    /// The latest applied store state; Apply never replaces it with one of a lower Version.
    /// </summary>
    private StoreState state;
    /// <summary>
    /// The last pane model shown: ShowPane diffs its rows against the next model, ShowReading reads
    /// its words, and Apply passes it to Shown.
    /// </summary>
    private PaneModel pane = new();
    /// <summary>
    /// Starts as Nothing, so the first Enter has no fleet page to detach.
    /// </summary>
    private Showing shown = new Showing.Nothing();
    private Phase phase;
    private DispatcherQueueTimer? clock;
    private DispatcherQueueTimer? readingTimer;
    private readonly SearchCard search;
    private readonly AnswerBadgeView paneBadge = new() { HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Kept so a new height change can stop the animation still running.
    /// </summary>
    private Storyboard? paneBadgeMove;
    private readonly WindowsNotices notices;
    private TaskbarCount? taskbar;
    /// <summary>
    /// A need waiting for a Needs page to be built: ShowPage hands it to the new NeedsPage once,
    /// and any page other than Needs clears it.
    /// </summary>
    private long? needToOpen;
    /// <summary>
    /// The first-run host and the subscription to its store are built once by FirstRunPage and
    /// reused every time Welcome shows.
    /// </summary>
    private FirstRunHost? firstRun;
    private SetupStore? firstRunStore;
    private EventHandler<SetupState>? firstRunChanged;
    private TailscaleSetup? tailscaleSetup;
    private SetupView? setupView;
    /// <summary>
    /// The difference between the outer and client sizes, measured only while the window is
    /// Restored and reused when it is not.
    /// </summary>
    private (int Width, int Height) frame;

    /// <summary>
    /// The fleet page view, or null while the area shows anything other than a fleet page.
    /// </summary>
    private IPageView? page => (shown as Showing.Fleet)?.Page;
    /// <summary>
    /// The line band to update: the fleet page's band or the setup view's band, else none.
    /// </summary>
    private LineBand? band => shown switch
    {
        Showing.Fleet fleet => fleet.Band,
        Showing.Setup setup => setup.View.Band,
        _ => null
    };
    private PendingBarView? bar => (shown as Showing.Fleet)?.Bar;
    private bool fills => shown.Fills;
    private bool closed => phase == Phase.Closed;

    /// <summary>
    /// These handlers are kept as fields only so Teardown can unsubscribe the same delegates.
    /// </summary>
    private readonly EventHandler<FleetChange> storeChanged;
    private readonly TypedEventHandler<UISettings, UISettingsAnimationsEnabledChangedEventArgs> animationsChanged;
    private readonly Action widthsChanged;
    private readonly DalbeToGlyph needsMark, tasksMark, settingsMark;
    /// <summary>
    /// Guard against LeastSize running inside itself: settingLeast marks the set in progress, and
    /// leastAgain records a call that arrived meanwhile.
    /// </summary>
    private bool settingLeast, leastAgain;
    /// <summary>
    /// Mirrors the last argument Fill applied, so Fill does work only when the value changes.
    /// </summary>
    private bool filled;

    public MainWindow(IFleetSource source, Page? asked, Action beginExit, Action<Exception> disposeFailed)
    {
        this.source = source;
        state = source.State;
        // The first Closed handler sets the phase to Closed before anything else, so queued
        // callbacks stop touching the UI. If DisposeAsync throws before it returns a task, the
        // failure is reported and nothing more runs here; otherwise DisposeEnd watches the
        // returned task.
        Closed += (_, _) =>
        {
            phase = Phase.Closed;
            beginExit();
            OneCopyGate.Leave();
            ValueTask end;
            try
            {
                end = source.DisposeAsync();
            }
            catch (Exception e)
            {
                disposeFailed(e);
                return;
            }
            DisposeEnd.Ended(end, disposeFailed);
        };
        // Pages get navigation, need opening and a window handle that is read only when asked for.
        services = new PageServices(
            source,
            Go,
            OpenNeed,
            () => WindowNative.GetWindowHandle(this));
        InitializeComponent();
        // The card reads the state through a lambda, so it always sees the latest one. Its close
        // callback resets the title-bar regions and returns focus to the page.
        search = new SearchCard(() => state, Go, () => { Passthrough(); PageHost.Focus(FocusState.Programmatic); });
        PaneBadgeRoom.Child = paneBadge;
        paneBadge.Undone += badge => UndoHeld(badge.Need);
        // Clips the room to its current size, so while its height animates the badge draws only
        // inside it.
        PaneBadgeRoom.SizeChanged += (_, e) => PaneBadgeRoom.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new global::Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
        };
        // The three pane marks are kept as fields so Show can set their Selected state; the
        // forward chevron reuses the back icon, mirrored.
        NeedsIcon.Content = needsMark = Mark(NeedsButton, DalbeToIconId.Needs, paneIcon: true);
        TasksIcon.Content = tasksMark = Mark(TasksButton, DalbeToIconId.Tasks, paneIcon: true);
        SettingsIcon.Content = settingsMark = Mark(SettingsButton, DalbeToIconId.Settings, paneIcon: true);
        BackButton.Content = Mark(BackButton, DalbeToIconId.Back, paneIcon: false);
        ForwardButton.Content = Mark(ForwardButton, DalbeToIconId.Back, paneIcon: false, mirrored: true);
        SearchButton.Content = Mark(SearchButton, DalbeToIconId.Search, paneIcon: false);
        AgentRows.ItemsSource = rows;

        // Content is drawn under the title bar and TitleBar becomes the drag area; Passthrough
        // later carves out the buttons that must take clicks.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        var titleBar = AppWindow.TitleBar;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = global::Windows.UI.Color.FromArgb(255, 230, 230, 230);
        titleBar.ButtonInactiveForegroundColor = global::Windows.UI.Color.FromArgb(255, 153, 153, 153);
        titleBar.ButtonHoverBackgroundColor = global::Windows.UI.Color.FromArgb(15, 255, 255, 255);
        titleBar.ButtonHoverForegroundColor = global::Windows.UI.Color.FromArgb(255, 230, 230, 230);
        titleBar.ButtonPressedBackgroundColor = global::Windows.UI.Color.FromArgb(10, 255, 255, 255);
        titleBar.ButtonPressedForegroundColor = global::Windows.UI.Color.FromArgb(255, 230, 230, 230);
        ShowIcon();
        OpenPlace();
        // The minimum size is in physical pixels, so it is recomputed on load and again whenever
        // the XamlRoot changes.
        Root.Loaded += (_, _) =>
        {
            LeastSize();
            Content.XamlRoot.Changed += (_, _) => LeastSize();
        };
        // Widths takes the new root width; widthsChanged applies whatever Widths reports back.
        Root.SizeChanged += (_, e) => Widths.For(e.NewSize.Width);
        // The pane column is zero while the page fills the window. The search button sits 48
        // pixels in from the pane's right edge, and the title-bar regions are rebuilt to match.
        widthsChanged = () =>
        {
            if (closed) return;
            PaneColumn.Width = new GridLength(fills ? 0 : Widths.Pane);
            Canvas.SetLeft(SearchButton, Widths.Pane - 48);
            Passthrough();
        };
        Widths.Changed += widthsChanged;
        TitleBar.SizeChanged += (_, _) => Passthrough();
        TitleBar.Loaded += (_, _) => Passthrough();

        // Picks the opening phase. With no page asked and Searching true, the phase is Searching;
        // with a page asked or a fleet present, it is Chosen; otherwise it is Choosing. For
        // example, no asked page, no fleet and a search state that Searching rejects gives
        // Choosing.
        phase = asked == null && Searching(state)
            ? Phase.Searching
            : asked != null || state.Fleet != null ? Phase.Chosen : Phase.Choosing;
        // The history opens on the asked page or on the state's first page, and every change of
        // its current page runs ShowPage.
        history = new History(asked ?? Screens.FirstPage(state));
        history.Changed += ShowPage;
        var firstPlace = MemberSources.Opening(members);
        var firstSnapshot = members.Snapshot;
        // Member mode takes the window at start only when no page was asked, the state is not an
        // enrolled owner, and the members snapshot has links, left-alone entries or an opening
        // place.
        if (asked == null && !MemberSources.IsEnrolledOwner(state) && (firstSnapshot.HasMemberLinks || firstSnapshot.LeftAlone.Count > 0 || firstPlace != null))
        {
            memberMode = MemberModeAt(firstPlace);
        }
        membersChanged = _ => UiQueue.Enqueue(DispatcherQueue, () =>
        {
            if (!closed) memberMode?.Show();
        });
        members.Changed += membersChanged;
        // The pane is built before the page, and ShowPage builds it again once the page is in
        // place.
        ShowPane();
        ShowPage();

        // Store changes may arrive off the UI thread, so Apply runs on the dispatcher queue, and
        // only while the window is open.
        this.source.Changed += storeChanged = (_, change) => UiQueue.Enqueue(DispatcherQueue, () =>
        {
            if (!closed) Apply(change.State, change.ArrivedTicks);
        });

        // A change to the animation setting re-renders the pane, page and member mode with the new
        // reduced-motion flag.
        settings.AnimationsEnabledChanged += animationsChanged = (_, _) => UiQueue.Enqueue(DispatcherQueue, () =>
        {
            if (closed) return;
            ShowPane();
            page?.Show(state, now: DateTimeOffset.UtcNow, reducedMotion: !settings.AnimationsEnabled);
            memberMode?.Show();
        });
        // Visibility changes and presenter changes such as minimize and restore re-run Front. Size
        // or presenter changes re-run LeastSize.
        VisibilityChanged += (_, _) => Front();
        UiQueue.OnChanged(AppWindow, e =>
        {
            if (closed) return;
            if (e.DidPresenterChange) Front();
            if (e.DidSizeChange || e.DidPresenterChange) LeastSize();
        });
        Front();

        // Hidden placement keeps the root's accelerators out of tooltips.
        Root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        notices = new WindowsNotices(source, DispatcherQueue, () => state, OpenNotice);
        notices.Register();
        // A second Loaded handler: the taskbar count needs the window handle. The notices get a
        // header image only when MarkFile returns a file.
        Root.Loaded += async (_, _) =>
        {
            taskbar = new TaskbarCount(WindowNative.GetWindowHandle(this), CountBadge, words => CountWords.Text = words);
            taskbar.Show(Screens.TaskbarCount(state), Screens.TaskbarWords(state));
            var file = await WindowsNotices.MarkFile(TitleMark, AppFolders.Root);
            if (file is not null) notices.Header(file);
        };
        // Teardown is added after the first Closed handler, so it runs once the phase is already
        // Closed.
        Closed += (_, _) => Teardown(disposeFailed);

        // The search card spans both rows and both columns of the root grid, so it lies over the
        // pane and the page.
        Grid.SetRowSpan(search, 2);
        Grid.SetColumnSpan(search, 2);
        Root.Children.Add(search);
        // Ctrl+K opens search through OpenSearch, which refuses when the pane hides search or the
        // card is already open.
        var find = new KeyboardAccelerator { Key = global::Windows.System.VirtualKey.K, Modifiers = global::Windows.System.VirtualKeyModifiers.Control };
        find.Invoked += (_, e) =>
        {
            OpenSearch();
            e.Handled = true;
        };
        SearchButton.KeyboardAccelerators.Add(find);
        SearchButton.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Auto;
        ToolTipService.SetToolTip(SearchButton, new SearchModel().Placeholder);
        AutomationProperties.SetName(SearchButton, new SearchModel().Placeholder);
        var undo = new KeyboardAccelerator { Key = global::Windows.System.VirtualKey.Z, Modifiers = global::Windows.System.VirtualKeyModifiers.Control };
        // Ctrl+Z is skipped while focus is in a text, rich edit or password box, so those keep
        // their own undo. The key counts as handled only when a held answer was undone.
        undo.Invoked += (_, e) =>
        {
            var root = Content?.XamlRoot;
            var toBox = root is null
                || FocusManager.GetFocusedElement(root) is TextBox or RichEditBox or PasswordBox;
            if (toBox) return;
            e.Handled = UndoHeld();
        };
        Root.KeyboardAccelerators.Add(undo);
        // Back and forward are navigation the whole window answers to, wherever the focus sits.
        Root.KeyboardAccelerators.Add(Accelerator(global::Windows.System.VirtualKey.Left, (_, e) =>
        {
            GoBack();
            e.Handled = true;
        }));
        // Accelerator adds the Menu modifier, so these keys are Alt+Left and Alt+Right.
        Root.KeyboardAccelerators.Add(Accelerator(global::Windows.System.VirtualKey.Right, (_, e) =>
        {
            GoForward();
            e.Handled = true;
        }));
        // The mouse's extra buttons also move back (XButton1) and forward (XButton2).
        Root.PointerPressed += (_, e) =>
        {
            var properties = e.GetCurrentPoint(Root).Properties;
            if (properties.IsXButton1Pressed) GoBack();
            else if (properties.IsXButton2Pressed) GoForward();
        };
        Readings.FirstFrame();
        Readings.BlockTheUiThread(DispatcherQueue);
    }

    /// <summary>
    /// Stops every timer and listener the window left running. No step's failure may skip another.
    /// </summary>
    private void Teardown(Action<Exception> dropped)
    {
        // Each step runs inside its own try, and its exception goes to the given callback, which
        // is disposeFailed from the constructor.
        void Step(Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                dropped(e);
            }
        }
        // Timers and the badge animation stop first, before any listener or page is detached.
        Step(() => clock?.Stop());
        Step(() => readingTimer?.Stop());
        Step(() => paneBadgeMove?.Stop());
        // Removing handlers only works with the delegate instances kept in fields at subscription.
        Step(() => source.Changed -= storeChanged);
        Step(() => settings.AnimationsEnabledChanged -= animationsChanged);
        Step(() => Widths.Changed -= widthsChanged);
        Step(() => page?.Detach());
        Step(() => setupView?.Page.Close());
        Step(() => firstRun?.Close());
        Step(() =>
        {
            if (firstRunStore is not null && firstRunChanged is not null) firstRunStore.Changed -= firstRunChanged;
        });
        Step(() => tailscaleSetup?.Dispose());
        Step(() => notices.Stop());
        Step(() => taskbar?.Dispose());
        Step(() => members.Changed -= membersChanged);
        Step(() => memberMode?.Detach());
        // The members source is disposed last, after its Changed handler and member mode are
        // detached; DisposeEnd reports a failure of the returned task through the same callback.
        Step(() => DisposeEnd.Ended(members.DisposeAsync(), dropped));
        needToOpen = null;
    }

    /// <summary>
    /// Tells the source whether the window is visible and not minimized, and runs the refresh clock only then.
    /// </summary>
    private void Front()
    {
        if (closed) return;
        // A window counts as minimized only under an overlapped presenter in the Minimized state.
        var minimized = AppWindow.Presenter is OverlappedPresenter minimizing
            && minimizing.State == OverlappedPresenterState.Minimized;
        var front = Visible && !minimized;
        source.SetFront(front);
        // The refresh clock is created once, on the first call, repeating every 30 seconds. Each
        // tick rebuilds the pane, line, page and member view, so time-dependent text stays
        // current.
        if (clock is null)
        {
            clock = DispatcherQueue.CreateTimer();
            clock.Interval = TimeSpan.FromSeconds(30);
            clock.IsRepeating = true;
            UiQueue.OnTick(clock, () =>
            {
                if (closed) return;
                ShowPane();
                ShowLine();
                page?.Show(state, now: DateTimeOffset.UtcNow, reducedMotion: !settings.AnimationsEnabled);
                memberMode?.Show();
            });
        }
        // The clock runs only while the window is in front and stops otherwise; it is kept for the
        // next Front call.
        if (front) clock.Start();
        else clock.Stop();
    }

    private static KeyboardAccelerator Accelerator(global::Windows.System.VirtualKey key,
        TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> invoked)
    {
        // Menu is the Alt key, so every accelerator built here needs Alt held.
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = global::Windows.System.VirtualKeyModifiers.Menu };
        accelerator.Invoked += invoked;
        return accelerator;
    }

    /// <summary>
    /// Puts the window in its opening place on the desk, maximized if the place says so.
    /// </summary>
    private void OpenPlace()
    {
        // Only an overlapped presenter can be placed; any other presenter leaves the window where
        // it is.
        if (AppWindow.Presenter is not OverlappedPresenter overlapped) return;
        // The work area of the display the window is on, or of the primary display when none is
        // found.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        // The border is the outer size minus the client size, never below zero, so WindowPlace can
        // size the outer box from a client size.
        var border = (Math.Max(0, AppWindow.Size.Width - AppWindow.ClientSize.Width),
            Math.Max(0, AppWindow.Size.Height - AppWindow.ClientSize.Height));
        var opening = WindowPlace.First(
            new WindowPlace.Screen(new WindowPlace.Box(area.X, area.Y, area.Width, area.Height),
                dpi > 0 ? dpi : 1),
            border);
        // WindowPlace may give no outer box, in which case position and size stay as they are;
        // maximizing is applied separately.
        if (opening.Outer is { } outer)
            AppWindow.MoveAndResize(new RectInt32(outer.X, outer.Y, outer.Width, outer.Height));
        if (opening.Maximized) overlapped.Maximize();
    }

    /// <summary>The app's mark beside its title, where the file exists.</summary>
    private void ShowIcon()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Valberix.ico");
        // A missing icon file is skipped without trying to set it.
        if (!File.Exists(file)) return;
        try
        {
            AppWindow.SetIcon(file);
        }
        catch (Exception failure) when (failure is COMException or ArgumentException or IOException)
        {
            // The window's icon, nothing more: its absence costs the title its mark, nothing else
        }
    }

    /// <summary>
    /// The smallest size the content is fit to show, set as the window's minimum size.
    /// </summary>
    private void LeastSize()
    {
        if (closed)
            return;
        // A call that arrives while the minimum is being set is only noted, and the run replays it
        // once after the set finishes.
        if (settingLeast)
        {
            leastAgain = true;
            return;
        }
        // Without an overlapped presenter or a XamlRoot there is nothing to size, so it returns.
        if (AppWindow.Presenter is not OverlappedPresenter overlapped
            || Content?.XamlRoot is not { } root)
            return;
        // The frame is measured only in the Restored state; otherwise the last restored
        // measurement is reused.
        if (overlapped.State == OverlappedPresenterState.Restored)
            frame = (Math.Max(0, AppWindow.Size.Width - AppWindow.ClientSize.Width),
                Math.Max(0, AppWindow.Size.Height - AppWindow.ClientSize.Height));
        // The content needs 960 by 560 device-independent pixels, scaled and then grown by the
        // frame. At scale 1.5 with a frame of (16, 39), width is 1440 + 16 = 1456 and height is
        // 840 + 39 = 879.
        var width = (int)Math.Ceiling(960 * root.RasterizationScale) + frame.Width;
        var height = (int)Math.Ceiling(560 * root.RasterizationScale) + frame.Height;
        // An unchanged minimum is not set again, which also ends any replay loop.
        if (overlapped.PreferredMinimumWidth == width && overlapped.PreferredMinimumHeight == height)
            return;
        settingLeast = true;
        try
        {
            overlapped.PreferredMinimumWidth = width;
            overlapped.PreferredMinimumHeight = height;
        }
        finally
        {
            settingLeast = false;
        }
        if (leastAgain)
        {
            leastAgain = false;
            LeastSize();
        }
    }

    /// <summary>
    /// The title bar's click-through regions: the whole bar while search is open, else the visible
    /// back, forward and search buttons.
    /// </summary>
    private void Passthrough()
    {
        if (closed || Content?.XamlRoot is not { } root) return;
        // Element bounds are in device-independent pixels, while region rects are physical, so
        // every value is multiplied by the scale and rounded. A button at (96, 8), 32 wide at
        // scale 1.25, becomes x 120, y 10, width 40.
        var scale = root.RasterizationScale;
        var regions = new List<RectInt32>();
        // While search is open, the whole bar passes clicks through to the card, so the bar cannot
        // drag the window.
        if (search.IsOpen)
        {
            regions.Add(new RectInt32(0, 0,
                (int)Math.Round(TitleBar.ActualWidth * scale),
                (int)Math.Round(TitleBar.ActualHeight * scale)));
            InputNonClientPointerSource.GetForWindowId(AppWindow.Id)
                .SetRegionRects(NonClientRegionKind.Passthrough, regions.ToArray());
            return;
        }
        foreach (var element in new FrameworkElement[] { BackButton, ForwardButton, SearchButton })
        {
            // Collapsed or unmeasured buttons are skipped, so they take no clicks from the drag
            // area.
            if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0) continue;
            var origin = element.TransformToVisual(null).TransformPoint(new global::Windows.Foundation.Point(0, 0));
            regions.Add(new RectInt32((int)Math.Round(origin.X * scale),
                (int)Math.Round(origin.Y * scale),
                (int)Math.Round(element.ActualWidth * scale),
                (int)Math.Round(element.ActualHeight * scale)));
        }
        // The regions are always replaced; an empty list leaves no passthrough at all.
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id)
            .SetRegionRects(NonClientRegionKind.Passthrough, regions.ToArray());
    }

    /// <summary>Takes a new store state: the first page, renames, the pane, the title and the page.</summary>
    private void Apply(StoreState next, long arrived)
    {
        // An older state never overwrites a newer one. With state at version 7 and a change at
        // version 6, state stays 7, but the rest of the refresh still runs.
        if (next.Version < state.Version) next = state;
        var was = state;
        state = next;
        // The first page is followed only outside member mode, where the history drives the page
        // area.
        if (memberMode is null)
        {
            var gone = history.Current;
            var wasSearching = phase == Phase.Searching;
            FollowFirstPage(was, next);
            // When search ends but the current page did not change, ShowPage is called directly so
            // the search screen gives way.
            if (wasSearching && phase != Phase.Searching && history.Current == gone)
                ShowPage();
        }
        // Only a StoreSource can report a rename; it rewrites matching pages in the history.
        if ((source as StoreSource)?.TakeRename(next) is { } renamed)
            history.Rename(renamed.Item1, renamed.Item2);
        // Chat pages for agents no longer in the fleet are dropped from the history; if the
        // current page is one, the window goes to Tasks.
        if (next.Fleet is { } fleetState)
        {
            var live = fleetState.Agents.Select(a => a.Name).ToHashSet();
            history.Forget(p => p.Kind == PageKind.Chat && !live.Contains(p.Agent!));
            if (history.Current.Kind == PageKind.Chat && !live.Contains(history.Current.Agent!))
                history.Go(Page.Tasks);
        }
        // The pane before this change is kept so Shown can compare it with the new one.
        var previous = pane;
        ShowPane();
        search.Show();
        notices.Prune(next);
        taskbar?.Show(Screens.TaskbarCount(state), Screens.TaskbarWords(state));
        // The page is rebuilt only when the choice between waiting and fleet, or the setup shown,
        // has moved. Otherwise the existing page is updated in place below.
        if (memberMode is null)
        {
            if (WaitingMoved(next)) ShowPage();
            else if (SetupMoved()) ShowPage();
        }
        ShowLine();
        page?.Show(next, now: DateTimeOffset.UtcNow, reducedMotion: !settings.AnimationsEnabled);
        var nowPane = pane;
        // The summary is passed as a lambda, built from the two pane models.
        Readings.ChangeShown(arrived, () => Shown(previous, nowPane));
    }

    /// <summary>Which page a change opens on.</summary>
    private void FollowFirstPage(StoreState before, StoreState next)
    {
        // Four checks run in order, each able to restart the history. The first is that the search
        // phase ending moves the phase to Chosen at the new first page.
        if (phase == Phase.Searching && !Searching(next))
        {
            phase = Phase.Chosen;
            history.Start(Screens.FirstPage(next));
        }
        // Welcome is left once a hub exists, unless the first-run store is on a page other than
        // its own Welcome. With no first-run store, or a state that is null or on Welcome, the
        // history restarts.
        if (history.Current.Kind == PageKind.Welcome && !next.HasNoHub
            && ((source as StoreSource)?.FirstRun() is not { } store || store.State is not { Page: not SetupPage.Welcome }))
            history.Start(Screens.FirstPage(next));
        // Add This PC is left only on the change into a held key with a fleet, not on every state
        // after it. Choose runs first so the phase is not left at Choosing.
        if (history.Current.Kind == PageKind.AddThisPc && next.Key == KeyState.InHand && next.Fleet is not null
            && (before.Key != KeyState.InHand || before.Fleet is null))
        {
            Choose();
            history.Start(Screens.FirstPage(next));
        }
        // A fleet appearing while the phase is still Choosing ends the choice and restarts at the
        // first page.
        if (phase == Phase.Choosing && next.Fleet is not null)
        {
            phase = Phase.Chosen;
            history.Start(Screens.FirstPage(next));
        }
    }

    /// <summary>A one-line word for what the pane now shows after a change.</summary>
    private static string Shown(PaneModel was, PaneModel now)
    {
        var parts = new List<string>();
        // If the needs count goes from 2 to 3 and a row named alpha is added, the result is "needs
        // 3, row alpha"; with no difference it is "nothing new".
        if (was.ShowsNeeds != now.ShowsNeeds || was.NeedsCount != now.NeedsCount)
            parts.Add($"needs {now.NeedsCount}");
        var diff = RowDiff.Of(was.Agents, now.Agents, row => row.Name);
        parts.AddRange(diff.Added.Concat(diff.Changed).Select(n => "row " + n));
        return parts.Count == 0 ? "nothing new" : string.Join(", ", parts);
    }

    private void ShowPane()
    {
        // NeedsButton visibility comes from the store's model, before search is turned off below.
        var model = Screens.Pane(state, history.Current, DateTimeOffset.UtcNow, ScreenContext.Local, !settings.AnimationsEnabled);
        NeedsButton.Visibility = model.ShowsNeeds ? Visibility.Visible : Visibility.Collapsed;
        // Search is withdrawn while the page fills the window or member mode holds it, and
        // OpenSearch checks this same flag.
        if (fills || memberMode != null) model = model with { ShowsSearch = false };
        var badge = PaneMarks.NeedsBadge(model);
        NeedsCount.Text = badge ?? "";
        NeedsPill.Visibility = badge is null ? Visibility.Collapsed : Visibility.Visible;
        SearchButton.Visibility = model.ShowsSearch ? Visibility.Visible : Visibility.Collapsed;
        Show(NeedsFill, NeedsBar, needsMark, model.NeedsSelected);
        Show(TasksFill, TasksBar, tasksMark, model.TasksSelected);
        Show(SettingsFill, SettingsBar, settingsMark, model.SettingsSelected);
        // Rows are rebuilt only when the keys differ or the counts disagree. Each model row is
        // found from position i onward, inserted if missing or moved to i, and the surplus at the
        // end is trimmed. Rows a, b, c with model c, a: c moves from 2 to 0, giving c, a, b; a is
        // already at 1; b is removed.
        if (!RowDiff.Of(pane.Agents, model.Agents, row => row.Key).None ||
            rows.Count != model.Agents.Count)
        {
            for (var i = 0; i < model.Agents.Count; i++)
            {
                var next = model.Agents[i];
                var at = IndexOf(next.Name, i);
                if (at < 0) rows.Insert(i, new AgentRowView(next.Name));
                else if (at != i) rows.Move(at, i);
                rows[i].Show(next);
            }
            while (rows.Count > model.Agents.Count) rows.RemoveAt(rows.Count - 1);
        }
        // Assigned before ShowReading, which reads the reading words from pane.
        pane = model;
        ShowReading(model.Reading);
        ShowPaneBadge(model.Badge);
        Passthrough();
    }

    /// <summary>
    /// The badge's room above the pane: empty while it holds nothing, its shelf height while it shows,
    /// with the height change animated unless motion is reduced.
    /// </summary>
    private void ShowPaneBadge(AnswerBadgeModel? badge)
    {
        var reduced = !settings.AnimationsEnabled;
        var wasShowing = paneBadge.Shows;
        // Limited to the pane width minus 24, never negative.
        paneBadge.MaxWidth = Math.Max(Widths.Pane - 24, 0);
        paneBadge.Show(badge, reduced);
        // The room's height changes only when the badge starts or stops showing; a change of
        // content alone keeps the height.
        if (wasShowing != (badge != null))
        {
            var target = badge == null ? 0 : 36;
            var from = PaneBadgeRoom.Height;
            paneBadgeMove?.Stop();
            // The final height is set at once, so with reduced motion it simply jumps. Otherwise
            // an animation runs from the old height: 0.18 seconds opening to 36, 0.12 seconds
            // closing to 0.
            PaneBadgeRoom.Height = target;
            if (!reduced && from != target)
            {
                var move = new DoubleAnimation { From = from, To = target };
                move.Duration = TimeSpan.FromSeconds(badge == null ? 0.12 : 0.18);
                move.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Height is not a composited property, so a XAML animation of it runs only with
                // dependent animation enabled.
                move.EnableDependentAnimation = true;
                Storyboard.SetTarget(move, PaneBadgeRoom);
                Storyboard.SetTargetProperty(move, "Height");
                paneBadgeMove = new Storyboard();
                paneBadgeMove.Children.Add(move);
                paneBadgeMove.Begin();
            }
        }
    }

    /// <summary>
    /// Undoes the held answer and enqueues opening the place it was held.
    /// </summary>
    private bool UndoHeld(long? need = null)
    {
        // When the badge names a need, undo happens only if the answer held on a page is for that
        // need; Ctrl+Z passes no need and always tries.
        if (need is { } named && source.State.HeldOnAPage()?.Need != named)
            return false;
        // Returns false when nothing was undone or the undone answer has no place. The true result
        // lets Ctrl+Z mark the key as handled.
        if (source.UndoOnAPage() is not { Place: { } place } held) return false;
        // Opening the held place is queued and runs after the undo returns; it does nothing if the
        // window closed meanwhile.
        UiQueue.Enqueue(DispatcherQueue, () =>
        {
            if (closed) return;
            if (place.Kind == PageKind.Needs) OpenNeed(held.Need);
            else if (place.Kind == PageKind.Chat)
            {
                Go(place);
                // The need is revealed only when navigation actually landed on that chat page.
                if (history.Current == place && page is ChatPage chat) chat.Reveal(held.Need);
            }
        });
        return true;
    }

    /// <summary>
    /// The reading line shows only after a second of reading.
    /// </summary>
    private void ShowReading(bool reading)
    {
        // Not reading hides the line at once and cancels a pending reveal.
        if (!reading)
        {
            readingTimer?.Stop();
            ReadingLine.Visibility = Visibility.Collapsed;
            return;
        }
        ReadingLine.Text = pane.ReadingWords;
        ReadingLine.Shimmer = settings.AnimationsEnabled;
        // An already visible line or a running timer means nothing new is needed; only the text
        // and shimmer update.
        if (ReadingLine.Visibility == Visibility.Visible || (readingTimer?.IsRunning ?? false)) return;
        // The one-shot timer is made once and restarted. Its tick shows the line only if the pane
        // still reads after a second.
        if (readingTimer is null)
        {
            readingTimer = DispatcherQueue.CreateTimer();
            readingTimer.Interval = TimeSpan.FromSeconds(1);
            readingTimer.IsRepeating = false;
            UiQueue.OnTick(readingTimer, () =>
            {
                if (!closed && pane.Reading)
                    ReadingLine.Visibility = Visibility.Visible;
            });
        }
        readingTimer.Start();
    }

    private int IndexOf(string name, int from)
    {
        // The search starts at from, because rows before it are already in model order.
        for (var i = from; i < rows.Count; i++) if (rows[i].Name == name) return i;
        return -1;
    }

    private void ShowPage()
    {
        if (closed) return;
        // In member mode the store is told no chat or task is open, and the member view renders
        // itself.
        if (memberMode is { } member)
        {
            source.OpenChat(null);
            source.OpenTask(null);
            member.Show();
            return;
        }
        BackButton.IsEnabled = history.CanGoBack;
        ForwardButton.IsEnabled = history.CanGoForward;
        var next = history.Current;
        source.ObservePage(next.Kind);
        // A need waiting to open survives only while the current page is Needs.
        if (next.Kind != PageKind.Needs) needToOpen = null;
        // The search phase shows a plain canvas grid. Welcome shows the first-run host, or the
        // same grid when FirstRunPage returns none.
        if (phase == Phase.Searching || next.Kind == PageKind.Welcome)
        {
            source.OpenChat(null);
            source.OpenTask(null);
            var firstRunHost = phase == Phase.Searching ? null : FirstRunPage();
            Enter(phase == Phase.Searching
                    ? new Showing.Search()
                    : new Showing.FirstRun(firstRunHost!),
                firstRunHost ?? new Grid { Background = Look.CanvasBrush });
            // The host names the page through its own title callback, so the name is set here only
            // when there is no host.
            if (firstRunHost is null)
                AutomationProperties.SetName(PageHost, "Your own team of AI agents");
            ShowPane();
            return;
        }
        if (SetupOf(next) is { } setup)
        {
            source.OpenChat(null);
            source.OpenTask(null);
            // The setup view is reused while it shows the same setup object; a different setup
            // closes the old page and builds a new one with its own band.
            var kept = setupView;
            if (kept is null || !ReferenceEquals(kept.Page.Setup, setup))
            {
                kept?.Page.Close();
                var view = new ManagerSetupPage(setup, DispatcherQueue, title => AutomationProperties.SetName(PageHost, title), SetupChanged);
                var moveBand = new LineBand(services);
                kept = setupView = new SetupView(view, Banded.Wrap(view, moveBand, null), moveBand);
            }
            // Whether the setup fills the window follows the setup's FirstSetup flag.
            Enter(new Showing.Setup(kept, setup.View.FirstSetup), kept.Frame);
            ShowLine();
            ShowPane();
            return;
        }
        source.OpenChat(next.Kind == PageKind.Chat ? next.Agent : null);
        source.OpenTask(next.Kind == PageKind.Task ? next.Task : null);
        // While the hub is read, the Needs, Tasks, Task and Chat pages show an empty waiting grid.
        if (WaitingPage(state)) Enter(new Showing.Waiting(), new Grid());
        else
        {
            // A pending need is taken once here and cleared, so a later rebuild does not reopen
            // it.
            var openOnFrame = needToOpen;
            needToOpen = null;
            var view = next.Kind switch
            {
                PageKind.Chat => (IPageView)new ChatPage(next.Agent!, services),
                PageKind.Needs => new NeedsPage(services, openOnFrame),
                PageKind.Tasks => new BoardPage(Go, OpenNeed, source),
                PageKind.Task => new TaskPage(next.Task!.Value, services),
                PageKind.Settings => new SettingsPage(source, Go, () => history.Start(Page.AddThisPc)),
                PageKind.AddThisPc => new AddThisPcPage(source, OpenMembers),
                _ => null,
            };
            // A page without its own band or bar gets fresh ones.
            var pageBand = view?.Band ?? new LineBand(services);
            var pageBar = view?.Bar ?? new PendingBarView(services);
            // A page with its own band is shown as it is. Otherwise it is wrapped with the band,
            // plus the bar only when the page has none. A null view shows an empty grid.
            Enter(new Showing.Fleet(view, pageBand, pageBar), view is null
                ? new Grid()
                : view.Band is not null ? view.View : Banded.Wrap(view.View, pageBand, view.Bar is null ? pageBar : null));
            ShowLine();
            view?.Show(state, now: DateTimeOffset.UtcNow, reducedMotion: !settings.AnimationsEnabled);
            if (view is ChatPage chatView) Readings.ScrollWhenAsked(chatView.Scroll);
        }
        // The accessible name follows the page kind. A task with no screen title falls back to
        // "Tasks", and a chat uses the agent's label.
        AutomationProperties.SetName(PageHost, next.Kind switch
        {
            PageKind.Needs => "Needs you",
            PageKind.Tasks => "Tasks",
            PageKind.Settings => "Settings",
            PageKind.AddThisPc => "Add this PC",
            PageKind.Task => Screens.Task(state, next.Task!.Value, DateTimeOffset.UtcNow, ScreenContext.Local)?.Title ?? "Tasks",
            _ => state.Names.Label(next.Agent ?? ""),
        });
        ShowPane();
    }

    /// <summary>
    /// Shows a page's content beneath the pane, detaching the fleet page it replaces.
    /// </summary>
    private void Enter(Showing next, UIElement content)
    {
        var previous = shown;
        shown = next;
        // The old fleet page is detached unless it is the very page now shown; page already reads
        // the new value of shown.
        if (previous is Showing.Fleet { Page: { } gone } && !ReferenceEquals(gone, page)) gone.Detach();
        // Fill runs before the panes are set and the content is swapped.
        Fill(next.Fills);
        ShowPanes();
        PageHost.Content = content;
    }

    /// <summary>
    /// The member page, shown while member mode holds the window.
    /// </summary>
    private void ShowMember(MemberMode mode)
    {
        // A call from a mode that is no longer current is ignored.
        if (closed || memberMode != mode) return;
        BackButton.IsEnabled = mode.CanGoBack;
        ForwardButton.IsEnabled = mode.CanGoForward;
        // The member content is entered once; later calls only apply its fill and pane visibility.
        if (shown is not Showing.Member)
            Enter(new Showing.Member(mode), mode.Content);
        else
        {
            Fill(mode.Fills);
            ShowPanes();
        }
        AutomationProperties.SetName(PageHost, mode.Title);
        ShowPane();
    }

    private MemberMode MemberModeAt(MemberPlace first)
    {
        // Declared first so the callback can refer to the mode; the null check covers a call made
        // while it is still being built.
        MemberMode? made = null;
        made = new MemberMode(new MemberContext(members, () => !settings.AnimationsEnabled), first, () =>
        {
            if (made is not null) ShowMember(made);
        }, LeaveMembers);
        MemberPane.Content = made.Sidebar;
        return made;
    }

    private void OpenMembers()
    {
        if (closed) return;
        // An open member mode is sent to its code place instead of building a second one.
        if (memberMode is { } mode)
        {
            mode.Go(new MemberPlace.Code(null));
            return;
        }
        source.OpenChat(null);
        source.OpenTask(null);
        (memberMode = MemberModeAt(new MemberPlace.Code(null))).Show();
    }

    /// <summary>
    /// Leaves the member page and returns the window to its normal place.
    /// </summary>
    private void LeaveMembers(bool setUp)
    {
        // Does nothing when the window is closed or member mode has already ended.
        if (closed || memberMode is not { } mode) return;
        mode.Detach();
        memberMode = null;
        MemberPane.Content = null;
        var before = history.Current;
        // Passing the same state as before and after means the Add This PC transition cannot fire,
        // so only the phase and Welcome checks apply. A move of the current page is left to the
        // history's Changed handler.
        FollowFirstPage(state, state);
        if (history.Current != before) return;
        var first = Screens.FirstPage(state);
        // After setup, the window goes to the first page when it differs from the current one;
        // otherwise ShowPage replaces the member content.
        if (setUp && first != history.Current)
        {
            Choose();
            history.Start(first);
        }
        else ShowPage();
    }

    /// <summary>
    /// The pane, or in its place the member sidebar while a member page shows.
    /// </summary>
    private void ShowPanes()
    {
        var member = shown is Showing.Member;
        // While filled, both are hidden; otherwise exactly one shows: the member sidebar on a
        // member page, the pane elsewhere.
        Pane.Visibility = !filled && !member ? Visibility.Visible : Visibility.Collapsed;
        MemberPane.Visibility = !filled && member ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Searching needs a welcome, no hub, and a hub search state of None or NoHub.
    /// </summary>
    private static bool Searching(StoreState state) => state.HasWelcome && state.HasNoHub &&
        state.Search is HubSearch.None or HubSearch.NoHub;

    /// <summary>
    /// The first-run page, built once and kept, with its store's hand-over followed.
    /// </summary>
    private FirstRunHost? FirstRunPage()
    {
        // The first-run page needs a StoreSource with a first-run store and a machine; without any
        // of them it returns null and ShowPage falls back to a plain grid.
        if (source is not StoreSource durable || durable.FirstRun() is not { } store
            || durable.Tailscale is not { } machine) return null;
        tailscaleSetup ??= new TailscaleSetup(machine, null, null);
        // The store subscription is made once, together with the host, and kept for Teardown to
        // remove.
        if (firstRun is null)
        {
            firstRunStore = store;
            firstRunChanged = (_, s) =>
            {
                // Only states that were handed over are queued to the UI thread.
                if (s.HandedOver)
                    UiQueue.Enqueue(DispatcherQueue, () =>
                    {
                        if (!closed) HandedOver();
                    });
            };
            store.Changed += firstRunChanged;
        }
        return firstRun ??= new FirstRunHost(store, machine, tailscaleSetup,
            () => Go(Page.AddThisPc), OpenMembers,
            DispatcherQueue, title => AutomationProperties.SetName(PageHost, title), WindowNative.GetWindowHandle(this),
            durable.HoldsToken, null);
    }

    /// <summary>
    /// The first run handed over to a team: while the window still shows the first run, the team's chat opens.
    /// </summary>
    private void HandedOver()
    {
        // Opens the team's chat only while Welcome is still current and the first-run state names
        // a team.
        if (history.Current.Kind == PageKind.Welcome
            && (source as StoreSource)?.FirstRun()?.State is { HandedOver: true, HandedTo: { } team })
        {
            Choose();
            history.Start(Page.Chat(team));
        }
    }

    /// <summary>
    /// The setup a chat page shows, if any: the manager setup for its own agent while it takes the window,
    /// else the agent's own setup.
    /// </summary>
    private ManagerSetup? SetupOf(Page page)
    {
        if (page.Kind != PageKind.Chat || source is not StoreSource store) return null;
        // The manager setup for its own agent either takes the window or gives null; in the null
        // case the agent's own setup is not consulted.
        if (store.ManagerSetup() is { } own && own.Mark.Agent == page.Agent)
            return ManagerSetupScreens.TakesWindow(own.View) ? own : null;
        return store.AgentSetupOf(page.Agent);
    }

    private void SetupChanged()
    {
        if (closed) return;
        if (SetupMoved()) ShowPage();
    }

    /// <summary>Whether the setup that now holds the window differs from the one shown.</summary>
    private bool SetupMoved()
    {
        var setup = SetupOf(history.Current);
        // True when a setup appears or goes, or when a different setup object replaces the one
        // shown.
        return (setup != null) != ShowsSetup || (setup != null && !ReferenceEquals(setupView?.Page.Setup, setup));
    }

    /// <summary>Whether the window is showing a setup page right now.</summary>
    private bool ShowsSetup => shown is Showing.Setup;

    /// <summary>
    /// Removes or restores the pane for a filling page and sets the window's background.
    /// </summary>
    private void Fill(bool on)
    {
        if (filled == on) return;
        filled = on;
        var visibility = on ? Visibility.Collapsed : Visibility.Visible;
        Pane.Visibility = visibility;
        // Filling gives the content both columns with no padding and hides the pane, corner, back
        // and forward.
        PaneColumn.Width = new GridLength(on ? 0 : Widths.Pane);
        Grid.SetColumn(ContentArea, on ? 0 : 1);
        Grid.SetColumnSpan(ContentArea, on ? 2 : 1);
        ContentArea.Padding = on ? new Thickness(0) : new Thickness(1, 1, 0, 0);
        ContentCorner.Visibility = visibility;
        Root.Background = on ? Look.CanvasBrush : (Brush)Application.Current.Resources["RailBrush"];
        BackButton.Visibility = ForwardButton.Visibility = visibility;
        // Search is only hidden here; ShowPane decides whether it returns when filling ends.
        if (on) SearchButton.Visibility = Visibility.Collapsed;
        // The title mark and words shift from 96 and 124 in to 16 and 44 when no pane sits beside
        // them.
        Canvas.SetLeft(TitleMark, on ? 16 : 96);
        Canvas.SetLeft(TitleWords, on ? 44 : 124);
        // The buttons moved or hid, so the title-bar regions are rebuilt.
        Passthrough();
    }

    private bool WaitingPage(StoreState s) => s.ReadsTheHub &&
        history.Current.Kind is PageKind.Needs or PageKind.Tasks or PageKind.Task or PageKind.Chat;

    private bool WaitingMoved(StoreState s) =>
        shown is Showing.Waiting or Showing.Fleet && WaitingPage(s) != shown is Showing.Waiting;

    private void ShowLine()
    {
        var now = DateTimeOffset.UtcNow;
        // Both calls are skipped when the current content has no band or bar.
        band?.Show(OwnerKeyLine.Of(state, Screens.Line(state, now, history.Current)));
        bar?.Show(Screens.PendingBar(state, now));
    }

    private static void Show(UIElement fill, UIElement bar, DalbeToGlyph mark, bool on)
    {
        // The fill, bar and mark's selected state all follow the same flag.
        fill.Visibility = bar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        mark.Selected = on;
    }

    private static DalbeToGlyph Mark(Button button, DalbeToIconId icon, bool paneIcon,
        bool mirrored = false)
    {
        // Pane icons at 18, the chevrons at 16
        var mark = new DalbeToGlyph(icon, paneIcon ? 18 : 16, mirrored)
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // Follow ties the glyph to the button, with paneIcon passed through.
        mark.Follow(button, paneIcon);
        return mark;
    }

    private void Go(Page page)
    {
        if (closed) return;
        // Any navigation counts as choosing, so the Choosing phase ends here.
        Choose();
        history.Go(page);
    }

    /// <summary>Leaving the first page declines its offer.</summary>
    private void Choose()
    {
        if (phase == Phase.Choosing) phase = Phase.Chosen;
    }

    /// <summary>Tray and toast bring the window forward and open a need.</summary>
    private void OpenNotice(long? need)
    {
        // Restores a minimized window before activating it, and only then opens the need.
        if (AppWindow.Presenter is OverlappedPresenter shownPresenter &&
            shownPresenter.State == OverlappedPresenterState.Minimized)
            shownPresenter.Restore();
        Activate();
        if (need is { } n) OpenNeed(n);
    }

    /// <summary>A toast carries its answer's need; anything else opens wherever the user was.</summary>
    internal void ActivatedAgain(AppActivationArguments activation)
    {
        // A toast passes its arguments to the notices; any other activation brings the window
        // forward without a need.
        if (activation.Kind == ExtendedActivationKind.AppNotification &&
            activation.Data is AppNotificationActivatedEventArgs activated)
            notices.Pressed(activated.Arguments);
        else OpenNotice(null);
    }

    /// <summary>Opens a need on a live Needs page; else it waits for the Needs page to build.</summary>
    private void OpenNeed(long need)
    {
        if (closed) return;
        // A live Needs page opens the need in place; otherwise the need is held and navigation to
        // Needs builds a page that takes it.
        if (history.Current.Kind == PageKind.Needs && page is NeedsPage needs)
        {
            Choose();
            needToOpen = null;
            needs.OpenNeed(need);
            return;
        }
        needToOpen = need;
        Go(Page.Needs);
    }

    private void GoBack()
    {
        // Back and forward move within member mode while it holds the window, else within the
        // history.
        if (memberMode is { } member) member.GoBack();
        else history.GoBack();
    }

    private void GoForward()
    {
        if (memberMode is { } member) member.GoForward();
        else history.GoForward();
    }

    /// <summary>The search opens over the page, when the pane offers it.</summary>
    private void OpenSearch()
    {
        // Does nothing when closed, when the pane hides search, or when the card is already open.
        if (closed || !pane.ShowsSearch || search.IsOpen) return;
        search.Open();
        Passthrough();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => OpenSearch();

    private void Back_Click(object sender, RoutedEventArgs e) => GoBack();

    private void Forward_Click(object sender, RoutedEventArgs e) => GoForward();
    private void Needs_Click(object sender, RoutedEventArgs e) => Go(Page.Needs);
    private void Tasks_Click(object sender, RoutedEventArgs e) => Go(Page.Tasks);
    private void Settings_Click(object sender, RoutedEventArgs e) => Go(Page.Settings);

    private void Agent_Click(object sender, RoutedEventArgs e)
    {
        // The row's Tag holds the agent name; a sender without a string tag does nothing.
        if (sender is FrameworkElement { Tag: string name }) Go(Page.Chat(name));
    }

    /// <summary>
    /// What fills the page area. The private constructor limits the cases to the nested records,
    /// and Fills decides whether the pane is hidden.
    /// </summary>
    private abstract record Showing
    {
        private Showing()
        {
        }

        public virtual bool Fills => false;

        public sealed record Nothing : Showing;

        public sealed record Search : Showing
        {
            public override bool Fills => true;
        }

        public sealed record FirstRun(FirstRunHost Host) : Showing
        {
            public override bool Fills => true;
        }

        public sealed record Setup(SetupView View, bool FillsWindow) : Showing
        {
            public override bool Fills => FillsWindow;
        }

        public sealed record Waiting : Showing;

        public sealed record Fleet(IPageView Page, LineBand Band, PendingBarView Bar) : Showing;

        public sealed record Member(MemberMode Mode) : Showing
        {
            public override bool Fills => Mode.Fills;
        }
    }

    /// <summary>
    /// A setup page kept with its wrapped frame and band, so it can be reused while the setup
    /// object stays the same.
    /// </summary>
    private sealed record SetupView(ManagerSetupPage Page, Grid Frame, LineBand Band);

    /// <summary>
    /// Searching and Choosing come before a first page is settled, Chosen after, and Closed stops
    /// every callback.
    /// </summary>
    private enum Phase
    {
        Searching,
        Choosing,
        Chosen,
        Closed,
    }
}
