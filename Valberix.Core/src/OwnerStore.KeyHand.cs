/*
 * Models a key as none, kept or waiting, and pairs that state with an optional refused wait and an
 * optional said tuple.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    // THE TYPED KEY VERDICT.
    internal abstract partial record KeyHand
    {
        /// <summary>
        /// One shared instance stands for the no-key state, and as a record any None also compares
        /// equal by value.
        /// </summary>
        public sealed record None : KeyHand { public static readonly None Instance = new(); }
        public sealed record Kept(string Value) : KeyHand;
        public sealed record Waiting(string Value) : KeyHand;
    }

    internal sealed record OwnerKeyHold(KeyHand Hand, (string Part, double Retry)? WaitsRefused, (Uri Fleet, string Key, string Flow)? Said)
    {
        /// <summary>
        /// The starting hold has no key and both optional tuples null.
        /// </summary>
        public static readonly OwnerKeyHold Empty = new(KeyHand.None.Instance, null, null);
    }
}
