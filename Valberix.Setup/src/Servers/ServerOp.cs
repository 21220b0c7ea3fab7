namespace Valberix.Setup.Servers;

/// <summary>
/// What Owner has underway against one machine: nothing, a read of it, a restart, or an update.
/// </summary>
public abstract record ServerOp
{
    /// <summary>
    /// Only the cases nested here can derive from it.
    /// </summary>
    private ServerOp()
    {
    }

    public sealed record Idle : ServerOp
    {
        public static readonly Idle Instance = new();
    }

    public sealed record Checking : ServerOp
    {
        public static readonly Checking Instance = new();
    }

    public sealed record Restarting(string Says) : ServerOp;

    public sealed record Updating(string Agent, string Says) : ServerOp;
}

/// <summary>
/// What Owner holds against one machine: nothing already underway is begun twice, and only the current run may move it on.
/// </summary>
public struct MachineOps : IEquatable<MachineOps>
{
    public int Run { get; private set; }
    private int order;

    /// <summary>
    /// A default value holds null here, which reads as Idle.
    /// </summary>
    private ServerOp? current;

    public readonly ServerOp Current => current ?? ServerOp.Idle.Instance;

    public readonly bool Busy => Current is not ServerOp.Idle;

    /// When the last restart ended well. `null` until one has.
    public double? RestartedAt { get; private set; }

    /// When the last update ended well, the same shape `RestartedAt` carries. `null` until one has.
    public double? UpdatedAt { get; private set; }

    /// Begins an operation and returns its run: `null` while one is underway, or when it is `Idle`.
    public int? Begin(ServerOp operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Idle cannot be begun, and nothing begins over what is underway.
        if (Current is not ServerOp.Idle || operation is ServerOp.Idle) return null;
        // Each begin gets a new run, so a step or end from an earlier run is refused.
        Run++;
        // Steps of the new run start above zero.
        order = 0;
        current = operation;
        return Run;
    }

    /// What the restart or update underway says now: taken only for the current run and in order.
    public bool Step(string says, int run, int stepOrder)
    {
        // Step orders must rise strictly: after 1 and 3, a late 2 is refused.
        if (run != Run || stepOrder <= order) return false;
        order = stepOrder;
        switch (Current)
        {
            case ServerOp.Restarting:
                current = new ServerOp.Restarting(says);
                return true;
            case ServerOp.Updating updating:
                current = updating with { Says = says };
                return true;
            default:
                return false;
        }
    }

    /// What is underway is over: `true` when it was still underway to be ended; a success is recorded only where there is one to record.
    public bool End(int run, bool ok, double at)
    {
        // A second end for the same run returns false.
        if (run != Run || Current is ServerOp.Idle) return false;
        // Only a restart or update records a success; a check ends without one.
        if (ok) switch (Current)
        {
            case ServerOp.Restarting: RestartedAt = at; break;
            case ServerOp.Updating: UpdatedAt = at; break;
        }
        current = ServerOp.Idle.Instance;
        return true;
    }

    /// <summary>
    /// Run and step order count too, so two machines in the same state but at different runs
    /// differ.
    /// </summary>
    public readonly bool Equals(MachineOps other)
        => object.Equals(Current, other.Current)
           && EqualityComparer<double?>.Default.Equals(RestartedAt, other.RestartedAt)
           && EqualityComparer<double?>.Default.Equals(UpdatedAt, other.UpdatedAt)
           && Run == other.Run
           && order == other.order;

    public override readonly bool Equals(object? obj) => obj is MachineOps other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(Current, RestartedAt, UpdatedAt, Run, order);

    public static bool operator ==(MachineOps left, MachineOps right) => left.Equals(right);

    public static bool operator !=(MachineOps left, MachineOps right) => !left.Equals(right);
}
