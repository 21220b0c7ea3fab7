namespace Valberix.Core;

/// <summary>
/// A queued command's name — what its wire action (ADR-045) says the moment a person sends it,
/// shared by both targets so the phone and Windows speak the same words.
/// </summary>
public static class CommandWords
{
    /// <summary>A queued command's name — what its wire action says the moment it is sent.</summary>
    public static string Name(OwnerCommand command, string? title) =>
        (command.Kind, command.Action, title) switch
        {
            ("steer", _, null) => "Guide the task",
            ("steer", _, { } t) => $"Guide “{t}”",
            ("need_clarify", _, null) => "Ask about a request",
            ("need_clarify", _, { } t) => $"Ask about “{t}”",
            ("control", TaskControl.Pause, null) => "Pause the task",
            ("control", TaskControl.Pause, { } t) => $"Pause “{t}”",
            ("control", TaskControl.Stop, null) => "Stop the task",
            ("control", TaskControl.Stop, { } t) => $"Stop “{t}”",
            ("control", TaskControl.Resume, null) => "Resume the task",
            ("control", TaskControl.Resume, { } t) => $"Resume “{t}”",
            (_, _, null) => "Resume Check the task",
            (_, _, { } t) => $"Resume Check “{t}”",
        };
}
