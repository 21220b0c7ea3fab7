using Valberix.Core;

namespace Valberix.Windows.Fleet;

// One state change delivered to the window, stamped with the tick count at which it arrived.
public sealed record FleetChange(StoreState State, long ArrivedTicks);
