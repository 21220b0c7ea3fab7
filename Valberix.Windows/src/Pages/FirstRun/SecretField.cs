using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// A step's field for a password or passphrase, the look of <see cref="StepField"/> over a
/// PasswordBox. <see cref="Take"/> hands the secret over as characters and wipes the box.
/// </summary>
internal sealed class SecretField : Grid
{
    public PasswordBox Box { get; }

    readonly Border frame;

    public SecretField(string placeholder, string id)
    {
        Width = StepLook.FieldWidth;
        Height = 34;
        HorizontalAlignment = HorizontalAlignment.Center;
        frame = new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
        Box = new PasswordBox
        {
            FontSize = 15,
            Padding = new Thickness(0),
            MinHeight = 0,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 1, 11, 0),
            PlaceholderText = placeholder,
        };
        foreach (string state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            Box.Resources["TextControlBackground" + state] = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            Box.Resources["TextControlBorderBrush" + state] = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        }
        AutomationProperties.SetName(Box, placeholder);
        AutomationProperties.SetAutomationId(Box, id);
        Box.GotFocus += (_, _) => Paint();
        Box.LostFocus += (_, _) => Paint();
        Children.Add(frame);
        Children.Add(Box);
        Paint();
    }

    /// <summary>Whether the box has the focus, so Return belongs to it.</summary>
    public bool Focused => Box.FocusState != FocusState.Unfocused;

    /// <summary>The secret typed, wiping the box; null when nothing is typed.</summary>
    public char[]? Take()
    {
        var typed = Box.Password;
        if (typed.Length == 0) return null;
        Box.Password = "";
        return typed.ToCharArray();
    }

    void Paint()
    {
        frame.Background = Look.Brush(Focused ? Look.Rgb(30, 30, 30) : Look.White(0.06));
        frame.BorderBrush = Look.FieldEdge(34, Focused ? Look.White(0.08) : Look.White(0.45));
    }
}
