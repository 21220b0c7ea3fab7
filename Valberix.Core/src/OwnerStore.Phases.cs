using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{

    /// <summary>Where the front stands against the loop.</summary>
    internal abstract record FrontPhase
    {
        /// <summary>
        /// The private constructor lets only the nested records derive, so these three are the only
        /// phases a switch must handle.
        /// </summary>
        private FrontPhase()
        {
        }

        /// <summary>No loop has ever run in front.</summary>
        public sealed record Never : FrontPhase
        {
            public static readonly Never Instance = new();
        }

        /// <summary>The loop is running in front, cancelled through <paramref name="Loop" />.</summary>
        public sealed record InFront(CancellationTokenSource Loop) : FrontPhase;

        /// <summary>The loop has fallen behind.</summary>
        public sealed record Behind : FrontPhase
        {
            public static readonly Behind Instance = new();
        }
    }

    /// <summary>Whether a hub is being watched.</summary>
    internal abstract record WatchPhase
    {
        /// <summary>
        /// As with FrontPhase, the private constructor closes the set to Idle and Watching.
        /// </summary>
        private WatchPhase()
        {
        }

        /// <summary>Nothing is watched.</summary>
        public sealed record Idle : WatchPhase
        {
            public static readonly Idle Instance = new();
        }

        /// <summary>A watch over <paramref name="Database" /> on <paramref name="Hub" />.</summary>
        public sealed record Watching(int Id, Uri Hub, string Database, bool Stream, CancellationTokenSource Cancel)
            : WatchPhase;
    }

    /// <summary>A read of an operation's outputs in flight.</summary>
    private sealed record OutputsRead(long Operation, CancellationTokenSource Cancel);

    /// <summary>The key in hand — kept, waited on, or none.</summary>
    internal abstract partial record KeyHand
    {
        /// <summary>
        /// The private constructor keeps every hand one of the nested cases declared in this type.
        /// </summary>
        private KeyHand()
        {
        }

        /// <summary>The key, whether kept or waited on.</summary>
        public string? Key => this switch
        {
            Kept kept => kept.Value,
            Waiting waiting => waiting.Value,
            _ => null,
        };

        /// <summary>The kept key when there is one, else the awaited one, else none.</summary>
        public static KeyHand Of(string? kept, string? waiting)
        {
            // A kept key wins even when an awaited one is also given: Of("a", "b") yields
            // Kept("a").
            if (kept is null)
            {
                if (waiting is null)
                {
                    // With neither key, the shared empty hand is returned, never null.
                    return None.Instance;
                }
                return new Waiting(waiting);
            }
            return new Kept(kept);
        }
    }
}
