using System.Net.Http.Headers;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// One authenticated call into the hub:
/// <list type="bullet">
///   <item><c>Hub</c>, the address to call.</item>
///   <item><c>Key</c>, the credential presented with the call. It is never printed; the text form only says
///         whether one is held.</item>
///   <item><c>Database</c>, the database the caller chose.</item>
///   <item><c>Client</c>, the client release that made the call.</item>
/// </list>
/// </summary>
public sealed record OwnerCall(Uri Hub, string? Key, string Database, string Client)
{
    /// <summary>
    /// Replaces the record's generated text form, which would print Key, so the credential stays
    /// out of logs and debug views.
    /// </summary>
    public override string ToString() =>
        $"OwnerCall {{ Hub = {Hub}, Key = {(Key == null ? "none" : "(held)")}, Database = {Database}, Client = {Client} }}";
}

/// <summary>
/// The phone-side role against one hub. <c>Can</c> holds the capabilities the role is labelled with.
/// </summary>
public sealed record OwnerComputer(string Kind, string Label, IReadOnlyList<string> Can);

/// <summary>
/// What a hub said. <c>Value</c> is the answer the call returns; <c>IsGenerationChanged</c> is true exactly
/// when <c>Value</c> is <c>null</c>.
/// </summary>
public sealed record OwnerAnswer<T>(T? Value) where T : class
{
    /// <summary>
    /// One shared instance; because record equality compares Value, any answer built from null
    /// equals this one.
    /// </summary>
    public static OwnerAnswer<T> GenerationChanged { get; } = new((T?)null);

    /// <summary>
    /// A null Value always reads as a changed generation, so a hub answer cannot carry null with
    /// any other meaning.
    /// </summary>
    public bool IsGenerationChanged => Value is null;
}

/// <summary>
/// A database page, its ETag and the exact bytes that produced the snapshot. <c>ResetsCursor</c> and
/// <c>ChatWindows</c> are optional and left unset unless the caller supplies them.
/// </summary>
public sealed record SnapshotReading(MobileSnapshot Snapshot, string? ETag, byte[] Body)
{
    internal bool ResetsCursor { get; init; } = false;
    internal IReadOnlyDictionary<string, ValueList<MobileChatItem>>? ChatWindows { get; init; } = null;
}
