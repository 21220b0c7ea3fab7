/*
 * Valberix for Windows — the fleet side's switches, contracts and states.
 */

using Valberix.Core;
using Valberix.Core.Members;

namespace Valberix.Windows.Fleet;

/// <summary>
/// Declares the fleet side's first-run switch and three contracts: a file starter given a copy's
/// path, a member source that keeps a shared-links snapshot and acts on one link at a time by its
/// Guid, and a runner for one root round. Only FirstRunSwitch carries a value; the interfaces hold
/// no state of their own. A member source raises Changed with the new snapshot, so listeners need
/// not read Snapshot again.
/// </summary>
internal static class FirstRunSwitch
{
    /// <summary>
    /// Being a const, its value is folded into every branch that tests it at compile time.
    /// </summary>
    public const bool Welcome = true;
}

internal interface IFileStarts
{
    void Open(string copy);
    void Show(string copy);
}

/// <summary>
/// Extends IAsyncDisposable, so whoever holds a member source should dispose it with await.
/// </summary>
internal interface IMemberSource : IAsyncDisposable
{
    SharedLinksSnapshot Snapshot { get; }
    event Action<SharedLinksSnapshot> Changed;
    SharedLinkWords Words { get; }
    string Language { get; }
    SharedLinkCodeState StartCode(string code);
    SharedLinkCodeState CodeState(string code);
    string TakeEndedCheck();
    string Join(Guid link, string name);
    void BackJoin(Guid link);
    SharedLinkCheck? Confirm(Guid link, string typed);
    byte[] Logo(Guid link, bool large);
    SharedSendStart Send(Guid link, string agent, string text);
    void Drew(Guid link, string agent);
    void Drop(Guid link, string agent, string message);
    void Leave(Guid link);
    string LeaveCompany(Guid link);
    void TakeLeftAlone(Guid link);
    void Remove(Guid link);
    string Connect(Guid link, string app, string agent);
    string RemoveHandle(Guid link, string app);
    string ListDevices(Guid link);
    string DeviceCode(Guid link);
    string DeviceState(Guid link);
    string DeviceJoin(Guid link, string ask, string typed);
    string DeviceCodeEnd(Guid link);
    string DeviceRemove(Guid link, string reference);
    SharedLinkMessage Answer(Guid link, string request);
    bool GaveUp(Guid link, string request);
    MemberBranch Branch(Guid link);
    IReadOnlyList<MemberHandle> Handles(Guid link);
}

internal interface IRootRoundWork
{
    /// <summary>
    /// The result is a nullable bool, so callers must handle null as well as true and false.
    /// </summary>
    Task<bool?> RunAsync(RootRoundKind kind, RoundPlace place, StoreState state, CancellationToken cancel);
}

// OwnerKeyState is built in IFleetIndex.cs.

internal enum RootRoundKind { Vault, Access, Root }
