namespace Valberix.Setup.Install;

/// <summary>
///     A system to install, with its id, version and name.
/// </summary>
public sealed record InstallSystem(string Id, string Version, string Name);
