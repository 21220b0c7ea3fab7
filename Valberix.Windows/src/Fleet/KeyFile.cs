/*
 * Reads a chosen key file and runs the shell's file-open dialog to choose it, and builds the
 * owner's secret forms and key grants. Read caps what it returns at 64 KiB and zeroes its own
 * buffer, while PickAsync runs Pick on a fresh STA thread and hands its path back as a task. Pick
 * starts the dialog in the user's .ssh folder when there is one. StoreKeyForms signs forms and
 * grants with a per-fleet owner key that it caches until Dispose clears the cache and disposes the
 * keys.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Valberix.Core;

namespace Valberix.Windows.Fleet;

// Choosing a raw key file from the system's own dialog.
internal static class KeyFile
{
    // a file's bytes (at most the limit) and its file name, or null when it cannot be read.
    public static (byte[] Bytes, string Name)? Read(string path)
    {
        const int limit = 65536;

        // One byte more than the limit is allocated, so the loop can read past the cap, while the
        // copy below still keeps at most the limit: a 100000-byte file reads 65537 bytes and
        // returns 65536.
        var bytes = new byte[limit + 1];
        try
        {
            var read = 0;
            // A buffer size of 1 turns off FileStream's own buffering, so the file's bytes land
            // only in the array that the finally block zeroes.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.Read, bufferSize: 1, FileOptions.None))
            {
                // The loop stops when the array is full or a read returns 0 at end of file; an
                // empty file gives a zero-length array.
                while (read < bytes.Length && stream.Read(bytes, read, bytes.Length - read) is var count && count > 0)
                {
                    read += count;
                }
            }

            // ToArray makes a separate copy, so zeroing the read buffer afterwards leaves the
            // returned bytes intact.
            return (bytes.AsSpan(0, Math.Min(read, limit)).ToArray(), Path.GetFileName(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            // the read buffer is scrubbed once the copy is made.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    // the folder the dialog should open in: the user's .ssh folder, when it exists.
    public static string? StartFolder()
    {
        // GetFolderPath gives an empty string when the profile folder cannot be found, and then no
        // start folder is offered.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length == 0) return null;
        var folder = Path.Combine(profile, ".ssh");
        return Directory.Exists(folder) ? folder : null;
    }

    // the dialog runs on its own STA thread.
    public static Task<string?> PickAsync(nint window, string title)
    {
        var done = new TaskCompletionSource<string?>();
        // A background thread does not keep the process alive if the dialog is still open at exit,
        // and any exception from Pick reaches the caller through the task.
        var thread = new Thread(() =>
        {
            try { done.SetResult(Pick(window, title)); }
            catch (Exception e) { done.SetException(e); }
        }) { IsBackground = true, Name = "key picker" };
        // The shell's dialog objects need a single-threaded apartment, and the apartment state has
        // to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    public static string? Pick(nint window, string title)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.GetOptions(out var current);
            // The current options are read first and new flags are ORed in, so the dialog's
            // defaults stay in place.
            dialog.SetOptions(current | Fos.ForceFileSystem | Fos.FileMustExist | Fos.PathMustExist |
                              Fos.ForceShowHidden | Fos.DontAddToRecent | Fos.NoChangeDir);

            dialog.SetTitle(title);
            var folder = StartFolder();
            // A result of 0 is S_OK; if the folder cannot be turned into a shell item, the dialog
            // opens where it would by default.
            if (folder is not null && SHCreateItemFromParsingName(folder, 0, typeof(IShellItem).GUID, out var item) == 0)
            {
                dialog.SetFolder(item);
                Marshal.ReleaseComObject(item);
            }

            // Show keeps its HRESULT instead of throwing, so a cancel or any other nonzero result
            // returns null here without reaching the catch.
            if (dialog.Show(window) != 0) // a cancel is 0x800704C7 (HRESULT_FROM_WIN32(ERROR_CANCELLED)).
            {
                return null;
            }

            dialog.GetResult(out var chosen);
            try
            {
                // The display name is unmanaged memory owned by the caller; it is copied into a
                // managed string and then freed, even if the copy throws.
                chosen.GetDisplayName(SigdnFileSysPath, out var pathPointer);
                try { return Marshal.PtrToStringUni(pathPointer); }
                finally { Marshal.FreeCoTaskMem(pathPointer); }
            }
            finally
            {
                Marshal.ReleaseComObject(chosen);
            }
        }
        catch (COMException) // the dialog unavailable or failed: nothing was chosen.
        {
            // Every dialog method except Show throws COMException on a failing HRESULT, and any
            // such failure ends as no choice.
            return null;
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    private const uint SigdnFileSysPath = 0x80058000;

    // the FILEOPENDIALOGOPTIONS flags used here.
    [Flags]
    private enum Fos : uint
    {
        NoChangeDir = 0x00000008, ForceFileSystem = 0x00000040, PathMustExist = 0x00000800,
        FileMustExist = 0x00001000, DontAddToRecent = 0x02000000, ForceShowHidden = 0x10000000,
    }

    // Declared in full: COM interface methods must stay positionally exact.
#pragma warning disable CA1401

    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// Marked PreserveSig so that Show, alone among these methods, returns its HRESULT to the
        /// caller.
        /// </summary>
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint count, nint types);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(Fos options);
        void GetOptions(out Fos options);
        void SetDefaultFolder([MarshalAs(UnmanagedType.Interface)] IShellItem folder);
        void SetFolder([MarshalAs(UnmanagedType.Interface)] IShellItem folder);
        void GetFolder([MarshalAs(UnmanagedType.Interface)] out IShellItem folder);
        void GetCurrentSelection([MarshalAs(UnmanagedType.Interface)] out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out nint name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult([MarshalAs(UnmanagedType.Interface)] out IShellItem item);
        void AddPlace([MarshalAs(UnmanagedType.Interface)] IShellItem item, int placement);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid([MarshalAs(UnmanagedType.LPStruct)] Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        void GetResults(out nint items);
        void GetSelectedItems(out nint items);
    }

    // the shell item; SIGDN_FILESYSPATH gives its file system path.
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid handler,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out nint value);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint sigdn, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
#pragma warning restore CA1401

    // CLSID_FileOpenDialog.
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialog;

#pragma warning disable SYSLIB1054, CA2101
    [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);
#pragma warning restore SYSLIB1054, CA2101
}

// The vault pins file and the grant clock file, both in the setup folder.
internal static class VaultFiles
{
    public static string Pins => Path.Combine(AppFolders.Setup, "vault-pins.json");
    public static string Clock => Path.Combine(AppFolders.Setup, "grant-clock.json");
}

// The secret forms the window builds over the owner's held key, and the shelf and drafts that go with them.
internal sealed class StoreKeyForms(OwnerStore store, ISecretBox? box) : IKeyForms, IDisposable
{
    private OwnerStore store = store;

    public Valberix.Owner.Vault.KeyFormShelf Shelf { get; } = new();
    public Valberix.Owner.Vault.KeyClarifyDrafts Drafts { get; } = new();
    /// <summary>
    /// Without a secret box there are no owner keys, so OwnerKey finds nothing and signing gets
    /// null.
    /// </summary>
    private readonly OwnerKeys? keys = box is null ? null : new OwnerKeys(box, "Microsoft Platform Crypto Provider");
    private readonly Dictionary<string, Valberix.Core.IOwnerKey> held = new(StringComparer.Ordinal);
    private readonly Valberix.Owner.Vault.CentralVaultPinsFile pins = new(VaultFiles.Pins);
    private readonly Valberix.Owner.Vault.GrantClockFile clock = new(VaultFiles.Clock);

    public Valberix.Owner.Vault.SecretForm? Make(Valberix.Owner.Vault.SecretPreset preset)
    {
        // The form is only built when the fleet's UI features offer it; with no fleet state, an
        // empty feature list is checked.
        if (!Valberix.Owner.Vault.SecretForm.IsOffered(store.State.Fleet?.UiFeatures ?? Array.Empty<string>())) return null;
        var calls = Valberix.Owner.Vault.VaultCalls.Of(store);
        return new Valberix.Owner.Vault.SecretForm(preset, calls, pins,
            new Valberix.Owner.Vault.VaultSigning(calls, OwnerKey, clock), looksLikeKey: Valberix.Core.KeyInText.Contains,
            label: (string name) => store.State.Names.Label(name), say: store.SayAsync);
    }

    // grants an agent read access to a model account, signed with the owner key.
    public Task<bool> GrantReadAsync(Valberix.Owner.Reads.ModelAccount account, string agent, CancellationToken cancel = default)
    {
        var calls = Valberix.Owner.Vault.VaultCalls.Of(store).Held();
        return Valberix.Owner.Vault.ModelKeyGrant.GiveAsync(calls,
            new Valberix.Owner.Vault.VaultSigning(calls, OwnerKey, clock),
            account, agent, store.State.Names.Label(agent), cancel);
    }

    // the fleet's owner key, held once found; a missing key is looked up again next time.
    private Valberix.Core.IOwnerKey? OwnerKey(string fleet)
    {
        // Lookups from several threads share one cache, and the lock also covers Dispose clearing
        // it.
        lock (held)
        {
            // A key found once for a fleet is reused on later calls until Dispose.
            if (held.TryGetValue(fleet, out var reused)) return reused;
            try
            {
                // Only a key in the Held state with a non-null Key is cached; any other state
                // returns null and is looked up again on the next call.
                if (keys?.Key(fleet) is { State: OwnerKeyState.Held, Key: { } found })
                {
                    held[fleet] = found;
                    return found;
                }
            }
            catch (ArgumentException)
            {
                // an unusable key is treated as no key.
            }

            return null;
        }
    }

    public void Dispose()
    {
        // The shelf is emptied first; each cached key that is IDisposable is then disposed and the
        // cache cleared, so a later OwnerKey call looks the key up afresh.
        Shelf.Empty();
        lock (held)
        {
            foreach (var key in held.Values) (key as IDisposable)?.Dispose();
            held.Clear();
        }
    }

}
