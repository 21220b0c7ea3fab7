namespace Valberix.Core.Members;

/// <summary>A notice that a link was left alone: the link, and the company and person it came from.</summary>
public sealed record SharedLinkLeftAlone(Guid Link, string? Company, string? From);
