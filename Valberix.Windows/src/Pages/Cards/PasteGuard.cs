using System.Runtime.InteropServices;
using Valberix.Core;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Valberix.Windows.Pages.Cards;

/// <summary>
/// The guard at an answer area's paste box (<see cref="KeyCut"/>): it catches
/// a pasted key cut and holds it pending, so nothing is typed into the box; a
/// person saves it with Save key, discards it, or pastes it in anyway as
/// ordinary text.
/// </summary>
internal sealed class PasteGuard
{
    private readonly TextBox box;
    private readonly Func<KeyHoldModel> watch;

    /// <summary>The most characters read from the clipboard for a key cut.</summary>
    private const int MostRead = 100001;

    /// <summary>The pasted cut awaiting its save, or none.</summary>
    public KeyHoldModel Held { get; private set; }

    /// <summary>Holds a cut, or discards it: the box repaints its buttons.</summary>
    public event Action Changed;

    public PasteGuard(TextBox box, Func<KeyHoldModel> watch)
    {
        this.box = box;
        this.watch = watch;
        box.Paste += Pasted;
    }

    /// <summary>
    /// A paste whose clipboard holds a key cut is held instead of typed in;
    /// everything else types in as ordinary text.
    /// </summary>
    private void Pasted(object sender, TextControlPasteEventArgs e)
    {
        // A paste another handler already took is left alone. With no form to hold for, the text
        // is pasted normally.
        if (e.Handled || watch() is not { } form) { return; }
        // Only up to MostRead characters are read to tell a key cut apart.
        if (!KeyCut.Holds(Clipboard(MostRead))) { return; }
        // Marking the paste handled keeps the TextBox from typing the clipboard in.
        e.Handled = true;
        Held = form;
        Changed?.Invoke();
    }

    /// <summary>
    /// Types the clipboard's text in where the caret is, as ordinary text,
    /// and discards what was held. Read live from the clipboard. A line-shaped
    /// box turns every line into a space.
    /// </summary>
    public void PasteAnyway()
    {
        Held = null;
        // Reads the whole clipboard, with no cap. The held cut is cleared even when the clipboard
        // has no text.
        if (Clipboard(int.MaxValue) is { } text) { Insert(box, text); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Saves the clipboard's cut through <paramref name="save"/>: on a taken
    /// save the held cut is spent.
    /// </summary>
    public bool TakeKey(Func<string, bool> save)
    {
        // Reads the clipboard again at save time, so text copied since the paste is what gets
        // saved. A refused save keeps the held cut.
        if (!save(KeyCut.Of(Clipboard(MostRead)))) { return false; }
        Held = null;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Discards a held cut without typing it.</summary>
    public void Drop()
    {
        // Raises no event when nothing was held.
        if (Held is null) { return; }
        Held = null;
        Changed?.Invoke();
    }

    /// <summary>Types <paramref name="text"/> into <paramref name="box"/> at
    /// its caret, the way a standard paste lands. A line-shaped box turns
    /// every line into a space.</summary>
    internal static void Insert(TextBox box, string text)
    {
        // "\r\n" is replaced first, so a Windows line break turns into one space, not two. For
        // example, "a\r\nb" becomes "a b".
        text = box.AcceptsReturn
            ? BoxDraft.Lines(text)
            : text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        // The caret lands after the inserted text. With the caret at 5 and 3 characters inserted,
        // it ends at 8.
        var at = box.SelectionStart;
        box.SelectedText = text;
        box.SelectionStart = at + text.Length;
        box.SelectionLength = 0;
    }

    private const uint UnicodeText = 13;    // CF_UNICODETEXT

    /// <summary>
    /// The clipboard's text read through the Win32 clipboard, at most
    /// <paramref name="most"/> characters, up to the first NUL.
    /// </summary>
    internal static string Clipboard(int most = MostRead)
    {
        // Returns null when the clipboard has no Unicode text, before it is opened.
        if (!IsClipboardFormatAvailable(UnicodeText)) { return null; }
        // Opening can fail while another window holds the clipboard. That reads as no text.
        if (!OpenClipboard(default)) { return null; }
        try
        {
            var memory = GetClipboardData(UnicodeText);
            if (memory == default) { return null; }
            // The lock is undone in the inner finally and the clipboard is closed in the outer
            // one, on every path after each succeeds.
            var text = GlobalLock(memory);
            if (text == default) { return null; }
            try
            {
                // GlobalSize is in bytes and UTF-16 uses 2 bytes per character, so 12 bytes gives
                // 6 characters, terminator included. Capping at most in long before the int cast
                // keeps a large size from overflowing.
                var size = (int)Math.Min((long)(GlobalSize(memory) / 2), most);
                var raw = Marshal.PtrToStringUni(text, size);
                // Drops the terminating NUL and anything after it.
                var nul = raw.IndexOf('\0');
                return nul < 0 ? raw : raw[..nul];
            }
            finally { GlobalUnlock(memory); }
        }
        finally { CloseClipboard(); }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint format);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint GlobalSize(nint memory);
}
