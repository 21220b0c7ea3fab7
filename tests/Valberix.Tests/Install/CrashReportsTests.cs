/*
 * Checks that CrashReports.First runs a part's body, returns its exit code, and keeps a report
 * file only when the body throws. A body that calls TakeBack or returns normally leaves the report
 * store empty. A throwing body instead yields CrashReports.Failure, one report named after the
 * part, and a log line in the install folder; RemoveAll then empties the store.
 */
using Valberix.Install;

namespace Valberix.Tests.Install;

public sealed class CrashReportsTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("valberix-reports-").FullName;

    public void Dispose() => Directory.Delete(temp, recursive: true);

    private string Store => Path.Combine(temp, "reports");

    private InstallFolder Folder => new(Path.Combine(temp, "install"));

    [Fact]
    public void GivesBackTheBodysExitCodeAndKeepsNoReportOfAnOrderlyEnd()
    {
        // The body takes back its own part before returning 3; First still returns 3 and keeps no
        // report.
        Assert.Equal(3, CrashReports.First("setup", () =>
        {
            CrashReports.TakeBack("setup", Store, Folder);
            return 3;
        }, Store, Folder));
        Assert.Equal(0, CrashReports.First("launcher", () => 0, Store, Folder));

        Assert.Empty(Directory.EnumerateFiles(Store));
    }

    [Fact]
    public void ReportsAFailureOfItsPartAndReturnsTheFailureCode()
    {
        int code = CrashReports.First("launcher",
            () => throw new PlatformNotSupportedException("named wait handles"), Store, Folder);

        Assert.Equal(CrashReports.Failure, code);
        // Exactly one file matches the part's name pattern, and it records both the part and the
        // exception's message.
        string report = File.ReadAllText(Assert.Single(Directory.EnumerateFiles(Store, "Valberix.launcher.*.txt")));
        Assert.Contains("part: launcher", report);
        Assert.Contains("named wait handles", report);
        Assert.Contains("launcher: ended with a failure", File.ReadAllText(Folder.LogFile));

        CrashReports.RemoveAll(Store, Folder);
        Assert.Empty(Directory.EnumerateFiles(Store));
    }
}
