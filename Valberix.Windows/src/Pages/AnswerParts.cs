/*
 * Builds and drives the controls for answering one need: option rows that press, reply or tick, an
 * optional picture grid above them, a free-text answer box, and a clarification area with its talk
 * lines. Show and ShowClarify are called with fresh models and either keep, patch or rebuild the
 * controls. Bind keeps the current need id in a field that every handler reads when it fires, so
 * actions go to whichever need is shown at that moment. Two click trackers drop repeated presses,
 * and a one-shot timer moves the per-option sending hint from waiting to showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Windows;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Windows.UI;

namespace Valberix.Windows.Pages;

internal sealed class AnswerParts {
    /// <summary>
    /// Win32 metric indices for the width and height of the double-click rectangle.
    /// </summary>
    private const int SM_CXDOUBLECLK = 36;
    private const int SM_CYDOUBLECLK = 37;

    private readonly IAnswers answers;
    private readonly bool step;
    private readonly StackPanel options;
    private readonly Field answerBox;
    private readonly Button sendTicks;
    private readonly TextBlock sendTicksWords;
    private readonly HashSet<int> ticked = new();
    /// <summary>
    /// One entry per option label, in label order, so an index into rows is also an option index;
    /// Row adds to it for every label, absent ones included.
    /// </summary>
    private readonly List<(Border Border, FrameworkElement Check, TextBlock Sending)> rows = new();
    private readonly List<OptionPictureView> pictures = new();
    private readonly DispatcherQueueTimer? sendingTimer;
    private Sending sending = Sending.None;
    /// <summary>
    /// The id of the need that handlers act on; it changes only through Bind.
    /// </summary>
    private long need;
    /// <summary>
    /// The need whose options are on screen, or null before the first Show; compared with the
    /// incoming id to choose between patching and rebuilding.
    /// </summary>
    private long? optionsOf;
    private OptionsModel shown = new OptionsModel();
    private bool filesWait;
    private readonly AnswerBoxLoad boxLoad = new AnswerBoxLoad();
    private readonly StackPanel talk = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
    private readonly Grid clarifyPlace = new Grid { Visibility = Visibility.Collapsed };
    private readonly Button clarifyLink;
    private readonly Field clarifyBox;
    private ValueList<TalkLine> shownTalk = ValueList<TalkLine>.Empty;
    private readonly ClarifyField clarifyField = new ClarifyField();
    private readonly SecondClick clicks;
    private readonly SecondClick clarifyClicks;

    /// <summary>
    /// Reports from the shared tracker whether the latest press counts as a second click; handlers
    /// return early when it does.
    /// </summary>
    internal bool SecondClick() => clicks.Is();
    internal void Watch(UIElement control) => Watch(control, clicks);
    /// <summary>
    /// The handler is added with handledEventsToo set to true, because a Button marks pointer
    /// presses as handled and the tracker would otherwise never see them.
    /// </summary>
    private static void Watch(UIElement control, SecondClick tracker) =>
        control.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            var point = e.GetCurrentPoint(null);
            tracker.Pressed(point.Timestamp, point.Position.X, point.Position.Y);
        }), true);

    /// <summary>
    /// GetDoubleClickTime returns milliseconds; it is multiplied by 1000 below to match pointer
    /// timestamps, which are in microseconds.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();
    [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    public AnswerParts(IAnswers answers, bool step)
    {
        this.answers = answers;
        this.step = step;
        options = new StackPanel { Spacing = step ? 8 : 7 };
        // Two separate trackers: presses in the clarify area are judged apart from presses on
        // options, the answer box and the tick send button.
        clicks = new SecondClick(step, () => GetDoubleClickTime() * 1_000UL,
            () => GetSystemMetricsForDpi(SM_CXDOUBLECLK, 96),
            () => GetSystemMetricsForDpi(SM_CYDOUBLECLK, 96));
        clarifyClicks = new SecondClick(step, () => GetDoubleClickTime() * 1_000UL,
            () => GetSystemMetricsForDpi(SM_CXDOUBLECLK, 96),
            () => GetSystemMetricsForDpi(SM_CYDOUBLECLK, 96));
        answerBox = new Field(step ? 44 : 40, step ? 15 : 14, 42, radius: 8);
        // These lambdas read need when they run, not when they are built, so they always target
        // the need last set by Bind.
        answerBox.Typed += text => answers.Type(need, text);
        answerBox.HoldsKey = key => answers.HoldsKey(KeyHold.Answer(need), key);
        answerBox.KeepPressed += () => answers.KeepKey(KeyHold.Answer(need));
        answerBox.PasteHold = () => answers.PasteHold(need);
        answerBox.SaveKey = key => answers.SaveKey(need, key);
        answerBox.PlusPressed += () => answers.AddFiles(need);
        Watch(answerBox.SendButton);
        // A second send never goes out.
        answerBox.Sent += () =>
        {
            if (SecondClick()) return;
            answers.Answer(need);
            answerBox.Clear();
        };

        sendTicks = Buttons.Plain("");
        // The cast expects Buttons.Plain to give a Border holding a TextBlock; any other content
        // throws here.
        sendTicksWords = (TextBlock)((Border)sendTicks.Content).Child;
        sendTicks.HorizontalAlignment = HorizontalAlignment.Left;
        Watch(sendTicks, clicks);
        sendTicks.Click += (_, _) =>
        {
            // An empty tick set sends nothing.
            if (ticked.Count == 0) return;
            if (SecondClick()) return;
            // Ticks go out in ascending order, for example ticks made on options 2 then 0 are sent
            // as [0, 2]; the set is then emptied and redrawn.
            answers.Tick(need, ticked.OrderBy(i => i).ToList());
            ticked.Clear();
            DrawTicks();
        };
        // GetForCurrentThread gives null off a UI thread; the timer is then null, and the sending
        // hint stays in its waiting state and never shows.
        sendingTimer = DispatcherQueue.GetForCurrentThread()?.CreateTimer();
        if (sendingTimer is { } timer)
        {
            timer.Interval = TimeSpan.FromSeconds(1);
            // One-shot timer: Wait starts it again for each new waiting press.
            timer.IsRepeating = false;
            timer.OnTick(SendingShows);
        }

        var clarifyWords = Look.Words("Needs clarification", step ? 15 : 12,
            step ? 21 : 16, Look.Muted);
        clarifyLink = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = step ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            Content = clarifyWords,
        };
        AutomationProperties.SetName(clarifyLink, clarifyWords.Text);
        Watch(clarifyLink, clarifyClicks);
        clarifyLink.Click += (_, _) =>
        {
            if (clarifyClicks.Is()) return;
            // The id is taken before the call so that the same id goes to OpenClarify and to
            // clarifyField.
            var id = need;
            // When OpenClarify refuses, neither the field state nor the ClarifyOpens event
            // changes.
            if (!answers.OpenClarify(id)) return;
            clarifyField.Opened(id);
            ClarifyOpens?.Invoke();
        };

        clarifyBox = new Field(step ? 44 : 40, step ? 15 : 14, 16, radius: 8);
        clarifyBox.Typed += text =>
        {
            // clarifyField decides whether the typing belongs to a need; it is forwarded only when
            // an id comes back.
            if (clarifyField.Typed(text) is { } typedId) answers.TypeClarify(typedId, text);
        };
        // The clarify box uses the Talk key hold for the need, separate from the Answer key hold
        // that the answer box uses.
        clarifyBox.HoldsKey = key => answers.HoldsKey(KeyHold.Talk(need), key);
        clarifyBox.KeepPressed += () => answers.KeepKey(KeyHold.Talk(need));
        clarifyBox.PasteHold = () => answers.PasteHold(need);
        clarifyBox.SaveKey = key => answers.SaveKey(need, key);
        Watch(clarifyBox.SendButton, clarifyClicks);
        clarifyBox.Sent += () =>
        {
            if (clarifyClicks.Is()) return;
            answers.SendClarify(need);
        };

        clarifyPlace.Children.Add(clarifyLink);
        clarifyPlace.Children.Add(clarifyBox);
        if (step) clarifyPlace.Margin = new Thickness(0, 8, 0, 0);
    }

    public StackPanel Options => options;
    public Field Box => answerBox;
    public StackPanel Talk => talk;
    public FrameworkElement Clarify => clarifyPlace;
    public event Action? ClarifyOpens;

    /// <summary>
    /// Talk rows are rebuilt only when the lines differ from those shown. The link and the box are
    /// exclusive: no model hides both, a model that does not stand shows the link, and a model that
    /// stands shows the box.
    /// </summary>
    public void ShowClarify(long id, ValueList<TalkLine> lines, ClarifyModel? model)
    {
        if (!lines.Equals(shownTalk))
        {
            shownTalk = lines;
            talk.Children.Clear();
            foreach (var line in lines) talk.Children.Add(TalkRow(line));
        }
        talk.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Bind(id);
        clarifyPlace.Visibility = model is null ? Visibility.Collapsed : Visibility.Visible;
        var stands = model?.Stands ?? false;
        // clarifyField returns words to load, or null to leave the box as typed, and whether focus
        // should be given this time.
        var (text, given) = clarifyField.Show(id, model, clarifyBox.Text);
        if (text is not null) clarifyBox.Load(text);
        clarifyLink.Visibility = model is not null && !stands
            ? Visibility.Visible : Visibility.Collapsed;
        clarifyBox.Visibility = stands ? Visibility.Visible : Visibility.Collapsed;
        clarifyBox.ShowHold(stands ? model!.KeyHold : null);
        // The remaining calls read the model, so they are skipped when there is none.
        if (model is null) return;
        clarifyBox.Show(model.Placeholder, false, model.CanSend);
        clarifyBox.Hovers(null, model.SendHover);
        if (given)
        {
            // Focus and the caret at the end are given once, when the words are loaded.
            var box = clarifyBox.Box;
            // Focus and caret placement are queued on the dispatcher so they run after the current
            // update instead of inside it.
            box.DispatcherQueue?.Enqueue(() =>
            {
                box.Focus(FocusState.Programmatic);
                box.Select(box.Text.Length, 0);
            });
        }
    }

    /// <summary>
    /// An own line becomes a right-aligned bubble with a session mark laid over it in the same cell
    /// and a 48-pixel left inset. Any other line puts an agent glyph in an auto-width column beside
    /// the words, with a 48-pixel right inset. Either row is named for assistive tech by the spoken
    /// form of the line.
    /// </summary>
    private FrameworkElement TalkRow(TalkLine line)
    {
        var text = Look.Words(line.Text, step ? 15 : 14,
            lineHeight: step ? 21 : 20);
        FrameworkElement row;
        if (line.Own)
        {
            var chip = new Border { CornerRadius = new CornerRadius(16), Child = text };
            Look.OwnBubble(chip, line.Hand, new Thickness(12, 7, 12, 7));
            var aiTalk = new AiSessionMark();
            aiTalk.Show(line.Hand.Mark);
            row = new Grid
            {
                Margin = new Thickness(48, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { chip, aiTalk },
            };
        }
        else
        {
            var glyph = new AgentGlyph
            {
                Side = 16,
                Mark = line.Mark,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            row = new Grid
            {
                ColumnSpacing = 8,
                Margin = new Thickness(0, 0, 48, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children = { glyph },
            };
            Grid.SetColumn(text, 1);
            ((Grid)row).Children.Add(text);
        }
        AutomationProperties.SetName(row, line.Spoken);
        return row;
    }

    /// <summary>
    /// Takes one of three paths. When the need and the model are both unchanged, it only redraws
    /// ticks and the hint. When only picture contents changed, it refreshes the pictures in place.
    /// Otherwise it clears and rebuilds every row. Box state, chips and tracker settings are
    /// updated on all three paths.
    /// </summary>
    public void Show(long id, OptionsModel model, AnswerBoxModel box, bool canSend)
    {
        var sameId = optionsOf == id;
        var sameOptions = sameId && model == shown;
        // A null draft or null ticks from boxLoad means keep what is shown; remembered ticks
        // replace the current set.
        var (draft, ticks) = boxLoad.Show(id, model, box);
        if (draft is not null) answerBox.Load(draft);
        if (ticks is { } rememberedTicks)
        {
            ticked.Clear();
            ticked.UnionWith(rememberedTicks);
            // The remembered ticks are reported only when there are any.
            if (rememberedTicks.Count > 0) answers.TicksShown(id, box.Given);
        }
        // Bind runs before optionsOf is set; a new id resets the sending hint so that no hint from
        // the old need stays up.
        Bind(id);
        optionsOf = id;
        clicks.Questions = model.OfQuestions;
        clarifyClicks.Questions = model.OfQuestions;
        filesWait = box.FilesWait;
        answerBox.Show(box.Placeholder, box.ShowsPlus, canSend);
        answerBox.ShowHold(box.KeyHold);
        answerBox.Hovers(box.PlusHover, box.SendHover);
        // Chips are rebuilt on every Show, and each chip view reports back with the id of this
        // Show.
        answerBox.ShowChips(box.Chips.Select<FileChip, UIElement>(chip => new FileChipView(
            chip,
            (c, again) => answers.Chip(id, c, again))).ToList());
        if (sameOptions)
        {
            DrawTicks();
            Wait(model.WaitingPress, false);
            return;
        }
        // Only the pictures changed: they are refreshed in place.
        if (sameId && pictures.Count > 0 &&
            model.Pictures.Count == pictures.Count &&
            model with { Pictures = shown.Pictures } == shown)
        {
            shown = model;
            // Reading shown inside the click handlers, rather than a captured model, lets the rows
            // kept here act on the new model.
            for (var i = 0; i < pictures.Count; i++) pictures[i].Show(model.Pictures[i], answers.Picture(model.Pictures[i]));
            DrawTicks();
            Wait(model.WaitingPress, false);
            return;
        }
        shown = model;
        options.Children.Clear();
        rows.Clear();
        pictures.Clear();
        // Pictures are used only when there is one per label: 4 labels with 4 pictures make a
        // grid, while 4 labels with 3 pictures make a plain list.
        var pictured = model.Pictures.Count > 0 && model.Pictures.Count == model.Labels.Count;
        var grid = pictured ? PictureGrid(model.Labels.Count) : null;
        for (var i = 0; i < model.Labels.Count; i++)
        {
            // A copy of the loop variable, because every closure over the for variable would see
            // its final value.
            var choice = i;
            var label = model.Labels[i];
            // The given and primary looks apply only to the first option.
            var button = Row(label, model.Kind == OptionsKind.Ticks, model.SendingWords,
                pictured, model.Gives && i == 0, model.SendsProposal && i == 0);
            // An absent option still gets a button, so that rows stays aligned with label indices,
            // but only its muted words are placed on screen.
            var absent = model.Absent.Contains(i);
            Watch(button);
            button.Click += (_, _) =>
            {
                // The model turns the click into a press, a reply or a tick.
                var clicked = shown.Click(choice, false);
                switch (clicked.Kind)
                {
                    case OptionClickKind.Press:
                        if (SecondClick()) break;
                        if (shown.OfQuestions) answers.PressQuestion(need, shown.Question, clicked.Index);
                        else answers.Press(need, clicked.Index);
                        break;
                    case OptionClickKind.Reply:
                        // The words load into the answer box and nothing is sent.
                        if (clicked.Words is { } sendOn && !SecondClick() &&
                            answers.Reply(need, sendOn) is { } typed)
                        {
                            answerBox.Load(typed);
                            // The focus and the caret at the end of the loaded words are given
                            // only while the need waits on files.
                            if (filesWait)
                            {
                                answerBox.Box.Focus(FocusState.Programmatic);
                                answerBox.Box.Select(typed.Length, 0);
                            }
                        }
                        break;
                    case OptionClickKind.Tick:
                        // Toggles: an index that cannot be removed was not ticked, so it is added.
                        if (!ticked.Remove(clicked.Index)) ticked.Add(clicked.Index);
                        DrawTicks();
                        break;
                }
            };
            FrameworkElement face;
            if (absent) face = OptionWords(label);
            else
            {
                var recommended = model.Recommended == i;
                // A recommended option is wrapped with its badge; the wrapper, not the bare
                // button, goes into the layout.
                face = recommended ? Recommended(button, model.RecommendedMark, model.RecommendedWords) : button;
            }
            if (grid is null) options.Children.Add(face);
            else
            {
                var picture = new OptionPictureView(
                    () => shown.Click(choice, true).Picture,
                    answers.OpenFile,
                    answers.ReadAgain);
                picture.Show(model.Pictures[i], answers.Picture(model.Pictures[i]));
                if (absent) picture.Visibility = Visibility.Collapsed;
                pictures.Add(picture);
                // Three cards per grid line, each card taking two grid rows: option 4 gives card 1
                // and column 1, so its picture sits in row 2 and its face in row 3.
                var card = i / 3;
                var column = i % 3;
                Grid.SetRow(picture, card * 2);
                Grid.SetColumn(picture, column);
                grid.Children.Add(picture);
                Grid.SetRow(face, card * 2 + 1);
                Grid.SetColumn(face, column);
                grid.Children.Add(face);
            }
        }
        if (grid is not null) options.Children.Add(grid);
        // The tick send button follows the options and shows only once something is ticked.
        if (model.Kind == OptionsKind.Ticks) options.Children.Add(sendTicks);
        DrawTicks();
        // redrawn is true because the rows are new, so a hint already showing is drawn again on
        // them.
        Wait(model.WaitingPress, true);
    }

    private void Bind(long id)
    {
        // The same id keeps the hint state; a new id clears it.
        if (id == need) return;
        need = id;
        Wait(null, false);
    }

    // The sending hint belongs to the need and its press, and shows one second after the press.
    private void Wait(int? choice, bool redrawn)
    {
        // The current state is kept when it is for the same need and choice, so a repeated Show
        // does not restart the one-second wait; a new press starts a fresh wait, and no press
        // gives None.
        var now = choice is { } press
            ? sending is Sending.Waits w && w.Need == need && w.Choice == press ? sending :
              sending is Sending.Shows s && s.Need == need && s.Choice == press ? sending :
              new Sending.Waits(need, press)
            : Sending.None;
        // Record equality makes this a value comparison.
        if (now == sending)
        {
            if (redrawn && sending is Sending.Shows) DrawSending(true);
            return;
        }
        sending = now;
        // The timer is stopped and all hints hidden before a new wait starts; the waiting state
        // itself draws nothing.
        sendingTimer?.Stop();
        DrawSending(false);
        if (sending is Sending.Waits) sendingTimer?.Start();
    }

    private void SendingShows()
    {
        // A tick that arrives after the state has moved on does nothing.
        if (sending is not Sending.Waits waits) return;
        sending = new Sending.Shows(waits.Need, waits.Choice);
        DrawSending(true);
    }

    private FrameworkElement Recommended(Button row, MarkLook? mark, string words)
    {
        // Mixes two channels in the range 0 to 1, clamps, and scales to a byte: behind 0 and tint
        // 1 at 0.25 give 0.25 times 255 = 63.75, so 64.
        static byte Mix(double i, double l, double by) =>
            (byte)Math.Round(Math.Clamp(i * (1 - by) + l * by, 0, 1) * 255);
        var tint = Look.Tint(mark).Colour;
        // The ink channels are in the range 0 to 1; with no mark the ink starts from white.
        var inkOf = mark?.Light ?? new Rgb(1, 1, 1);
        var behind = step ? Look.Canvas : Look.Surface;
        var plate = Color.FromArgb(255, Mix(behind.R / 255d, tint.R / 255d, 0.25),
            Mix(behind.G / 255d, tint.G / 255d, 0.25), Mix(behind.B / 255d, tint.B / 255d, 0.25));
        // The ink moves halfway toward white: a channel of 0.2 becomes 0.6, which is 153.
        var ink = Color.FromArgb(255, Mix(inkOf.Red, 1, 0.5), Mix(inkOf.Green, 1, 0.5),
            Mix(inkOf.Blue, 1, 0.5));
        var badgeWords = Look.Words(words, 12, 15, Look.Brush(ink));
        badgeWords.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        badgeWords.VerticalAlignment = VerticalAlignment.Center;
        var badgeGlyph = Look.Glyph(mark, 14);
        badgeGlyph.VerticalAlignment = VerticalAlignment.Center;
        // The negative top margin lifts the badge over the row's top edge; it is not hit-testable,
        // so clicks reach the row beneath it.
        var badge = new Border
        {
            Background = Look.Brush(plate),
            BorderBrush = Look.Brush(Color.FromArgb(204, tint.R, tint.G, tint.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3, 1, 8, 1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -10, 12, 0),
            IsHitTestVisible = false,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children = { badgeGlyph, badgeWords },
            },
        };
        // The badge is the row's ornament: the row speaks it.
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
        // The badge words are added to the row's name, after a comma.
        AutomationProperties.SetName(row, AutomationProperties.GetName(row) + ", " + words);
        return new Grid
        {
            Margin = new Thickness(0, step ? 10 : 8, 0, 0),
            Children = { row, badge },
        };
    }

    /// <summary>
    /// Paints each row's check box from the tick set by option index; rows without ticks hold an
    /// unused check, and painting it does nothing on screen.
    /// </summary>
    private void DrawTicks()
    {
        for (var i = 0; i < rows.Count; i++)
        {
            var on = ticked.Contains(i);
            rows[i].Border.Background = on ? Look.Brush(Look.Accent) : Look.Brush(Look.White(0));
            rows[i].Border.BorderBrush = on ? Look.Brush(Look.Accent) : Look.Brush(Look.White(0.45));
            rows[i].Check.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }
        sendTicksWords.Text = OptionsModel.SendWords(ticked.Count);
        AutomationProperties.SetName(sendTicks, sendTicksWords.Text);
        sendTicks.Visibility = shown.Kind == OptionsKind.Ticks && ticked.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Whether sending is allowed is left to answers, given the need and the tick count.
        sendTicks.IsEnabled = answers.CanSendTicks(need, ticked.Count);
    }

    private void DrawSending(bool on)
    {
        // Both Waits and Shows name a choice, but a hint appears only when on is true.
        var giving = sending switch
        {
            Sending.Shows shown => (int?)shown.Choice,
            Sending.Waits waits => waits.Choice,
            _ => null,
        };
        for (var i = 0; i < rows.Count; i++)
            rows[i].Sending.Visibility = on && giving == i ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Three equal columns and two auto rows per line of three cards: 7 options make 3 lines, so 6
    /// rows.
    /// </summary>
    private Grid PictureGrid(int count)
    {
        double gap = step ? 8 : 7;
        // Two grid rows per card: the picture above its row.
        var grid = new Grid { ColumnSpacing = gap, RowSpacing = gap };
        for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Integer ceiling of count divided by 3.
        var lines = (count + 3 - 1) / 3;
        for (var i = 0; i < lines * 2; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        return grid;
    }

    private FrameworkElement OptionWords(string label)
    {
        // The padding matches Row, so absent options line up with the live ones.
        var words = Look.Words(label, step ? 15 : 14, 20, Look.Muted);
        Blocks.Fill(words, label, Look.Muted);
        AutomationProperties.SetName(words, label);
        return new Border
        {
            BorderThickness = new Thickness(1),
            Padding = step ? new Thickness(14, 11, 14, 11) : new Thickness(12, 10, 12, 10),
            Child = words,
        };
    }

    // A white face with dark words: 0.94 at rest, 1.0 under the pointer, 0.78 while pressed.
    private static readonly SolidColorBrush GiveRest = Look.Brush(Look.White(0.94));
    /// <summary>
    /// Static brushes are shared by every instance and every row.
    /// </summary>
    private static readonly SolidColorBrush GiveLit = Look.Brush(Look.White(1));
    private static readonly SolidColorBrush GivePressed = Look.Brush(Look.White(0.78));
    private static readonly SolidColorBrush OnWhite = Look.Brush(Color.FromArgb(235, 0, 0, 0));
    private static readonly SolidColorBrush OnWhiteMuted = Look.Brush(Color.FromArgb(153, 0, 0, 0));

    /// <summary>
    /// Builds one option button and records its check box, glyph and hint in rows. gives or primary
    /// switch it to the white face with dark words. A tick row leads with a check box, a gives row
    /// with an icon and 8 pixels of spacing, and any other row with nothing and no spacing.
    /// </summary>
    private Button Row(string label, bool tick, string sendingWords, bool underPicture = false,
                       bool gives = false, bool primary = false)
    {
        var given = gives || primary;
        var words = Look.Words(label, step ? 15 : 14, 20, given ? OnWhite : null);
        Blocks.Fill(words, label, given ? OnWhite : null);
        var check = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),  VerticalAlignment = VerticalAlignment.Center,
        };
        var checkGlyph = Icons.Of(Icons.Check, Look.Brush(Color.FromArgb(255, 255, 255, 255)), 12);
        checkGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        checkGlyph.VerticalAlignment = VerticalAlignment.Center;
        check.Child = checkGlyph;
        var sending = Look.Words(sendingWords, 12, 16, given ? OnWhiteMuted : Look.Muted);
        sending.VerticalAlignment = VerticalAlignment.Center;
        sending.Visibility = Visibility.Collapsed;
        var row = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        if (tick) row.Children.Add(check);
        else if (gives)
        {
            row.Children.Add(new FontIcon
            {
                Glyph = "\uE8D7",
                FontSize = step ? 14 : 12,
                Foreground = OnWhite,
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.ColumnSpacing = 8;
        }
        else row.ColumnSpacing = 0;
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        Grid.SetColumn(sending, 2);
        row.Children.Add(sending);
        // The tuple's Border is the check box and its Check is the glyph, which DrawTicks paints
        // and shows.
        rows.Add((check, checkGlyph, sending));
        if (underPicture) row.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = underPicture ? VerticalAlignment.Stretch : VerticalAlignment.Top,
            Content = new Border
            {
                Background = given ? GiveRest : Look.Brush(Look.White(0.05)),
                BorderBrush = Look.Brush(Look.White(0.1)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = step ? new Thickness(14, 11, 14, 11) : new Thickness(12, 10, 12, 10),
                MinHeight = step ? 44 : 0,
                Child = row,
            },
        };
        if (given)
        {
            // The given face follows the pointer and the press itself.
            var face = (Border)button.Content;
            button.PointerEntered += (_, _) => face.Background = GiveLit;
            button.PointerExited += (_, _) => face.Background = GiveRest;
            button.PointerCanceled += (_, _) => face.Background = GiveRest;
            button.PointerCaptureLost += (_, _) => face.Background = GiveRest;
            // Again handledEventsToo, because the Button handles press and release itself and the
            // face would otherwise not follow them.
            button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) =>
                face.Background = GivePressed), true);
            button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) =>
                face.Background = GiveLit), true);
        }
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// The hint's states: idle, waiting one second after a press, and showing; each waiting or
    /// showing state is bound to the need and the choice. None is one shared Idle, and record
    /// equality lets Wait compare states by value.
    /// </summary>
    private abstract record Sending
    {
        public static readonly Sending None = new Idle();

        public sealed record Idle : Sending;

        public sealed record Waits(long Need, int Choice) : Sending;

        public sealed record Shows(long Need, int Choice) : Sending;
    }
}
