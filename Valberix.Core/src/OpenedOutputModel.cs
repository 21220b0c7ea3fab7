namespace Valberix.Core;

/// <summary>
/// The file the user asked to view: either a picture or the file as text.
/// </summary>
public sealed record OpenedOutputModel()
{
    /// <summary>
    /// Where the file is on disk, over the file.
    /// </summary>
    public string Path { get; init; } = "";

    /// <summary>
    /// The command that returns to the outputs list.
    /// </summary>
    public string CloseWords => "Close";

    /// <summary>
    /// What the file says; empty when it is a picture.
    /// </summary>
    public string Text { get; init; } = "";

    /// <summary>
    /// True when the file is text and says nothing.
    /// </summary>
    public bool EmptyText { get; init; }

    /// <summary>
    /// What an empty text file is shown as.
    /// </summary>
    public string EmptyWords => "Empty text file";

    /// <summary>
    /// The height Text takes.
    /// </summary>
    public double TextHeight { get; init; }

    /// <summary>
    /// The picture bytes; empty unless the file is an image.
    /// </summary>
    public byte[] Picture { get; init; } = System.Array.Empty<byte>();

    /// <summary>
    /// The picture's width in pixels; 0 unless the file is an image.
    /// </summary>
    public int Width { get; init; }

    /// <summary>
    /// The picture's height in pixels; 0 unless the file is an image.
    /// </summary>
    public int Height { get; init; }

    /// <summary>
    /// The tallest the picture is shown.
    /// </summary>
    public double PictureMaxHeight => 340;

    /// <summary>
    /// The most pixels either side of the thumbnail is given.
    /// </summary>
    public int ThumbnailMost => 2048;

    /// <summary>
    /// The name shown over the picture.
    /// </summary>
    public string PictureName { get; init; } = "";

    /// <summary>
    /// The download command under the picture.
    /// </summary>
    public string Download { get; init; } = "";

    /// <summary>
    /// Facts about the file, one row each.
    /// </summary>
    public ValueList<Fact> Facts { get; init; } = ValueList<Fact>.Empty;
}
