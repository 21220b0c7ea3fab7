namespace Valberix.Core;

/// <summary>A notice of an answer the hub took: the need (or album) it answered, and what is shown for it.</summary>
public sealed record HubNotice(long Need, MobileNotice Notice);
