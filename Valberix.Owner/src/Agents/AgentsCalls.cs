/*
 * Declares the call surfaces that agent, model-account, profile and usage code use to reach the
 * hub, so a caller can supply its own implementation instead of the owner's store. Reads take a
 * route, a source-generated JsonTypeInfo for decoding and a size limit. Posts also take the body's
 * type info and an optional request id. Each call returns an OwnerAnswer, which can report a
 * generation change in place of a value.
 */
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;

namespace Valberix.Owner.Agents;

public interface IAgentsCalls
{
    string? Database { get; }

    Task<OwnerAnswer<T>> GetAsync<T>(
        string route, JsonTypeInfo<T> type,
        IReadOnlyList<(string Key, string Value)> query, int limit,
        CancellationToken cancel) where T : class;

    Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(
        string route,
        TBody body,
        JsonTypeInfo<TBody> bodyType,
        JsonTypeInfo<TAnswer> answerType,
        Guid? requestId,
        CancellationToken cancel)
        where TAnswer : class;
}

public interface IModelAccountsCalls
{
    Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(
        string route,
        TBody body,
        JsonTypeInfo<TBody> bodyType,
        JsonTypeInfo<TAnswer> answerType,
        Guid? requestId,
        CancellationToken cancel)
        where TAnswer : class;
}

public interface IProfilesCalls
{
    string? Database { get; }

    /// <summary>
    /// Unlike the other reads, this one is given the database on each call instead of taking it
    /// from the Database property.
    /// </summary>
    Task<OwnerAnswer<T>> GetAsync<T>(
        string route, string database, JsonTypeInfo<T> type, int limit,
        CancellationToken ct) where T : class;

    Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(
        string route,
        TBody body,
        JsonTypeInfo<TBody> bodyType,
        JsonTypeInfo<TAnswer> answerType,
        Guid? requestId,
        CancellationToken ct)
        where TAnswer : class;
}

public interface IUsageCalls
{
    string? Database { get; }

    Task<OwnerAnswer<T>> GetAsync<T>(
        string route, JsonTypeInfo<T> type,
        IReadOnlyList<(string Key, string Value)> query, int limit,
        CancellationToken cancel) where T : class;
}
