using Valberix.Owner.Vault;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;

namespace Valberix.Setup.FirstRun;

// The things that outlive a reinstall. They live at the root of the app folder rather than inside
// any version, and the build and install records keep only the newest of each.
public sealed class SetupRecords
{
    /// <summary>
    /// Builds and installs sit in separate folders under records/ and take the same launch value
    /// and figure; they differ only in their JSON shape.
    /// </summary>
    public SetupRecords(string appFolder, string? launch = null,
        Action<string>? log = null)
    {
        Builds = new KeptRecords<BuildRecord>(Path.Combine(appFolder, "records", "builds"),
            RecordsJson.Default.BuildRecord, launch, 40);
        Installs = new KeptRecords<InstallRecord>(Path.Combine(appFolder, "records", "installs"),
            RecordsJson.Default.InstallRecord, launch, 40);
        Connections = new KeptConnections(appFolder, log);
        // Kept beside the connection ledger rather than inside records/.
        Pins = new CentralVaultPinsFile(Path.Combine(appFolder, "vault-pins.json"));
        // This is the same callback the connection ledger was given, so both write to one place.
        Log = log;
    }

    public KeptRecords<BuildRecord> Builds { get; }
    public KeptRecords<InstallRecord> Installs { get; }
    public KeptConnections Connections { get; }

    public CentralVaultPinsFile Pins { get; }

    public Action<string>? Log { get; }
}
