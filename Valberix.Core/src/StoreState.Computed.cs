/*
 * Derives connection status and display helpers from the stored fields. Problem ranks key, auth
 * and read failures, and the words, read and clock properties are built on top of it. Agent names
 * and glyph marks are cached per snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

public sealed partial record StoreState
{
    public ConnectionProblem Problem
    {
        get
        {
            // Key trouble counts only when a hub is set. It outranks an auth refusal, which in
            // turn outranks a read error.
            if (!HasNoHub && Key == KeyState.Locked) return ConnectionProblem.KeyLocked;
            if (!HasNoHub && Key == KeyState.Failed) return ConnectionProblem.KeyFailed;
            if (AuthProblem is not null) return ConnectionProblem.KeyRefused;
            if (ReadError is null) return ConnectionProblem.None;
            return ReadWasRefused ? ConnectionProblem.HubRefused : ConnectionProblem.NoAnswer;
        }
    }

    public bool KeyIsHeldBack => Problem is ConnectionProblem.KeyLocked or ConnectionProblem.KeyFailed;

    public bool ReadCanCome => Problem == ConnectionProblem.None;

    public bool ReadsTheHub => Fleet is null && ReadCanCome && Hub is not null;

    public bool WaitsForItsFirstKey => Hub is not null && Role == HubRole.Device && Key == KeyState.None && Fleet is null;

    public bool RefusedForNoKey => AuthProblem is "device_not_enrolled" or "device_key_required";

    /// <summary>
    /// Without a snapshot this is local Unix seconds. With one, it is the snapshot time plus the
    /// non-negative seconds since the snapshot was taken, using the later of Clock and now.
    /// Example: Time 1000 taken 10s ago gives 1010.
    /// </summary>
    public double HubNow(DateTimeOffset now) => Fleet is null
        ? now.ToUnixTimeMilliseconds() / 1000.0
        : SnapshotAt is { } taken ? Fleet.Time + Math.Max(0, (Max(Clock, now) - taken).TotalSeconds) : Fleet!.Time;

    public string? KeyWords => Problem switch
    {
        ConnectionProblem.KeyLocked => "This PC's key is locked. Unlock it in Settings to read the hub.",
        ConnectionProblem.KeyFailed => "This PC's key did not open. Unlock it in Settings to read the hub.",
        _ => null,
    };

    /// <summary>
    /// Null when there is no hub, the data is fresh, or FirstReadWaits is set. Hub messages are
    /// passed through PcWords, which turns phone wording into PC wording.
    /// </summary>
    public string? UnavailableWords(DateTimeOffset now) => HasNoHub || IsFresh(now) || FirstReadWaits ? null : Problem switch
    {
        ConnectionProblem.KeyLocked or ConnectionProblem.KeyFailed => KeyWords,
        ConnectionProblem.KeyRefused => PcWords(HubException.AuthWords(WaitsForItsFirstKey && RefusedForNoKey ? "device_not_enrolled" : AuthProblem!)),
        ConnectionProblem.HubRefused => PcWords(ReadError!.Message),
        ConnectionProblem.NoAnswer => NoAnswer,
        _ => null,
    };

    public bool OutageNeedsSettings => Problem is ConnectionProblem.KeyLocked or ConnectionProblem.KeyFailed or ConnectionProblem.KeyRefused;

    public AgentBook Names => Cached(ref names, fleet => AgentBook.Of(fleet));

    public IReadOnlyDictionary<string, GlyphLook> Marks => Cached(ref marks, fleet => GlyphLook.Team(fleet?.Agents.Select(a => a.Name) ?? []));

    public GlyphLook MarkOf(string agent) => Marks.TryGetValue(agent, out var look) ? look : new GlyphLook(agent, 0);

    private T Cached<T>(ref Cache<T>? cache, Func<MobileSnapshot?, T> make)
    {
        // Rebuilt whenever the snapshot reference changes. A record with-copy carries the cache
        // field along, so this reference check stops a new state from reusing a value built for an
        // old snapshot.
        if (cache is not { } slot || !ReferenceEquals(slot.Fleet, Fleet)) cache = new Cache<T>(Fleet, make(Fleet));
        return cache.Value;
    }

    private sealed record Cache<T>(MobileSnapshot? Fleet, T Value);

    public MobileAgent? Agent(string name) => Fleet?.Agents.FirstOrDefault(a => a.Name == name);

    public IReadOnlyList<MobileChatItem> Items(string agent)
        => Chats.TryGetValue(agent, out var page) ? page.Items : [];
}
