using System.Runtime.InteropServices;

namespace Valberix.Windows.Fleet;

/// <summary>
/// A write to the Windows clipboard, which another program may hold open at that moment: the write
/// is tried again a few times, and a clipboard that stays held reads as not written.
/// </summary>
internal static class ClipboardGuard
{
    const int Tries = 3;

    public static bool Write(Func<bool> write)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return write(); }
            catch (COMException) when (attempt < Tries) { Thread.Sleep(50); }
            catch (COMException) { return false; }
        }
    }
}
