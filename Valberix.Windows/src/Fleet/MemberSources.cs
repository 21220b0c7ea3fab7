using Valberix.Core;
using Valberix.Windows.Pages.Members;

namespace Valberix.Windows.Fleet;

/// <summary>How a device becomes a member of companies, and how it takes one or
/// gives one away.</summary>
internal static class MemberSources
{
    /// <summary>Open the sharing store.</summary>
    public static IMemberSource Open() => MemberStoreSource.Create();

    /// <summary>Whether this PC is an owner, holds a key, or belongs to a fleet.</summary>
    public static bool IsEnrolledOwner(StoreState s) =>
        s.Role == HubRole.Owner || s.Key != KeyState.None || s.Fleet is not null;

    /// <summary>The place a page opens at when it is given a member store: none.</summary>
    public static MemberPlace? Opening(IMemberSource members) => null;
}
