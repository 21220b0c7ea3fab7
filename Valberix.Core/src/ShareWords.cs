namespace Valberix.Core;

/// <summary>
/// The words a share figure says — ShareWords.Of, pure and target-neutral so the phone
/// words its own exactly the same way.
/// </summary>
public static class ShareWords
{
    /// <summary>A share as a percentage (ADR-056).</summary>
    public static string Of(int percent) => $"{percent}%";
}
