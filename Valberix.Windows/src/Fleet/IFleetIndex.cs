namespace Valberix.Windows.Fleet;

/// <summary>
/// Only Gone means the provider itself reported that the key no longer exists. Every other failure
/// to get the key is Unavailable.
/// </summary>
internal enum OwnerKeyState
{
    /// <summary>The machine holds a key for this fleet and the provider gives that key.</summary>
    Held,

    /// <summary>No value of the name is held: the item keeps no key (the elevated job, an operator gone).</summary>
    None,

    /// <summary>This machine holds a key for the fleet, but the provider says that it has no key of the name that is held (a TPM cleared since it was made): the key is gone, and word that it comes is a fleet's business.</summary>
    Gone,

    /// <summary>This machine holds a key for the fleet, but the provider does not give the key now (the TPM does not answer): the key is not gone — nothing is forgotten and nothing is cleared.</summary>
    Unavailable,
}

/// <summary>
/// Key is set only with Held. Code is the failure's HResult, or zero where none applies.
/// </summary>
internal readonly record struct OwnerKeyLookup(OwnerKeyState State, Valberix.Core.IOwnerKey? Key = null, int Code = 0, string Why = "");
