namespace Valberix.Core;

/// <summary>
/// One file entering the store: the request it came from, its normalized name and MIME
/// type, its size, the stored attachment, and why it was turned away, null when it was
/// stored. AppZip marks a zip kept for an app; Place names where it was kept, null in
/// the common case.
/// </summary>
internal sealed record KeptFile(
	Guid RequestId,
	string Name,
	string Mime,
	long Size,
	MessageAttachment? File,
	string? Failure,
	bool AppZip = false,
	string? Place = null);
