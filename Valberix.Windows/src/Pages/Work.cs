using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Valberix.Core;
using Valberix.Remote;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Windows.Storage.Pickers;

namespace Valberix.Windows.Pages;

// Picking files as plain bytes, opening an attachment, and decoding bytes into a picture.
internal static class Files
{
    // `*` is the only filter, so a file of any kind can be picked.
    public static async Task<List<(string Name, byte[] Bytes, string? Type)>?> Pick(nint window)
    {
        var picker = new FileOpenPicker();
        // In a desktop app the picker has to be tied to the window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, window);
        // The picker needs at least one filter before it will open.
        picker.FileTypeFilter.Add("*");
        var chosen = await picker.PickMultipleFilesAsync();
        // A cancelled pick gives no files, so the result is an empty list, not null.
        var files = new List<(string, byte[], string?)>();
        foreach (var picked in chosen)
        {
            var buffer = await global::Windows.Storage.FileIO.ReadBufferAsync(picked);
            // The array is sized to the buffer, so the read fills it exactly and the whole file
            // sits in memory.
            var bytes = new byte[buffer.Length];
            using (var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(buffer)) reader.ReadBytes(bytes);
            // An empty content type is passed on as null.
            files.Add((picked.Name, bytes, string.IsNullOrEmpty(picked.ContentType) ? null : picked.ContentType));
        }
        return files;
    }

    public static void Open(MessageAttachment file, byte[] bytes) => ChatFileCopy.Open(file, bytes);

    // WinUI paints from a stream it does not keep, so the bytes are decoded where they arrive and the picture
    // outlives them.
    public static async Task<ImageSource?> Picture(byte[] bytes)
    {
        // No bytes give no picture instead of a failed decode.
        if (bytes.Length == 0) return null;
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        await image.SetSourceAsync(stream.AsRandomAccessStream());
        return image;
    }
}

// The pictures one page's bubbles show, loaded through the source and asked for by the file a bubble brought.
// `redraw` runs when a picture has answered.
internal sealed class PictureReads
{
    private readonly IFleetSource source;
    private readonly PictureLoads<ImageSource> loads;

    public PictureReads(IFleetSource source, Action redraw)
    {
        this.source = source;
        loads = new PictureLoads<ImageSource>(source.FileAsync, Files.Picture, redraw);
    }

    public void Keep(StoreState state) =>
        loads.Generation(state.Hub is null ? null : state.Hub + " " + state.Fleet?.Db);

    public ImageSource? Of(MessageAttachment file) => loads.Of(file);

    public FileTile Mark(FileTile tile) => loads.Mark(tile);

    public OptionsModel Mark(OptionsModel options) => loads.Mark(options);

    public async void Open(FileTile tile)
    {
        try
        {
            var file = tile.File;
            Files.Open(file, await source.FileAsync(tile.File));
        }
        catch (Exception ex) when (ex is HubException or AttachmentException or
            IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // A file that would not come, or open, is noted and the rest of the page still works.
            Readings.Note("open file: " + ex.Message);
        }
    }

    // A picture that stayed grey is asked for again.
    public void Again(FileTile tile) => loads.Again(tile.File);
}
