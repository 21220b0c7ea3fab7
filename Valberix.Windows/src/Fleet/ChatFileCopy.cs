using System.Diagnostics;
using Valberix.Core;

namespace Valberix.Windows.Fleet;

/// <summary>
/// Opens a chat's file: its bytes are written under the app's downloads folder, in a folder of its
/// own under the file's own name, and Windows opens that copy with the program it chooses.
/// </summary>
internal static class ChatFileCopy
{
    public static void Open(MessageAttachment file, byte[] bytes)
    {
        var name = Path.GetFileName(file.Name ?? "");
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        if (name.Trim('.', ' ').Length == 0) name = "file";
        var folder = Path.Combine(AppFolders.Downloads, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        using var opened = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
