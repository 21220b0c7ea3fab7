namespace Valberix.Install;

/// <summary>One copy on a person's machine.</summary>
public static class OneCopy
{
    /// <summary>The single-instance name of the sample.</summary>
    public const string SampleKey = @"valberix-sample";

    /// <summary>The account's own store folder: one per machine account, no matter which build runs or where it is copied
    /// from.</summary>
    public static string UserStore =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valberix", "store");

    /// <summary>Whether a build still owns its folder on this machine: its own gate (<see cref="Gate"/>) is held, and gone once
    /// the process is. Opening the gate is read-only, so looking cannot take it away; a gate that cannot be opened for lack of
    /// access reads as held, which means disagreement, never deletion.</summary>
    public static bool GateHeld(string storeFolder)
    {
        try
        {
            // False when no handle to the named mutex is open anywhere, i.e. no build of this
            // folder holds it.
            if (!Mutex.TryOpenExisting(Gate(storeFolder), out var gate)) return false;
            // Only the handle is closed; it was never waited on, so it was never owned.
            gate.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>The done-signal name that goes with a folder's gate: a build sets it when its write access to the folder
    /// ends.</summary>
    public static string Ending(string gate) => gate + ".Ending";

    /// <summary>The mutex every build of <paramref name="storeFolder"/> holds while it is running: one per folder, built from
    /// the folder's normal path (<see cref="Normal"/>).</summary>
    public static string Gate(string storeFolder) => @"Local\Valberix.Store." + Hash(Normal(storeFolder));

    /// <summary>The single-instance key of a store folder: one per folder as the gate is.</summary>
    public static string Key(string storeFolder) => "valberix-store-" + Hash(Normal(storeFolder));

    /// <summary>The path a folder reaches the store by: absolute, no trailing separator (two spellings of one folder name one
    /// store). Upper-cased too, because NTFS naming is case-insensitive here.</summary>
    public static string Normal(string folder) =>
        Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();

    /// <summary>
    /// Keeps the first 32 hex characters, 128 bits of the hash, lower-cased. Normal runs first, so
    /// "c:\foo\" and "C:\FOO" give the same gate and key.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).Substring(0, 32).ToLowerInvariant();

    /// <summary>The sample's gate.</summary>
    public const string SampleGate = @"Local\Valberix.Sample";

    /// <summary>The launcher's exit code for a start handed over to a copy already running.</summary>
    public const int HandedOver = 75;
}
