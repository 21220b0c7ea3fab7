using Valberix.Core;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages;

// A view's look for one entry field: its colour and the traits that set it apart.
internal sealed record FieldLook(
    global::Windows.UI.Color Fill,
    Brush? Placeholder = null,
    bool Centred = false,
    bool SemiBold = false,
    int Spacing = 0,
    double? Nudge = null)
{
    /// <summary>
    /// Only the fill is set. Every other trait keeps its default.
    /// </summary>
    public static readonly FieldLook Composer = new(Look.ComposerFill);
}
