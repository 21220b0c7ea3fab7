namespace Valberix.Core;

/// <summary>
/// The words a chat's attachment button speaks — AttachWords.PlusHover, pure and target-neutral
/// so the phone words its own exactly the same way.
/// </summary>
public static class AttachWords
{
    /// <summary>The tooltip of a chat's attach button — "Send a picture, a PDF, a ZIP or a text file with
    /// this message" (ADR-031), or "A message carries at most 4 files" once four are staged (ADR-043).</summary>
    public static string PlusHover(int staged) =>
        staged >= 4
            ? "A message carries at most 4 files"
            : "Send a picture, a PDF, a ZIP or a text file with this message";
}
