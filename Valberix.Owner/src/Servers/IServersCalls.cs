using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;

namespace Valberix.Owner.Servers;

/// <summary>
/// Makes the calls the page makes. It neither parses nor decides.
/// </summary>
public interface IServersCalls
{
    /// <summary>
    /// The database the last fleet reading answered under. <b>Null before the first</b>.
    /// </summary>
    string? Database { get; }

    Task<OwnerAnswer<T>> GetAsync<T>(
        string route, JsonTypeInfo<T> type, int limit, CancellationToken cancel)
        where T : class;

    /// <summary>
    /// The answer itself is nullable here, unlike GetAsync, so a caller must handle null as well as
    /// GenerationChanged.
    /// </summary>
    Task<OwnerAnswer<TAnswer>?> PostAsync<TBody, TAnswer>(
        string route,
        TBody body,
        JsonTypeInfo<TBody> bodyType,
        JsonTypeInfo<TAnswer> answerType,
        Guid? requestId,
        CancellationToken cancel)
        where TAnswer : class;
}
