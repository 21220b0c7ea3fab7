using Valberix.Install;

namespace Valberix.Windows.Fleet;

/// <summary>
/// Where the app keeps its own state: the local build store and the files
/// and folders under the user's local data.
/// </summary>
internal static class AppFolders
{
    /// <summary>The app's state folder under the user's local data.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valberix");

    /// <summary>The local builds store root.</summary>
    public static string Store => OneCopy.UserStore;

    /// <summary>The device's signing key file.</summary>
    public static string KeyFile => Path.Combine(Root, "device-key");

    /// <summary>The key catalog folder.</summary>
    public static string Keys => Path.Combine(Root, "keys");

    /// <summary>The setup records folder.</summary>
    public static string Setup => Path.Combine(Root, "setup");

    /// <summary>The members folder.</summary>
    public static string Members => Path.Combine(Root, "members");

    /// <summary>The downloads folder.</summary>
    public static string Downloads => Path.Combine(Root, "downloads");

    /// <summary>
    /// The installation's ID, minted once and kept in the state folder. An
    /// unreadable or unwritable folder degrades to the zero Guid rather than
    /// failing the running app over a housekeeping file.
    /// </summary>
    public static string InstallationId()
    {
        var file = Path.Combine(Root, "installation");

        try
        {
            // An existing file that doesn't parse as a Guid is overwritten with a new ID.
            if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var kept))
                return kept.ToString();

            // The folder may not exist on first run.
            Directory.CreateDirectory(Root);

            var id = Guid.NewGuid().ToString();

            File.WriteAllText(file, id);

            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The zero Guid is not written. Every failing installation reports the same ID, and
            // the next call tries again.
            return Guid.Empty.ToString();
        }
    }
}
