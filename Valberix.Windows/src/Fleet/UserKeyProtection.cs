/*
 * Valberix for Windows — wraps keys under the Windows account.
 *
 * WHAT
 *   The Windows side of IKeyProtection: DPAPI in user scope, so only
 *   this account on this device can unwrap what it wrote.
 *   CurrentUser protection rather than LocalMachine: a second account on
 *   the same device must not be able to open it.
 *
 * NOTES
 *   - entropy is a fixed public purpose string to tell Valberix's
 *     wrapping apart from other DPAPI users', not a secret: anything
 *     able to ask Windows can name it.
 *   - P/Invoke, no NuGet package — DPAPI is in Windows.
 */

using System.Runtime.InteropServices;
using Valberix.Core;

namespace Valberix.Windows.Fleet;

/// <summary>
/// The purpose bytes are the DPAPI entropy, so a blob opens only through an instance built with the
/// same purpose string, and only under the account that wrote it.
/// </summary>
internal sealed class UserKeyProtection : IKeyProtection
{
    /// <summary>
    /// The UTF-8 bytes of the purpose are what Windows checks. Changing its text or encoding leaves
    /// every blob already written unopenable.
    /// </summary>
    public UserKeyProtection(string purpose) => Purpose = System.Text.Encoding.UTF8.GetBytes(purpose);
    public UserKeyProtection() : this(DeviceKey) { }

    /// <summary>Purpose tag for the device key itself; the default.</summary>
    public const string DeviceKey = "Valberix for Windows: device key";

    /// <summary>Purpose tag for the per-device box of secrets. DPAPI's
    /// entropy separates it from the device key's own wrapping.</summary>
    public const string SecretBox = "Valberix for Windows: secret box";

    /// <summary>Public salt, not a secret — anything able to reach this
    /// user's DPAPI store can already call CryptUnprotectData with
    /// whatever entropy it likes. The salt only keeps a blob wrapped
    /// under one purpose from opening under another.</summary>
    private readonly byte[] Purpose;

    public byte[] Protect(byte[] key) => Crypt(key, protect: true);
    public byte[] Unprotect(byte[] stored) => Crypt(stored, protect: false);

    // No prompt may ever be shown.
    private const int UiForbidden = 0x1;

    private byte[] Crypt(byte[] data, bool protect)
    {
        // Both arrays are pinned so the addresses handed to crypt32 cannot move while Windows
        // reads them.
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropy = GCHandle.Alloc(Purpose, GCHandleType.Pinned);
        // This starts with a zero pointer, so the cleanup below wipes and frees only a buffer that
        // the call handed back.
        var outBlob = new Blob();
        try
        {
            var inBlob = new Blob { Size = data.Length, Data = input.AddrOfPinnedObject() };
            var entBlob = new Blob { Size = Purpose.Length, Data = entropy.AddrOfPinnedObject() };
            bool ok = protect
                ? CryptProtectData(ref inBlob, null, ref entBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob);
            // GetLastWin32Error holds the crypt32 error here because the imports set SetLastError.
            if (!ok)
                throw new System.IO.IOException($"Windows could not {(protect ? "protect" : "open")} the device key (error {Marshal.GetLastWin32Error()}).");
            // The result is copied into a managed array because the native buffer is wiped and
            // released below.
            var result = new byte[outBlob.Size];
            Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
            return result;
        }
        finally
        {
            // Wipe the output buffer before freeing it: it may hold the
            // raw key.
            if (outBlob.Data != IntPtr.Zero)
            {
                for (int i = 0; i < outBlob.Size; i++) Marshal.WriteByte(outBlob.Data, i, 0);
                LocalFree(outBlob.Data);
            }
            // Unpinning happens in finally, so a failed call or a throw does not leave either
            // array pinned.
            input.Free();
            entropy.Free();
        }
    }

    /// <summary>
    /// The layout must match the native blob: a 32-bit size followed by a pointer, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description,
        ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description,
        ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
