namespace Valberix.Core;

/// <summary>
/// One file in the outputs list, with the name its View command is shown with
/// and whether that command is offered.
/// </summary>
public sealed record OutputFileRow(ArtifactFile File, bool IsImage, string ViewName, bool Enabled)
{
    /// <summary>
    /// The path of the file.
    /// </summary>
    public string Path => File.Path;

    /// <summary>
    /// The command that views the file.
    /// </summary>
    public string ViewWords => "View";
}
