using Valberix.Windows.Fleet;
using W = global::Windows.ApplicationModel.DataTransfer;

namespace Valberix.Windows.Pages;

/// <summary>
/// Text written to the Windows clipboard through the clipboard guard.
/// </summary>
internal static class ClipboardText
{
    /// <summary>
    /// Copies the text. With <c>once</c> the copy is neither kept in clipboard
    /// history nor roamed to other devices.
    /// </summary>
    public static bool Copy(string text, bool once = false) => ClipboardGuard.Write(() =>
    {
        var package = new W.DataPackage();
        package.SetText(text);
        if (once)
        {
            // Only this branch reports whether Windows took the content. The plain copy below
            // always reports true.
            return W.Clipboard.SetContentWithOptions(package,
                new W.ClipboardContentOptions { IsAllowedInHistory = false, IsRoamable = false });
        }
        W.Clipboard.SetContent(package);
        return true;
    });
}
