using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Valberix.Install;

/// <summary>
/// What Windows shows of an install, all of it this user's own, so no step asks for an administrator: the Start menu
/// shortcut to the launcher, the entry of Windows' list of installed apps (<c>HKCU\...\Uninstall\Valberix</c>), and the
/// app's id, under which the taskbar groups its window and its notifications are registered.
/// </summary>
public static class WindowsEntries
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Valberix";

    /// <summary>The app's id; its notifications' registration lies under <see cref="AppIdKey"/>.</summary>
    private const string AppId = "Valberix.Valberix";

    private const string AppIdKey = @"Software\Classes\AppUserModelId\" + AppId;

    /// <summary>The shortcut in this user's Start menu.</summary>
    public static string StartMenuEntry =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Valberix.lnk");

    /// <summary>Lets a started process bring its window to the front. False with Windows' error when it refuses.</summary>
    public static bool LetComeToFront(int pid, out int error)
    {
        bool allowed = AllowSetForegroundWindow(pid);
        error = allowed ? 0 : Marshal.GetLastPInvokeError();
        return allowed;
    }

    /// <summary>Whether the uninstall entry names <paramref name="folder"/> as its install. Off Windows there is no such
    /// entry.</summary>
    public static bool UninstallEntryIsOurs(InstallFolder folder)
    {
        if (!OperatingSystem.IsWindows()) return false;
        using RegistryKey? entry = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // Read as an InstallFolder, so another spelling of the same root matches.
        return entry?.GetValue("InstallLocation") is string named && named.Length > 0
            && new InstallFolder(named).Root.Equals(folder.Root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Removes the Start menu shortcut, the uninstall entry when it names <paramref name="folder"/>, and the
    /// app's notification registration with the program it starts. Off Windows there are none.</summary>
    public static void Remove(InstallFolder folder)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Deleting a shortcut that is not there is no error.
        File.Delete(StartMenuEntry);
        if (UninstallEntryIsOurs(folder))
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        using (RegistryKey? app = Registry.CurrentUser.OpenSubKey(AppIdKey))
        {
            if (app?.GetValue("CustomActivator") is string activator)
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\" + activator, throwOnMissingSubKey: false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(AppIdKey, throwOnMissingSubKey: false);
    }

    /// <summary>Writes the Start menu shortcut to the launcher, which starts in the install's root.</summary>
    [SupportedOSPlatform("windows")]
    public static void WriteStartMenuEntry(InstallFolder folder)
    {
        IShellLinkW link = (IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLink, throwOnError: true)!)!;
        try
        {
            link.SetPath(folder.Launcher);
            link.SetWorkingDirectory(folder.Root);
            link.SetIconLocation(folder.Launcher, 0);
            link.SetDescription("Valberix");
            Directory.CreateDirectory(Path.GetDirectoryName(StartMenuEntry)!);
            ((IPersistFile)link).Save(StartMenuEntry, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>Writes the entry of Windows' list of installed apps: its remove button runs the launcher with
    /// <c>--uninstall</c>.</summary>
    [SupportedOSPlatform("windows")]
    public static void WriteUninstallEntry(InstallFolder folder, BuildInfo build)
    {
        using RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallKey, writable: true);
        entry.SetValue("DisplayName", "Valberix");
        entry.SetValue("DisplayVersion", build.Version);
        entry.SetValue("DisplayIcon", folder.Launcher);
        entry.SetValue("InstallLocation", folder.Root);
        entry.SetValue("UninstallString", $"\"{folder.Launcher}\" --uninstall");
        entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
        entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>Gives this process the app's id. When Windows refuses, the window keeps the id of its program.</summary>
    public static void TakeAppId() => SetCurrentProcessExplicitAppUserModelID(AppId);

    /// <summary>Points the program that a press on a notification starts, while the app is closed, at
    /// <paramref name="launcher"/>, which chooses the build. The registration is the one the Windows App SDK made for the
    /// app's id.</summary>
    /// <returns>The activator's class id, or null when the app's id has no registered activator yet.</returns>
    [SupportedOSPlatform("windows")]
    public static string? PointActivator(string launcher)
    {
        using RegistryKey? app = Registry.CurrentUser.OpenSubKey(AppIdKey);
        if (app?.GetValue("CustomActivator") is not string activator || activator.Length == 0) return null;
        using RegistryKey server = Registry.CurrentUser.CreateSubKey(
            @"Software\Classes\CLSID\" + activator + @"\LocalServer32", writable: true);
        // The same command line the Windows App SDK writes for the app itself.
        server.SetValue("", $"\"{launcher}\" ----AppNotificationActivated:");
        return activator;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    private static readonly Guid ShellLink = new("00021401-0000-0000-C000-000000000046");

    /// <summary>The shell's link object. Every method up to SetPath is declared, in its order, so that the slots match;
    /// only the setters are called.</summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(IntPtr file, int size, IntPtr data, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription(IntPtr name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(IntPtr folder, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
        void GetArguments(IntPtr arguments, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation(IntPtr path, int size, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
