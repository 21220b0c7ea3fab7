using Valberix.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Valberix.Windows.Pages;

// The key questions of the thing being filled: one marker per key question. Open means gray,
// answered means green, and the question currently being filled is outlined. The row is hidden
// when there are no questions.
internal sealed class QuestionMarks : StackPanel
{
    readonly IAnswers answers;
    readonly bool step;
    long need;

    public QuestionMarks(IAnswers answers, bool step)
    {
        this.answers = answers;
        this.step = step;
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        HorizontalAlignment = step ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        Visibility = Visibility.Collapsed;
    }

    public void Show(long id, ValueList<QuestionMark> marks)
    {
        this.need = id;
        Visibility = marks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Buttons are rebuilt only when the count changes; otherwise the same buttons take the new
        // marks, which lets Show compare each one's old and new state.
        if (Children.Count != marks.Count)
        {
            Children.Clear();
            for (int i = 0; i < marks.Count; i++)
            {
                // A copy per pass, so each click handler keeps its own question index rather than
                // the loop's final value.
                int question = i;
                QuestionMarkButton mark = new(step);
                // Reads need and Model when clicked, not when built, so a reused button backs up
                // in the latest fill and only while its current mark is answered.
                mark.Click += (_, _) => { if (mark.Model.Done) answers.BackTo(need, question); };
                Children.Add(mark);
            }
        }

        // Children now has exactly marks.Count buttons, so the cast and the index always line up.
        for (int i = 0; i < marks.Count; i++)
            ((QuestionMarkButton)Children[i]).Show(marks[i]);
    }
}

// One marker: a dot and the words beside it, the dot carrying the state (open ring when open, solid
// green when answered), the words in the state's color. A button, so a finished marker backs up
// to that question; the one being filled is framed more brightly.
internal sealed class QuestionMarkButton : Button
{
    static readonly SolidColorBrush DoneGreen = Look.Brush(Look.Rgb(108, 194, 135));
    static readonly SolidColorBrush AtHandEdge = Look.Brush(Look.White(0.40));
    static readonly SolidColorBrush Edge = Look.Brush(Look.White(0.13));

    readonly TextBlock words;
    readonly Border face;
    readonly Ellipse dot = new()
    {
        Width = 8,
        Height = 8,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// A blank mark before the first Show, so Show's comparison and the peer's reads never meet
    /// null.
    /// </summary>
    public QuestionMark Model { get; private set; } = new("", false, false);

    public QuestionMarkButton(bool step)
    {
        Style = (Style)Application.Current.Resources["QuietButtonStyle"];
        CornerRadius = new CornerRadius(12);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;

        words = Look.Words("", step ? 13 : 12, step ? 20 : 18);
        words.VerticalAlignment = VerticalAlignment.Center;

        face = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = step ? new Thickness(10, 3, 10, 3) : new Thickness(9, 2, 9, 2),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { dot, words },
            },
        };
        Content = face;
    }

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new QuestionMarkPeer(this);

    public void Show(QuestionMark model)
    {
        // The previous mark is kept so the screen reader is told only what actually changed, with
        // old and new values.
        QuestionMark was = Model;
        Model = model;
        words.Text = model.Label;
        words.Foreground = model.AtHand ? Look.Text : Look.Muted;
        dot.Fill = model.Done ? DoneGreen : null;
        dot.Stroke = model.Done ? null : (model.AtHand ? Look.Text : Look.Muted);
        dot.StrokeThickness = model.Done ? 0 : 1.5;
        face.BorderBrush = model.AtHand ? AtHandEdge : Edge;
        IsEnabled = model.Enabled;
        // Marks neither answered nor at hand are dimmed.
        Opacity = model.Done || model.AtHand ? 1 : 0.55;
        // The hand appears only where a click does something, matching the Done check in
        // QuestionMarks.
        ProtectedCursor = InputSystemCursor.Create(
            model.Done ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
        // Repeated fills keep the button alive, so its reference name has to follow the question.
        AutomationProperties.SetName(this, model.Label);

        // Peers only exist once a screen reader has asked for them, so most builds have none and must not cost anything.
        if (Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.FromElement(this) is QuestionMarkPeer peer)
        {
            if (was.AtHand != model.AtHand)
                peer.RaisePropertyChangedEvent(
                    Microsoft.UI.Xaml.Automation.SelectionItemPatternIdentifiers.IsSelectedProperty,
                    was.AtHand, model.AtHand);
            if (was.Value != model.Value)
                peer.RaisePropertyChangedEvent(
                    Microsoft.UI.Xaml.Automation.ValuePatternIdentifiers.ValueProperty,
                    was.Value, model.Value);
        }
    }
}

// The mark as a screen reader sees it: a button whose name is the question, with two pattern
// facts beside it: whether it is the question at hand, and the value read off the current setting.
internal sealed class QuestionMarkPeer : Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer,
    Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider,
    Microsoft.UI.Xaml.Automation.Provider.IValueProvider
{
    readonly QuestionMarkButton owner;

    public QuestionMarkPeer(QuestionMarkButton owner) : base(owner) => this.owner = owner;

    /// <summary>
    /// The peer itself answers for Value and SelectionItem; every other pattern comes from the
    /// plain button peer.
    /// </summary>
    protected override object? GetPatternCore(Microsoft.UI.Xaml.Automation.Peers.PatternInterface patternInterface)
        => patternInterface is Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Value
            or Microsoft.UI.Xaml.Automation.Peers.PatternInterface.SelectionItem
            ? this
            : base.GetPatternCore(patternInterface);

    public bool IsSelected => owner.Model.AtHand;
    public Microsoft.UI.Xaml.Automation.Provider.IRawElementProviderSimple? SelectionContainer => null;
    public void AddToSelection() { }
    public void RemoveFromSelection() { }
    public void Select() { }

    /// <summary>
    /// The value mirrors the answer and cannot be set from assistive tools.
    /// </summary>
    public bool IsReadOnly => true;
    public string Value => owner.Model.Value;
    public void SetValue(string value) { }
}
