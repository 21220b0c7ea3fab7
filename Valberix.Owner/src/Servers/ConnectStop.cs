namespace Valberix.Owner.Servers;

/// <summary>
/// What the owner is told when connecting stopped.
/// </summary>
public sealed record ConnectStop(string Words, bool Retries = false, bool KeyAgain = false, string Said = "");
