/*
 * Reads test settings from environment variables or from a testing.command file beside the app,
 * and appends timing readings to the log file named by VALBERIX_TIMING_LOG. Readings hooks
 * CompositionTarget.Rendering once to time the first frame, or the time from a change to the frame
 * that shows it. On request it also starts one-shot five-second timers that either sleep the UI
 * thread or scroll a ScrollViewer upward while recording frame intervals. Every reading goes
 * through Write, which does nothing without a log path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows;

public static class Proofs
{
    public const bool On = false;

    // An environment variable, or failing that its line in testing.command beside the app.
    public static string Variable(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        // An empty variable counts as unset and falls back to the file; null means neither source
        // has the name.
        return string.IsNullOrEmpty(value) ? FromFile(name) : value;
    }

    private static string? FromFile(string name)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "testing.command");
        if (!File.Exists(path)) return null;
        foreach (string line in File.ReadAllLines(path))
        {
            // Each line is a name, a space and a value, and the first exact name match wins. For
            // example, `VALBERIX_READING "long-chat"` yields long-chat. A line with no space is
            // skipped.
            int split = line.IndexOf(' ');
            if (split < 0 || line[..split] != name) continue;
            string value = line[(split + 1)..].TrimStart();
            // One pair of surrounding quotes is removed only when both ends are quotes, so a lone
            // `"` stays as it is.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
            return value;
        }
        return null;
    }
}

// VALBERIX_TIMING_LOG names the file the readings are written to.
public static class Readings
{
    /// <summary>
    /// This is read once, when Readings is first used, so later changes are not seen. Null turns
    /// off every reading that checks it.
    /// </summary>
    private static readonly string? Log = Proofs.Variable("VALBERIX_TIMING_LOG");

    // Time from the process's own start to the first frame rendered.
    public static void FirstFrame()
    {
        if (Log == null) return;
        CompositionTarget.Rendering += Done;

        void Done(object? sender, object? e)
        {
            // The handler removes itself on its first call, so only one frame is timed.
            CompositionTarget.Rendering -= Done;
            // The process start time is converted to UTC so it can be subtracted from UtcNow.
            DateTime started = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
            Write($"first-page {(DateTime.UtcNow - started).TotalMilliseconds:F0}");
        }
    }

    // Time from arrived (a Stopwatch timestamp) to the next frame, with what was shown.
    public static void ChangeShown(long arrived, Func<string> shown)
    {
        if (Log == null) return;
        CompositionTarget.Rendering += Done;

        void Done(object? sender, object? e)
        {
            CompositionTarget.Rendering -= Done;
            // shown is called only when the frame arrives, so its text describes the screen at
            // that moment.
            Write($"change-to-frame {Stopwatch.GetElapsedTime(arrived).TotalMilliseconds:F1} {shown()}");
        }
    }

    public static void BlockTheUiThread(Microsoft.UI.Dispatching.DispatcherQueue queue)
    {
        // Unlike the other readings, this one runs even without a log path; only the Write inside
        // it is skipped.
        if (Proofs.Variable("VALBERIX_READING") != "block-ui") return;
        var timer = queue.CreateTimer();
        blockTimer = timer;
        timer.Interval = TimeSpan.FromSeconds(5);
        timer.IsRepeating = false;
        // After five seconds, this writes the line and then sleeps 4000 ms on the thread the queue
        // runs on.
        Valberix.Windows.UiQueue.OnTick(timer, () => { Write("ui-thread-blocked 4000"); Thread.Sleep(4000); });
        timer.Start();
    }

    private static bool scrolled;
    private static Microsoft.UI.Dispatching.DispatcherQueueTimer? scrollTimer;
    private static Microsoft.UI.Dispatching.DispatcherQueueTimer? blockTimer;

    public static void ScrollWhenAsked(ScrollViewer scroll)
    {
        // scrolled limits this reading to one run per process.
        if (Log == null || scrolled || Proofs.Variable("VALBERIX_READING") != "long-chat") return;
        scrolled = true;
        var timer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        scrollTimer = timer;
        timer.Interval = TimeSpan.FromSeconds(5);
        timer.IsRepeating = false;
        Valberix.Windows.UiQueue.OnTick(timer, () =>
        {
            var rest = new List<double>();
            var intervals = new List<double>();
            var longFrames = new List<string>();
            TimeSpan? last = null;
            Stopwatch? clock = null;
            int realized = 0, made = 0, collections = 0;
            CompositionTarget.Rendering += OnFrame;

            void OnFrame(object? sender, object e)
            {
                TimeSpan rendered = ((RenderingEventArgs)e).RenderingTime;
                // The interval is null on the first frame and whenever RenderingTime does not
                // advance, so such frames are kept out of every statistic.
                double? interval = last == null || rendered <= last ? null : (rendered - last.Value).TotalMilliseconds;
                last = rendered;
                if (clock == null)
                {
                    if (interval is double r) rest.Add(r);
                    // Until 120 resting intervals are collected, the return skips the scroll step
                    // below, so the page stays still while the baseline is measured.
                    if (rest.Count < 120) return;
                    clock = Stopwatch.StartNew();
                    Write(string.Create(CultureInfo.InvariantCulture, $"scroll-start offset {scroll.VerticalOffset:F0} extent {scroll.ExtentHeight:F0} viewport {scroll.ViewportHeight:F0}, frame interval at rest (median of 120) {Median(rest):F1} ms"));
                }
                else if (interval is double v)
                {
                    intervals.Add(v);
                    int collectedNow = GC.CollectionCount(0) + GC.CollectionCount(1) + GC.CollectionCount(2);
                    // A frame is long when it exceeds twice the resting median; for example, a
                    // median of 16.7 gives 33.4 ms. The counters are differences since the
                    // previous measured frame, and the first one is counted from zero.
                    if (v > 2 * Median(rest)) longFrames.Add(string.Create(CultureInfo.InvariantCulture, $"{v:F1} ms ({Valberix.Windows.Pages.RowFactory.Realized - realized} rows came, {Valberix.Windows.Pages.RowFactory.Made - made} views made, {collectedNow - collections} collections)"));
                    realized = Valberix.Windows.Pages.RowFactory.Realized;
                    made = Valberix.Windows.Pages.RowFactory.Made;
                    collections = collectedNow;
                }

                // The view moves up 64 pixels per frame without animation, clamped at 0. Once the
                // offset is at most 0.5, the run finishes.
                if (scroll.VerticalOffset > 0.5) scroll.ChangeView(null, Math.Max(0, scroll.VerticalOffset - 64), null, disableAnimation: true);
                else
                {
                    CompositionTarget.Rendering -= OnFrame;
                    var durations = intervals.ToArray();
                    Array.Sort(durations);
                    // The p99 index truncates, so it stays in range. For example, 250 frames gives
                    // 247.5, which becomes 247.
                    double at = Median(rest), median = durations.Length == 0 ? 0 : durations[durations.Length / 2], p99 = durations.Length == 0 ? 0 : durations[(int)(durations.Length * 0.99)], longest = durations.Length == 0 ? 0 : durations[^1];
                    Write(string.Create(CultureInfo.InvariantCulture, $"scroll-end {clock.Elapsed.TotalSeconds:F1} s, {durations.Length} frames, median {median:F1} ms, p99 {p99:F1} ms, max {longest:F1} ms, {longFrames.Count} longer than twice the interval at rest ({2 * at:F1} ms), {Valberix.Windows.Pages.RowFactory.Realized} rows came into view, {Valberix.Windows.Pages.RowFactory.Made} views made, extent {scroll.ExtentHeight:F0}"));
                    foreach (string long_ in longFrames) Write("scroll-long " + long_);
                    // The raw intervals are written in arrival order, unsorted.
                    Write("scroll-intervals " + string.Join(' ', intervals.ConvertAll(v => v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture))));
                }
            }
        });
        timer.Start();
    }

    public static void Note(string line) => Write(line);

    // A line that cannot be written is dropped.
    private static void Write(string line)
    {
        if (Log == null) return;
        try { File.AppendAllText(Log, line + Environment.NewLine); }
        catch (IOException) { }
    }

    internal static double Median(List<double> values)
    {
        var durations = values.ToArray();
        Array.Sort(durations);
        // An even count takes the upper middle value: {1,2,3,4} gives index 2, which is 3. An
        // empty list gives 0.
        return durations.Length == 0 ? 0 : durations[durations.Length / 2];
    }
}
