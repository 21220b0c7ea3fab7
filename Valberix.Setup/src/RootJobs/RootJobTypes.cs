/*
 * Declares interfaces for recording and signing Mac vault pins, looking up and making owner keys
 * per fleet, and running one vault round. It also declares enums for what an owner key lookup
 * finds, proof failures, sweep readings and sweep steps.
 */
namespace Valberix.Setup.RootJobs;

public interface IMacVaultPins
{
    string Record(Uri hub, string fleet, string machine);
    void Signed(string recipient, string machine, Uri hub, string fleet);
}

public interface IOwnerKeyStore
{
    OwnerKeyLook Look(string fleet);
    Valberix.Core.IOwnerKey Make(string fleet);
}

public interface IVaultRound
{
    Task<VaultRoundResult> RunAsync(VaultRoundContext context, CancellationToken cancel);
}

public enum OwnerKeyFound { Held, None, NotNow, OtherPc, Gone }

public enum ProofFailure { NoPath, NoValue, Refused, NoAnswer, NotKept }

public enum SweepReading { Unread, Holds, Faulty }

/// <summary>
/// Nothing is first, so an unset SweepStep is Nothing.
/// </summary>
public enum SweepStep { Nothing, Settle, Seen, Wait, Run }
