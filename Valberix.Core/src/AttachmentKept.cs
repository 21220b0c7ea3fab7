namespace Valberix.Core;

/// <summary>
/// The kept form of an attached file: when it was kept and, where there is
/// one, the file's extracted text.
/// </summary>
public sealed record AttachmentKept(double At, string Knowledge = null);
