using System.Linq;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Valberix.Core;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Valberix.Windows;

/// <summary>
/// A bindable view of one agent row, written from each snapshot that comes in.
/// </summary>
public sealed class AgentRowView : INotifyPropertyChanged
{
    /// <summary>
    /// The fields start as empty strings, a collapsed dot and transparent brushes, so bindings read
    /// no null before the first Show.
    /// </summary>
    MarkLook mark;
    bool lineMoves;
    bool needsYou;
    bool selected;
    string label = "";
    string lead = "";
    string trail = "";
    string spoken = "";
    string line = "";
    string time = "";
    string lineCount = "";
    Visibility dotVisibility = Visibility.Collapsed;
    Brush dotFill = Transparent;
    Brush dotEdge = Transparent;
    string dotHover = "";

    public AgentRowView(string name) => Name = name;

    /// <summary>The agent's name.</summary>
    public string Name { get; }
    public string Label { get { return label; } private set { Set(ref label, value); } }
    public string Lead { get { return lead; } private set { Set(ref lead, value); } }
    public string Trail { get { return trail; } private set { Set(ref trail, value); } }
    public string Spoken { get { return spoken; } private set { Set(ref spoken, value); } }
    public string Line { get { return line; } private set { Set(ref line, value); } }
    public string Time { get { return time; } private set { Set(ref time, value); } }
    public MarkLook Mark { get { return mark; } private set { Set(ref mark, value); } }
    public bool LineMoves { get { return lineMoves; } private set { Set(ref lineMoves, value); } }
    public bool NeedsYou { get { return needsYou; } private set { Set(ref needsYou, value); } }
    /// <summary>
    /// SelectedVisibility has no setter, so it is raised by hand whenever selected actually
    /// changes.
    /// </summary>
    public bool Selected { get { return selected; } private set { if (Set(ref selected, value)) Changed(nameof(SelectedVisibility)); } }
    public Visibility SelectedVisibility { get { return selected ? Visibility.Visible : Visibility.Collapsed; } }

    /// <summary>The count shown beside the line; empty where the row has no line text.</summary>
    public string LineCount { get { return lineCount; } private set { Set(ref lineCount, value); } }

    /// <summary>Whether the row shows its state dot.</summary>
    public Visibility DotVisibility { get { return dotVisibility; } private set { Set(ref dotVisibility, value); } }

    /// <summary>The dot's fill: dark inside a ring, the state's colour otherwise.</summary>
    public Brush DotFill { get { return dotFill; } private set { Set(ref dotFill, value); } }

    /// <summary>The dot's rim: the state's colour for a ring, transparent otherwise.</summary>
    public Brush DotEdge { get { return dotEdge; } private set { Set(ref dotEdge, value); } }

    /// <summary>The words the dot shows on hover.</summary>
    public string DotHover { get { return dotHover; } private set { Set(ref dotHover, value); } }

    // A fully transparent brush.
    static readonly Brush Transparent = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

    // The dark fill inside a ring.
    static readonly Brush Rail = new SolidColorBrush(Color.FromArgb(255, 32, 32, 32));

    /// <summary>One state's colour as a brush.</summary>
    public static Brush ToneBrush(StateTone tone) =>
        new SolidColorBrush(tone switch
        {
            StateTone.Online => Color.FromArgb(255, 48, 209, 88),
            StateTone.Warning => Color.FromArgb(255, 255, 159, 10),
            _ => Color.FromArgb(255, 153, 153, 153),
        });

    /// <summary>Copies a snapshot's row into the bound properties.</summary>
    public void Show(AgentRow row)
    {
        Label = row.Label;
        Lead = row.Lead;
        Trail = row.Trail;
        Spoken = row.Spoken;
        // LineText wins over Line, and the row shows an empty line when both are null.
        Line = row.LineText ?? row.Line ?? "";

        // The count goes with LineText only; a row showing Line, or nothing, gets an empty count
        // even when LineCount is set.
        LineCount = row.LineText is not null ? (row.LineCount ?? "") : "";

        DotVisibility = row.ShowsDot ? Visibility.Visible : Visibility.Collapsed;
        // A ring is a dark fill with a coloured rim (98); any other dot is filled with the state's
        // colour and has no visible rim.
        DotFill = row.Status.IsRing ? Rail : ToneBrush(row.Status.DotTone);
        DotEdge = row.Status.IsRing ? ToneBrush(row.Status.DotTone) : Transparent;
        DotHover = row.Status.Words;
        Time = row.Time ?? "";
        Mark = row.Mark;
        LineMoves = row.LineMoves;
        NeedsYou = row.NeedsYou;
        Selected = row.Selected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises its own
    /// property.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises nothing and returns false, so copying an unchanged snapshot leaves
        // the bindings quiet.
        if (Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }
    void Changed(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
