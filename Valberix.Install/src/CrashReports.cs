using System.Globalization;

namespace Valberix.Install;

/// <summary>
/// The crash reports of a run, one for each part that runs (setup, launcher, app). A run's report is opened when the run
/// begins and goes again when the run ends in order, so what stays in the store is a run that ended with a failure, or one
/// that never got to say how it ended. An unhandled failure is written into the report and into the install folder's log.
/// <code>
/// Valberix.&lt;part&gt;.&lt;utc start&gt;.&lt;process id&gt;.txt   part, folder, program, started; then failed or ended
/// </code>
/// </summary>
public static class CrashReports
{
    /// <summary>The exit code of a run that ended with an unhandled failure: EX_SOFTWARE, beside 75 =
    /// <see cref="OneCopy.HandedOver"/>, so a launcher counts it as a failed start.</summary>
    public const int Failure = 70;

    /// <summary>Windows' store of this user's crash reports: <c>%LOCALAPPDATA%\CrashDumps</c>, where its error reporting
    /// keeps what crashed programs leave.</summary>
    public static string Windows =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");

    /// <summary>This process's run, the same in every report it writes: its start (UTC) and its process id.</summary>
    private static readonly string Run =
        DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture) + "."
        + Environment.ProcessId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Runs a process's whole body under its part's report: an exception that nothing caught is reported and
    /// ends the run with <see cref="Failure"/>. Without <paramref name="store"/> and <paramref name="folder"/> the report
    /// goes to <see cref="Windows"/> and this user's install.</summary>
    /// <returns>The body's exit code, or <see cref="Failure"/>.</returns>
    public static int First(string part, Func<int> body, string? store = null, InstallFolder? folder = null)
    {
        store ??= Windows;
        folder ??= InstallFolder.ForUser();
        Write(store, part, folder, "");
        int code;
        try
        {
            code = body();
        }
        catch (Exception e)
        {
            Fail(store, part, folder, folder.Log, e);
            return Failure;
        }
        Close(store, part, code);
        return code;
    }

    /// <summary>Opens the report of a part whose body is not one call (the app): an exception that nothing caught is
    /// written into it, and the process's end closes it with the exit code.</summary>
    public static void Begin(string part)
    {
        InstallFolder folder = InstallFolder.ForUser();
        Write(Windows, part, folder, "");
        // .NET wraps whatever is thrown in an Exception, so the object is always one.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Fail(Windows, part, folder, folder.Log, (Exception)e.ExceptionObject);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Close(Windows, part, Environment.ExitCode);
    }

    /// <summary>A failure that ends the run: it goes into the part's report and into <paramref name="log"/>, then
    /// <paramref name="end"/> runs (<see cref="End"/> ends the process).</summary>
    public static void Ended(string part, Exception e, Action<string, string> log, Action end)
    {
        Fail(Windows, part, InstallFolder.ForUser(), log, e);
        end();
    }

    /// <summary>Ends the process with <see cref="Failure"/>.</summary>
    public static void End() => Environment.Exit(Failure);

    /// <summary>A failure that came while the run was ending and was dropped: it is logged, and the run goes on to its
    /// end.</summary>
    public static void Dropped(string part, string what, Exception e, Action<string, string> log)
        => log(part, $"{what} failed while the run was ending, and the failure was dropped: {e.GetType().FullName}: {e.Message}");

    /// <summary>An orderly refusal: this run's report of <paramref name="part"/> goes, so the refusal leaves no crash
    /// report, whatever its exit code.</summary>
    public static void TakeBack(string part, string store, InstallFolder folder)
    {
        try
        {
            File.Delete(Report(store, part));
            folder.Log(part, "the refusal is orderly: this run leaves no crash report");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            folder.Log(part, $"this run's crash report could not be taken back: {e.Message}");
        }
    }

    /// <summary>Removes every report in <paramref name="store"/> that names <paramref name="folder"/>; reports of other
    /// installs and other programs' files stay.</summary>
    public static void RemoveAll(string store, InstallFolder folder)
    {
        if (!Directory.Exists(store)) return;
        foreach (string report in Directory.EnumerateFiles(store, "Valberix.*.txt"))
        {
            try
            {
                // The folder line is the report's third line; only the head is read.
                if (File.ReadLines(report).Take(3).Contains("folder: " + folder.Root, StringComparer.OrdinalIgnoreCase))
                    File.Delete(report);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A report in use or denied stays.
            }
        }
    }

    private static string Report(string store, string part) => Path.Combine(store, $"Valberix.{part}.{Run}.txt");

    /// <summary>Adds <paramref name="text"/> to this run's report of <paramref name="part"/>, which begins with its head
    /// when it is new. A store that cannot be written leaves no report: reporting never throws.</summary>
    private static string? Write(string store, string part, InstallFolder folder, string text)
    {
        string report = Report(store, part);
        try
        {
            Directory.CreateDirectory(store);
            string head = File.Exists(report) ? "" :
                "Valberix crash report\n"
                + $"part: {part}\n"
                + $"folder: {folder.Root}\n"
                + $"program: {Environment.ProcessPath}\n"
                + $"started: {Now()}\n";
            File.AppendAllText(report, head + text);
            return report;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Fail(string store, string part, InstallFolder folder, Action<string, string> log, Exception e)
    {
        string? report = Write(store, part, folder, $"failed: {Now()}\n{e}\n");
        log(part, $"ended with a failure that nothing caught: {e.GetType().FullName}: {e.Message}"
            + (report is null ? "; no crash report could be written" : "; its crash report is " + report));
    }

    /// <summary>A run that ended in order (0, or 75 when it handed its start over) takes its report away; any other exit
    /// code is written into it, unless the report was taken back.</summary>
    private static void Close(string store, string part, int code)
    {
        string report = Report(store, part);
        try
        {
            if (code is 0 or OneCopy.HandedOver)
                File.Delete(report);
            else if (File.Exists(report))
                File.AppendAllText(report, $"ended: {Now()} with exit code {code.ToString(CultureInfo.InvariantCulture)}\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The report stays as it is.
        }
    }

    private static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
