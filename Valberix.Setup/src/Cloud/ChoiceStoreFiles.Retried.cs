using Valberix.Setup.RootJobs;

namespace Valberix.Setup.Cloud;

internal static partial class ChoiceStoreFiles
{
    /// <summary>
    /// Runs a read or a write of the file up to <see cref="Tries"/> times, <see cref="RetryWait"/> apart, while it fails
    /// for a passing reason (the file held open by another program); the last failure is thrown.
    /// </summary>
    private static T Retried<T>(Func<T> work) => RecordFiles.Retried(work, Tries, RetryWait);
}

