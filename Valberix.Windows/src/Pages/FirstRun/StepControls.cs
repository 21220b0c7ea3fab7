/*
 * Builds the shared First Run controls in code: pill and text buttons, settings cards and their
 * rows, warning text, a styled single-line field, and small vector marks. Primary and Card both go
 * through Pressable, which wraps a Border face in a Button that uses the Plain style, so the
 * button draws no chrome of its own and its hover and press colours come only from repainting that
 * face. StepField stacks a frame, a PlainTextBox and a focus underline in one Grid and repaints
 * them from the box's focus state and the Wrong flag. Server and Chevrons draw on a fixed canvas
 * and scale it through a Viewbox to the requested side.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Valberix.Core;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using XamlStyle = Microsoft.UI.Xaml.Style;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>Buttons, cards and copy shared across First Run.</summary>
internal static class StepControls
{
    /// <summary>
    /// Cache for the Plain style: the XAML is parsed on first use, and every later button reuses
    /// the same Style object.
    /// </summary>
    static XamlStyle? plain;

    /// <summary>The one primary action: a filled pill with canvas-coloured words.</summary>
    public static Button Primary(string words, string id)
    {
        // Rest colour is the button fill, with two lighter greys for hover and press, so the pill
        // brightens under the pointer.
        Button button = Pressable(new Border
        {
            Height = 32,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(4),
            Background = Look.Brush(StepLook.ButtonFill),
            Child = new TextBlock
            {
                Text = words,
                FontFamily = Look.TextFont,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Look.CanvasBrush,
                VerticalAlignment = VerticalAlignment.Center
            }
        }, StepLook.ButtonFill, Look.Rgb(222, 222, 222), Look.Rgb(207, 207, 207), words, id);
        // Pressable leaves alignment alone, so each caller sets it: centred here, stretched for
        // cards.
        button.HorizontalAlignment = HorizontalAlignment.Center;
        return button;
    }

    /// <summary>A bare text button, centred: muted at rest and full text
    /// colour while the pointer is over it.</summary>
    public static Button Link(string words, string id)
    {
        // Link has no pressed colour; only entering and leaving the pointer change its words.
        TextBlock text = StepLook.Words(words, Look.Muted, 15, 21);
        Button button = new()
        {
            Style = Plain,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(6, 2, 6, 2),
            Content = text
        };
        // These handlers swap the foreground on the captured TextBlock, not on the button, because
        // the Plain template draws no content colour of its own.
        button.PointerEntered += (_, _) => text.Foreground = Look.Text;
        button.PointerExited += (_, _) => text.Foreground = Look.Muted;
        Name(button, words, id);
        return button;
    }

    /// <summary>A grouped-settings card whose face repaints on hover and press.</summary>
    public static Button Card(UIElement content, string name, string id, double? minHeight = null)
    {
        // The content sits inside this face, and Pressable repaints the face's Background, so the
        // content itself is never restyled.
        Border face = new()
        {
            CornerRadius = new CornerRadius(8),
            Background = Look.SurfaceBrush,
            BorderBrush = Look.CardEdge,
            BorderThickness = new Thickness(1),
            Child = content
        };
        // With no minHeight the card is only as tall as its content.
        if (minHeight is { } height)
        {
            face.MinHeight = height;
        }
        // The card rests at the surface colour and goes to grey 41 on hover and 38 on press, one
        // step darker on press.
        Button button = Pressable(face,
            Look.Surface, Look.Rgb(41, 41, 41), Look.Rgb(38, 38, 38), name, id);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>Mark, words, and an optional muted line underneath.
    /// <paramref name="marked"/> adds a small muted check mark at the end.</summary>
    public static Grid CardLine(UIElement mark, string words, bool marked, string? under = null)
    {
        // The 18-unit padding on every side and 12 between columns give the row its inset inside
        // the card face.
        Grid line = new()
        {
            Padding = new Thickness(18),
            ColumnSpacing = 12
        };
        // The columns are a fixed 28-unit slot for the mark, a star column that takes the
        // remaining width for the text, and an auto column that stays empty unless the check is
        // added.
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Only a FrameworkElement has alignment properties; any other UIElement keeps the default
        // placement in its 28-unit slot.
        if (mark is FrameworkElement element)
        {
            element.HorizontalAlignment = HorizontalAlignment.Center;
            element.VerticalAlignment = VerticalAlignment.Center;
        }
        // The mark is never given a column, so it stays in the default column 0.
        line.Children.Add(mark);
        TextBlock main = Look.Words(words, 15, 20, wrap: true);
        main.VerticalAlignment = VerticalAlignment.Center;
        // copy holds whichever element goes into the text column: the single TextBlock, or a stack
        // when there is a second line.
        FrameworkElement copy = main;
        if (under != null)
        {
            // With an under line, the stack is centred against the mark as a whole and the main
            // line is pinned to its top, so both lines stay together.
            StackPanel stack = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };
            main.VerticalAlignment = VerticalAlignment.Top;
            stack.Children.Add(main);
            stack.Children.Add(Look.Words(under, 15, 20, Look.Muted, wrap: true));
            copy = stack;
        }
        Grid.SetColumn(copy, 1);
        line.Children.Add(copy);
        // The check goes in the auto column, so the star column narrows to make room and long text
        // wraps before reaching it.
        if (marked)
        {
            FontIcon check = StepLook.Glyph("\uE73E", 12, Look.Muted);
            // The glyph alone has no accessible text, so a name is given for screen readers.
            AutomationProperties.SetName(check, "Now");
            Grid.SetColumn(check, 2);
            line.Children.Add(check);
        }
        return line;
    }

    /// <summary>Warning copy in orange, announced politely to screen readers.</summary>
    public static TextBlock Warning(string words)
    {
        TextBlock text = StepLook.Words(words, Look.Orange, 15, 21);
        // Marks the text block as a polite live region.
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        return text;
    }

    /// <summary>A pill whose face the hover and press states repaint.</summary>
    static Button Pressable(Border face, Color rest, Color over, Color pressed,
        string name, string id)
    {
        // The button takes the face's corner radius so that the Plain template's transparent grid,
        // and with it the hit area and focus visual, follow the same rounded shape.
        Button button = new()
        {
            Style = Plain,
            CornerRadius = face.CornerRadius,
            Content = face
        };
        // inside records whether the pointer is over this button; each call to Pressable captures
        // its own copy.
        bool inside = false;
        button.PointerEntered += (_, _) => { inside = true; face.Background = Look.Brush(over); };
        button.PointerExited += (_, _) => { inside = false; face.Background = Look.Brush(rest); };
        // The last argument, handledEventsToo, makes these handlers run even when the Button has
        // already marked the pointer press or release as handled.
        button.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => face.Background = Look.Brush(pressed)), true);
        // On release the face goes back to the hover colour if the pointer is still over the
        // button, otherwise to the rest colour.
        button.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, _) => face.Background = Look.Brush(inside ? over : rest)), true);
        Name(button, name, id);
        return button;
    }

    /// <summary>The template that keeps a pill from drawing WinUI's own face.</summary>
    internal static XamlStyle Plain => plain ??= (XamlStyle)XamlReader.Load(
        "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' "
        + "TargetType='Button'>"
        + "<Setter Property='UseSystemFocusVisuals' Value='True'/>"
        + "<Setter Property='Padding' Value='0'/>"
        + "<Setter Property='Template'><Setter.Value>"
        + "<ControlTemplate TargetType='Button'>"
        + "<Grid Background='Transparent' CornerRadius='{TemplateBinding CornerRadius}'>"
        + "<ContentPresenter Content='{TemplateBinding Content}' "
        + "Padding='{TemplateBinding Padding}' "
        + "HorizontalContentAlignment='Stretch' "
        + "VerticalContentAlignment='Stretch'/></Grid>"
        + "</ControlTemplate></Setter.Value></Setter></Style>");

    /// <summary>
    /// Sets the screen-reader name and the automation id that tests can look up by.
    /// </summary>
    static void Name(FrameworkElement element, string name, string id)
    {
        AutomationProperties.SetName(element, name);
        AutomationProperties.SetAutomationId(element, id);
    }
}

/// <summary>A single-line field: a washed fill, a thin edge, and a 2dp
/// link-coloured underline while focused. The native control keeps its
/// caret, selection and automation; its chrome, spell-check and text
/// prediction are switched off.</summary>
internal sealed class StepField : Grid
{
    /// <summary>
    /// The inner text box; callers read and write its text through this property.
    /// </summary>
    public TextBox Box { get; }

    /// <summary>
    /// frame paints the fill and edge behind the box; focusLine sits on top along the bottom edge.
    /// </summary>
    readonly Border frame;
    readonly Rectangle focusLine;
    /// <summary>
    /// Backing field for Wrong, kept so the setter can tell whether the value actually changes.
    /// </summary>
    bool wrong;

    public StepField(string placeholder, string id)
    {
        Width = StepLook.FieldWidth;
        Height = 34;
        HorizontalAlignment = HorizontalAlignment.Center;
        frame = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1)
        };
        // The underline starts collapsed and only Paint shows it; the half-unit side margins keep
        // it just inside the frame's edges.
        focusLine = new Rectangle
        {
            Height = 2,
            VerticalAlignment = VerticalAlignment.Bottom,
            Fill = Look.Link,
            RadiusX = 1,
            RadiusY = 1,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0.5, 0, 0.5, 0)
        };
        // The box has no padding, border or fill of its own, so the frame behind it supplies the
        // whole look; the 11-unit side margins inset the text from the edge.
        Box = new PlainTextBox
        {
            FontSize = 15,
            FontFamily = Look.TextFont,
            Padding = new Thickness(0),
            MinHeight = 0,
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 1, 11, 0),
            AcceptsReturn = false,
            TextWrapping = TextWrapping.NoWrap,
            PlaceholderText = placeholder,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            PlaceholderForeground = Look.Muted
        };
        // The native state brushes would otherwise tint the box; they are
        // replaced so hover, focus and disabled states cannot bring back
        // the default look.
        foreach (string state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            // Each pass writes four resources for one state suffix, so the empty suffix and the
            // three named states give sixteen overrides in all, with background and border made
            // fully transparent.
            Box.Resources["TextControlBackground" + state] = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            Box.Resources["TextControlBorderBrush" + state] = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            Box.Resources["TextControlForeground" + state] = Look.Text;
            Box.Resources["TextControlPlaceholderForeground" + state] = Look.Muted;
        }
        // Zero border thickness, both at rest and when focused, keeps the control from drawing a
        // line over the custom frame.
        Box.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        Box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        // The placeholder doubles as the accessible name, so the field is named even while it is
        // empty.
        AutomationProperties.SetName(Box, placeholder);
        AutomationProperties.SetAutomationId(Box, id);
        // Focus changes are the only events that repaint; the Wrong setter covers the other input.
        Box.GotFocus += (_, _) => Paint();
        Box.LostFocus += (_, _) => Paint();
        // Children are added in drawing order: frame at the back, then the box, then the underline
        // over the bottom edge.
        Children.Add(frame);
        Children.Add(Box);
        Children.Add(focusLine);
        // The first paint sets the unfocused look; it must come after Box is assigned because
        // Paint reads its focus state.
        Paint();
    }

    /// <summary>True once a written answer has failed its rule: the edge
    /// turns orange and the focus underline is hidden.</summary>
    public bool Wrong
    {
        get => wrong;
        set
        {
            // Setting the same value again does nothing, so repeated validation does not repaint.
            if (wrong != value)
            {
                wrong = value;
                Paint();
            }
        }
    }

    void Paint()
    {
        // Any focus state other than Unfocused, whether from pointer, keyboard or code, counts as
        // focused.
        bool focused = Box.FocusState != FocusState.Unfocused;
        // Focused fields get a solid dark fill; unfocused ones get a 6% white wash over whatever
        // lies behind.
        frame.Background = Look.Brush(focused ? Look.Rgb(30, 30, 30) : Look.White(0.06));
        // Wrong wins over focus: the edge stays orange and the focus-based edge is skipped.
        frame.BorderBrush = Wrong ? Look.Orange
            : Look.FieldEdge(34, focused ? Look.White(0.08) : Look.White(0.45));
        // The underline shows only when focused and not wrong, so the orange edge is never paired
        // with the link-coloured line.
        focusLine.Visibility = focused && !Wrong ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>A text box whose delete button is cut at the template: the
/// part draws nothing, takes no room, no focus and no pointer hits, and
/// is hidden from automation.</summary>
internal sealed class PlainTextBox : TextBox
{
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // If the template has no part by that name, or it is not a Button, the template is left as
        // it is.
        if (GetTemplateChild("DeleteButton") is Button part)
        {
            // With no template the part has no visuals, and zero width and min-width stop it from
            // taking room next to the text.
            part.Template = null;
            part.Width = 0;
            part.MinWidth = 0;
            part.IsTabStop = false;
            part.IsHitTestVisible = false;
            // The Raw view takes the part out of the control and content views that screen readers
            // normally browse.
            AutomationProperties.SetAccessibilityView(part, AccessibilityView.Raw);
        }
    }
}

/// <summary>Small drawn marks used across First Run.</summary>
internal static class StepMarks
{
    /// <summary>Nine dark dots on a white tile. The middle row and the
    /// bottom centre dot are full strength; the rest are faint.</summary>
    public static Border Network()
    {
        Canvas dots = new() { Width = 48, Height = 48 };
        // Index i maps to column i % 3 and row i / 3, so indices 3 to 5 form the middle row and 7
        // is the bottom centre dot.
        for (int i = 0; i < 9; i++)
        {
            Ellipse dot = new()
            {
                Width = 7.8,
                Height = 7.8,
                Fill = Look.Brush(Look.Rgb(36, 36, 36)),
                Opacity = i is 3 or 4 or 5 or 7 ? 1.0 : 0.2
            };
            // Column and row run from -1 to 1; 20.1 plus half the 7.8 width is 24, the centre of
            // the 48-unit canvas, so the grid is centred with 11.7 between dots (lefts of 8.4,
            // 20.1 and 31.8).
            Canvas.SetLeft(dot, 20.1 + (i % 3 - 1) * 11.7);
            Canvas.SetTop(dot, 20.1 + (i / 3 - 1) * 11.7);
            dots.Children.Add(dot);
        }
        return new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(12.5),
            Background = Look.Brush(Color.FromArgb(255, 255, 255, 255)),
            Child = dots,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>A small server: two rack units, a line and a status light
    /// on each.</summary>
    public static Viewbox Server(double side, Brush? brush = null, double weight = 1)
    {
        // With no brush given, the mark is drawn in the normal text colour.
        brush ??= Look.Text;
        Canvas art = new() { Width = 20, Height = 20 };
        // The two units start at 3.5 and 11 and are 5.5 tall, so their centres fall at 6.25 and
        // 13.75, the heights used by the lines and dots below.
        foreach (double topAt in new[] { 3.5, 11 })
        {
            Rectangle unit = new()
            {
                Width = 13,
                Height = 5.5,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Stroke = brush,
                StrokeThickness = weight
            };
            Canvas.SetLeft(unit, 3.5);
            Canvas.SetTop(unit, topAt);
            art.Children.Add(unit);
        }
        art.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = StepLook.Geometry("M6 6.25H10M6 13.75H10"),
            Stroke = brush,
            StrokeThickness = weight,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        });
        // Each 1.8-unit dot is shifted up by half its size so it is centred on its unit's middle
        // line, at x 13.5 inside the unit's right end at 16.5.
        foreach (double at in new[] { 6.25, 13.75 })
        {
            Ellipse dot = new() { Width = 1.8, Height = 1.8, Fill = brush };
            Canvas.SetLeft(dot, 12.6);
            Canvas.SetTop(dot, at - 0.9);
            art.Children.Add(dot);
        }
        // The Viewbox scales the 20-unit art to side, and stroke weight scales with it; hit
        // testing is off so a pointer over the mark reaches whatever holds it.
        return new Viewbox { Width = side, Height = side, Child = art, IsHitTestVisible = false };
    }

    /// <summary>The Server label under a host's address.</summary>
    public static StackPanel ServerKind()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                Server(12, Look.Muted, 1.25),
                Look.Words("Server", 12, 16, Look.Muted)
            }
        };
    }

    /// <summary>A faint white ring drawn as fine round dots.</summary>
    public static Ellipse NextRing(double side)
    {
        // Dash lengths are in multiples of the stroke thickness: 0.0667 × 1.5 gives a 0.1-unit
        // dash and 3.4667 × 1.5 a 5.2-unit gap, and round caps turn each short dash into a dot
        // about 1.5 wide.
        return new Ellipse
        {
            Width = side,
            Height = side,
            Stroke = Look.Brush(Look.White(0.32)),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 0.06666666666666667, 3.466666666666667 },
            StrokeDashCap = PenLineCap.Round
        };
    }

    /// <summary>Two upward chevrons in any brush.</summary>
    public static Viewbox Chevrons(double side, Brush brush)
    {
        // Strokes are drawn in a 320-unit space and scaled to fit, so at a side of 32 the 44 and
        // 54 weights come out as 4.4 and 5.4.
        const double artSide = 320;
        Canvas art = new() { Width = artSide, Height = artSide };
        // The lower chevron is wider and heavier than the upper one; round caps and joins soften
        // both the tips and the ends.
        foreach (var (data, weight) in new[]
        {
            ("M76 121L160 37L244 121", 44.0),
            ("M52 277L160 169L268 277", 54.0)
        })
        {
            art.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = StepLook.Geometry(data),
                Stroke = brush,
                StrokeThickness = weight,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            });
        }
        return new Viewbox
        {
            Width = side,
            Height = side,
            Child = art,
            IsHitTestVisible = false
        };
    }
}
