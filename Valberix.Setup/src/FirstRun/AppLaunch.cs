namespace Valberix.Setup.FirstRun;

/// <summary>An id for this launch of the app.</summary>
public static class AppLaunch {
    /// <summary>
    /// This is set once per process, so every instance that defaults to it shares one launch id.
    /// </summary>
    public static readonly string Id = System.Guid.NewGuid().ToString("D");
}
