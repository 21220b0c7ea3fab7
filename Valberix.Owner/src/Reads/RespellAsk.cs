namespace Valberix.Owner.Reads;

/// Owner consent for "Name's visible ordinary prose is rewritten to this text".
public sealed record RespellAsk(string BaseSha256, string Name, string Spelling);
