namespace Valberix.Setup.Install;

/// <summary>
///     One step of an install, named in plain language: a Title, a Says line and the Action to run.
/// </summary>
public sealed record InstallStep(string Id, string Title, string Says, StepAction Action);
