namespace Valberix.Owner.Servers;

using Valberix.Core;

/// <summary>One side of a window's weekly allowance: not known, awaiting a reading, spent until a
/// moment (null when the reply did not say), or usable now. Equal values compare equal.</summary>
public abstract record AllowanceState
{
    /// <summary>
    /// The private constructor means only the nested records below can derive, so Kind covers every
    /// case.
    /// </summary>
    private AllowanceState() { }

    public abstract AllowanceKind Kind { get; }

    public sealed record Unknown : AllowanceState
    {
        public override AllowanceKind Kind => AllowanceKind.Unknown;
    }

    public sealed record AwaitingReading : AllowanceState
    {
        public override AllowanceKind Kind => AllowanceKind.AwaitingReading;
    }

    /// <summary>
    /// As a record, UsedUp(5) equals UsedUp(5) but not UsedUp(null).
    /// </summary>
    public sealed record UsedUp(double? Until = null) : AllowanceState
    {
        public override AllowanceKind Kind => AllowanceKind.UsedUp;
    }

    public sealed record Available : AllowanceState
    {
        public override AllowanceKind Kind => AllowanceKind.Available;
    }
}
