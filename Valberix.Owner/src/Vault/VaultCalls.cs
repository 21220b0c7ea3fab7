/*
 * Seams for deriving a vault recipient and pin per hub and fleet, and keeping per-fleet grant
 * times.
 */
namespace Valberix.Owner.Vault;

public interface ICentralVaultPins
{
    string Recipient(Uri hub, string fleet);

    string Pin(string recipient, Uri hub, string fleet, bool setUp);
}

public interface IGrantClockRecord
{
    long? Last(string fleet);

    void Keep(string fleet, long at);
}
