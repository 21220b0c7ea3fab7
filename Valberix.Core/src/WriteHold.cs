namespace Valberix.Core;

/// <summary>Why a write can't go now: one that waits for its turn, or one refused with its words.</summary>
public sealed record WriteHold(bool Waits, string? Words);
