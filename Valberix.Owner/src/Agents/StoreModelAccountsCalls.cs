/*
 * Serves model account posts from the owner store by passing each route, body, JSON type info,
 * optional request id and cancellation token straight to its OwnerPostAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>The account calls satisfied by the owner store.</summary>
public sealed class StoreModelAccountsCalls : IModelAccountsCalls
{
    private readonly OwnerStore store;

    public StoreModelAccountsCalls(OwnerStore store)
    {
        // A null store is rejected here, so every later post has a store to forward to.
        this.store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// The store's task is returned as is, with no extra handling.
    /// </summary>
    public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(
        string route, TBody body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType, Guid? requestId,
        CancellationToken cancel) where TAnswer : class
        => store.OwnerPostAsync<TBody, TAnswer>(route, body, bodyType, answerType, requestId, cancel);
}
