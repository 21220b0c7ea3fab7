namespace Valberix.Core.Members;

/// <summary>
/// One chat message as the shared cell holds it: the message number, whose hand it was, what it
/// said and when it arrived.
/// </summary>
public sealed record SharedMessage(long N, SharedWho Who, string Text, long At);
