/*
 * Checks which build the launcher tries. A staged next build goes before current unless the app
 * already runs, its app file is missing, or it was marked failed. MarkFailed clears the staged
 * build and writes its number to the failed file, so a re-staged 42 is skipped and launch falls
 * back to current 41.
 */
using Valberix.Install;

namespace Valberix.Tests.Install;

public sealed class LaunchPlanTests : IDisposable
{
    private readonly InstallFolder folder = new(Directory.CreateTempSubdirectory("valberix-install-").FullName);

    public void Dispose() => Directory.Delete(folder.Root, recursive: true);

    /// <summary>
    /// A build counts as present once its folder and an empty app file exist.
    /// </summary>
    private void Build(long build)
    {
        Directory.CreateDirectory(folder.BuildFolder(build));
        File.WriteAllText(folder.AppOf(build), "");
    }

    [Fact]
    public void StagedBuildIsTriedBeforeCurrentAndAFailedOneNeverAgain()
    {
        Build(41);
        Build(42);
        folder.SetCurrent(41);
        folder.SetNext(42);

        Assert.Equal(42, LaunchPlan.TriesNext(folder, appRuns: false));
        // With the app running there is nothing to try, though PassesTo still names the staged 42.
        Assert.Null(LaunchPlan.TriesNext(folder, appRuns: true));
        Assert.Equal(42, LaunchPlan.PassesTo(folder));

        folder.MarkFailed(42);
        Assert.Null(folder.Next);
        folder.SetNext(42);

        Assert.Null(LaunchPlan.TriesNext(folder, appRuns: false));
        Assert.Equal(41, LaunchPlan.PassesTo(folder));
        Assert.Equal("42\n", File.ReadAllText(Path.Combine(folder.Root, "failed")));
    }

    [Fact]
    public void StagedBuildWhoseAppIsMissingIsNotTried()
    {
        Build(41);
        folder.SetCurrent(41);
        folder.SetNext(43);

        Assert.Null(LaunchPlan.TriesNext(folder, appRuns: false));
        Assert.Equal(41, LaunchPlan.PassesTo(folder));
    }
}
