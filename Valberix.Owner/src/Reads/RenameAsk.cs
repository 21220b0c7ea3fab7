namespace Valberix.Owner.Reads;

/// Owner consent for "Name's display name becomes this string on every surface it shows."
public sealed record RenameAsk(string BaseSha256, string Name);
