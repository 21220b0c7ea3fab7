namespace Valberix.Core;

/// <summary>
/// Pictures for answer options: a need's options are drawn as pictures when the feature is offered, the
/// need does not ask for a secret, and there is one valid image per option.
/// </summary>
public static class NeedPictures
{
    /// <summary>The feature flag that allows option pictures.</summary>
    public const string Feature = "need_pictures";

    /// <summary>The number of picture columns.</summary>
    public const int Columns = 3;

    /// <summary>
    /// The need's pictures, drawn — and empty when they may not be: the feature not offered, the need
    /// asking for a secret, the pictures not one per option and choice, or any of them not a valid image.
    /// </summary>
    public static IReadOnlyList<MessageAttachment> Drawn(StoreState s, OwnerNeed need)
    {
        if (!s.Offers(Feature) || need.AsksForSecret) return [];
        var pictures = need.Pictures;
        // Null and empty both give an empty list, so callers never receive null.
        if (pictures is null || pictures.Count == 0) return [];
        // Null Options counts as zero, so a need with pictures but no options draws none; the
        // counts must match so pictures line up with options by position.
        if (pictures.Count != (need.Options ?? []).Count || pictures.Count != need.Choices.Count) return [];
        // One bad picture drops the whole set, never a partial one.
        if (!pictures.All(p => p.IsImage && p.IsValid)) return [];
        return pictures;
    }
}
