using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Valberix.Core;
using Valberix.Install;
using Valberix.Windows.Update;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppLifecycle;

namespace Valberix.Windows.Fleet;

/// <summary>
/// Notifications on Windows: local toasts for what a check found that needs
/// the user. Each toast carries the need and its context, so a press can
/// bring the window to the front at the matching request.
/// </summary>
internal sealed class WindowsNotices
{
    private readonly DispatcherQueue ui;
    private readonly Func<StoreState> state;
    private readonly Action<long?> open;
    private readonly IFleetSource source;
    private readonly Dictionary<string, Notice> shown = new();
    private IDictionary<string, string>? waiting;
    private Phase phase;

    private bool Registered => phase == Phase.Registered;

    public WindowsNotices(
        IFleetSource source,
        DispatcherQueue ui,
        Func<StoreState> state,
        Action<long?> open)
    {
        this.source = source;
        this.ui = ui;
        this.state = state;
        this.open = open;
        // The constructor subscribes; Stop is where this subscription is removed.
        source.Notified += Notified;
    }

    /// <summary>
    /// A check's finding, carried on a dispatcher thread, shown on the
    /// window's own.
    /// </summary>
    private void Notified(object? sender, IReadOnlyList<Notice> due) =>
        UiQueue.Enqueue(ui, () => Show(due));

    /// <summary>
    /// Registers for notifications and reads how the app was started. Runs
    /// only once.
    /// </summary>
    public void Register()
    {
        // Only a new instance registers. After a failed registration or a stop, this never
        // retries.
        if (phase != Phase.New)
            return;

        // The handler is attached before Register so that a press arriving at registration reaches
        // it. It is removed again if Register throws.
        AppNotificationManager.Default.NotificationInvoked += Invoked;

        try
        {
            AppNotificationManager.Default.Register();
            // The phase becomes Registered only after Register returns. Show and Header do nothing
            // until then.
            phase = Phase.Registered;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            AppNotificationManager.Default.NotificationInvoked -= Invoked;
            phase = Phase.NotRegistered;
            Readings.Note($"notifications: not registered: {ex.Message}");

            return;
        }

        // A press while the app is closed starts the launcher: the
        // activator is pointed at it.
        try
        {
            // The installed copy's launcher is preferred. Without an install, a press starts the
            // running executable.
            var launcher = Updater.ThisInstall() is { } install ? install.Item1.Launcher : Environment.ProcessPath;

            if (launcher is not null
                && WindowsEntries.PointActivator(launcher) is { } named)
            {
                Readings.Note($"notifications: a press while the app is closed starts {launcher} (it named {named})");
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Readings.Note($"notifications: the program of a press was not written: {ex.Message}");
        }

        try
        {
            // A toast press that started the app can't be decided yet. Its arguments wait until
            // Prune sees the first fleet reading.
            var launch = AppInstance.GetCurrent().GetActivatedEventArgs();

            if (launch.Kind == ExtendedActivationKind.AppNotification
                && launch.Data is AppNotificationActivatedEventArgs start)
            {
                Readings.Note("started by a notification");

                // Decided once the first reading is in.
                waiting = start.Arguments;
            }
        }
        catch (COMException ex)
        {
            Readings.Note($"notifications: the start's kind was not read: {ex.Message}");
        }
    }

    /// <summary>
    /// The header of a toast: the app's name and the mark Windows draws,
    /// written in the current user's registration.
    /// </summary>
    public void Header(string mark)
    {
        if (!Registered)
            return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\AppUserModelId\\Valberix.Valberix", writable: true)!;

            key.SetValue("DisplayName", "Valberix");
            key.SetValue("IconUri", mark);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            Readings.Note($"notifications: the header's name and mark were not written: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops listening for the check's findings and for presses, and
    /// unregisters when the registration succeeded.
    /// </summary>
    public void Stop()
    {
        // A call already carried on the window's queue re-checks the phase
        // and falls through.
        if (phase == Phase.Stopped)
            return;

        // The earlier phase is kept so that only a registration that succeeded gets unregistered.
        var begun = phase;
        // Stopped is set first, so Show, Pressed and Prune calls already queued return without
        // acting.
        phase = Phase.Stopped;
        source.Notified -= Notified;
        // A start press still waiting is dropped, not replayed.
        waiting = null;

        if (begun != Phase.Registered)
            return;

        AppNotificationManager.Default.NotificationInvoked -= Invoked;

        try
        {
            AppNotificationManager.Default.Unregister();
        }
        catch (COMException)
        {
            // The registration is gone already; the app is on its way out.
        }
    }

    private void Show(IReadOnlyList<Notice> due)
    {
        if (!Registered)
            return;

        foreach (var notice in due)
        {
            // A notice without a need gets no toast and is never tracked in shown.
            if (notice.Need is not { } need)
                continue;

            // Ids gives both values, so Prune removes with exactly the tag and group used here.
            var (tag, group) = Ids(notice);

            var toast = new AppNotificationBuilder()
                .AddArgument("need", need.ToString(CultureInfo.InvariantCulture))
                .AddArgument("context", notice.Context)
                .AddText(notice.Title)
                .AddText(notice.Body)
                .BuildNotification();

            // Stable, so the same need is always the same toast.
            toast.Tag = tag;
            toast.Group = group;

            try
            {
                AppNotificationManager.Default.Show(toast);
                // The notice is recorded only when Show succeeded. Keyed by the notice's own Tag,
                // a repeat replaces the earlier entry.
                shown[notice.Tag] = notice;
                Readings.Note($"notification: {notice.Title} · {notice.Body}");
            }
            catch (COMException ex)
            {
                Readings.Note($"notification not shown: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The tag and the group a toast travels under: the need, and its
    /// context cut to 64 characters.
    /// </summary>
    private static (string Tag, string Group) Ids(Notice notice) =>
        (notice.Need.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
         notice.Context.Length > 64 ? notice.Context[..64] : notice.Context);

    /// <summary>
    /// Removes the toasts that no longer stay in the fleet's reading —
    /// called on every published state, on the window's queue.
    /// </summary>
    public void Prune(StoreState s)
    {
        if (phase == Phase.Stopped)
            return;

        // A press that arrived before the first reading is decided now.
        if (waiting is { } start && s.Fleet is not null)
        {
            // Waiting is cleared before Pressed, so Pressed can store it again if state() still
            // holds no fleet.
            waiting = null;
            Pressed(start);
        }

        if (shown.Count == 0 || s.Hub is not { } hub || s.Fleet is not { } fleet)
            return;

        // The keys are copied first, because removing from shown while enumerating it would throw.
        foreach (var tag in shown.Keys.Where(tag => !Notifications.Stays(hub, fleet, shown[tag])).ToList())
        {
            var (toast, group) = Ids(shown[tag]);

            shown.Remove(tag);

            // The removal is not awaited. A failed removal leaves the toast, but it is already out
            // of shown.
            _ = AppNotificationManager.Default.RemoveByTagAndGroupAsync(toast, group);
        }
    }

    /// <summary>
    /// Button presses and content clicks. Runs on a notification thread, so
    /// the call is carried onto the window's queue.
    /// </summary>
    private void Invoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args) =>
        UiQueue.Enqueue(ui, () => { if (phase != Phase.Stopped) Pressed(args.Arguments); });

    /// <summary>
    /// The press itself, on the window's queue: the window to the front,
    /// showing the request when the press named one the reading still
    /// holds. A press naming a need waits until the first reading is in.
    /// </summary>
    public void Pressed(IDictionary<string, string> arguments)
    {
        if (phase == Phase.Stopped)
            return;

        // Only the press naming a need waits for the reading: one naming
        // none has nothing for it to decide.
        if (state().Fleet is null && arguments.ContainsKey("need"))
        {
            waiting = arguments;
            Readings.Note("notification pressed: waits for the first reading");

            return;
        }

        long? target = null;

        // NumberStyles.None accepts only digits. A sign, spaces or a missing context leave target
        // null, so the window only comes to the front.
        if (arguments.TryGetValue("need", out var raw)
            && long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var need)
            && arguments.TryGetValue("context", out var context))
        {
            // A press carries only need and context, so the title and body stay empty.
            target = Screens.NoticeTarget(state(), new Notice(context, need, "", ""));
        }

        Readings.Note($"notification pressed: {(target is { } n ? $"Needs you at request {n}" : "the window to the front")}");
        open(target);
    }

    /// <summary>
    /// Renders the app's mark to <c>mark.png</c> in the folder and returns
    /// its path; null when it could not be rendered or written.
    /// </summary>
    public static async Task<string?> MarkFile(FrameworkElement mark, string folder)
    {
        try
        {
            var pixels = new RenderTargetBitmap();

            // The pixel size can differ from 64 × 64, so the encoder takes PixelWidth and
            // PixelHeight as read back.
            await pixels.RenderAsync(mark, 64, 64);

            // These are premultiplied BGRA pixels, which is the layout Png.Encode expects.
            var buffer = await pixels.GetPixelsAsync();

            var path = Path.Combine(folder, "mark.png");

            Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, Png.Encode(buffer.ToArray(), pixels.PixelWidth, pixels.PixelHeight));

            return path;
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Readings.Note($"mark: {ex.Message}");

            return null;
        }
    }

    private enum Phase { New, Registered, NotRegistered, Stopped }
}
