namespace Valberix.Setup.FirstRun;

// A screen is a title, what it is about, and a few things to pick between.
public sealed record SetupControl(SetupControlKind Kind, string Words, string Id,
    string? Line = null, bool Marked = false, IReadOnlyList<string>? Lines = null);

/// <summary>
/// Detail, Warning and Progress may be null on screens that have none.
/// </summary>
public sealed record SetupScreen(string Name, string Title, bool Waits, string? Detail,
    IReadOnlyList<SetupControl> Controls, string? Warning = null, bool Back = false,
    SetupProgress? Progress = null);
