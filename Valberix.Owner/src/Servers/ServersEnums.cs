/*
 * Value sets for the servers page. default(MachineConnectionKind) is Connected and
 * default(MarkState) is Good, so an unset field of either type reads as healthy.
 */
namespace Valberix.Owner.Servers;

public enum AllowanceKind
{
    Unknown,
    AwaitingReading,
    Available,
    UsedUp,
}

public enum ConnectTurn
{
    On,
    Off,
}

public enum MachineConnectionKind
{
    Connected,
    NotConnected,
    Unknown,
    Waiting,
}

public enum MarkState
{
    Good,
    Bad,
    Warn,
    Unknown,
    Working,
}

public enum RouteAvailabilityKind
{
    Agent,
    LocalModel,
    Account,
}

public enum ServerMark
{
    Update,
    Working,
    Attention,
    Unknown,
}

public enum StorageRounding
{
    Down,
    Up,
}

public enum TroubleKind
{
    Hub,
    Machine,
    Check,
}
