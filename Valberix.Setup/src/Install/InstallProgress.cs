namespace Valberix.Setup.Install;

/// <param name="Step">The step the installer is on. Empty until the first step says it.</param>
/// <param name="Title">What the current step says it is doing, in its own words. Empty until the first step says it.</param>
/// <param name="Lines">The lines the installer has printed so far, oldest first.</param>
/// <param name="Detail">The most recent detail the installer printed.</param>
/// <param name="Unreachable">
/// The installer's progress stream ended while it was still being read. The other values
/// still hold the last saying read.
/// </param>
public sealed record InstallProgress( string Step ,
                                       string Title ,
                                       string Says ,
                                       ProgressState State ,
                                       IReadOnlyList<string>? Lines = null ,
                                       string?    Detail    = null ,
                                       bool       Unreachable = false ) { public IReadOnlyList<string> Lines { get; init; } = Lines ?? []; }
