/*
 * Two pages for joining as a member, each building a fixed-width column of WinUI controls and
 * refreshing from a shared-links snapshot through Show. The check page waits until
 * SharedLinkTyped.Check accepts the typed number, then passes it to context.Members.Confirm. It
 * ends itself after a Third answer, or when the snapshot shows its link still checking with no
 * checks left. The code page turns typed or pasted text into a hyphenated form, starts a lookup
 * through StartCode when a whole code is recognised, and reports CodeState on each Show until
 * Detach is called.
 */
using Valberix.App.Design;
using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.Cards;
using Valberix.Windows.Pages.FirstRun;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;
using VirtualKey = global::Windows.System.VirtualKey;

namespace Valberix.Windows.Pages.Members;

internal sealed class MemberCheckPage : IMemberPage
{
    private readonly MemberBox digits;
    private readonly TextBlock line;
    private readonly MemberContext context;
    private readonly Guid link;
    /// <summary>
    /// May be null; it is passed as is to every Words call that picks this page's wording.
    /// </summary>
    private readonly SharedLinkPurpose? kind;

    // Set once the check can no longer be answered; the box and its line
    // are hidden and only the closing words stay.
    private bool ended;

    private readonly StackPanel column = new() { Width = 560 };

    public MemberCheckPage(MemberContext context, MemberLinkView check)
    {
        this.context = context;
        link = check.Id;
        kind = check.Link.Kind;

        SharedLinkWords words = context.Members.Words;
        column.Children.Add(MemberLook.Title(words.CheckTitle));

        digits = new("0000", 140, 48, 22, centred: true, spaced: true, null) { Margin = new(0, 22, 0, 0) };
        // Caps the box at eight characters.
        digits.Box.MaxLength = 8;
        digits.Box.TextChanged += (_, _) => Typed();
        column.Children.Add(digits);

        line = MemberLook.Muted(words.CheckLine(kind));
        wrong.Margin = line.Margin = new(0, 16, 0, 0);
        column.Children.Add(line);
        wrong.Visibility = Visibility.Collapsed;
        column.Children.Add(wrong);

        column.Loaded += (_, _) => digits.Box.Focus(FocusState.Programmatic);
    }

    public FrameworkElement View => column;

    // True once this page has ended.
    public bool Holds => ended;

    public void Show(SharedLinksSnapshot snapshot)
    {
        if (ended) return;
        // If the link is missing from the snapshot, view is null and the pattern below fails, so
        // the page carries on unchanged.
        MemberLinkView? view = snapshot.Links.FirstOrDefault(view => view.Id == link);
        if (view is { ChecksLeft: 0, Link.Phase: SharedLinkPhase.Checking }) End();
    }

    private readonly TextBlock wrong = FirstRun.StepControls.Warning("");

    private void Typed()
    {
        if (ended) return;
        // Check returns null for input it cannot use yet, so partial typing sends nothing.
        string? number = SharedLinkTyped.Check(digits.Box.Text);
        if (number == null) return;

        // A null result, or any kind other than Wrong or Third, leaves the page as it is.
        SharedLinkCheckKind? answer = context.Members.Confirm(link, number)?.Kind;
        if (answer == null) return;
        switch (answer.Value)
        {
            case SharedLinkCheckKind.Wrong:
                wrong.Text = context.Members.Words.CheckWrong(kind);
                wrong.Visibility = Visibility.Visible;
                // Clearing raises TextChanged, which re-enters Typed with empty text.
                digits.Box.Text = "";
                break;
            case SharedLinkCheckKind.Third:
                End();
                break;
        }
    }

    private void End()
    {
        // Set first so that later Typed and Show calls return at once.
        ended = true;
        digits.Visibility = line.Visibility = Visibility.Collapsed;
        // The warning block is reused to show the closing words.
        wrong.Text = context.Members.Words.CheckEnd(kind);
        wrong.Visibility = Visibility.Visible;
    }
}

internal sealed class MemberCodePage : IMemberPage
{
    private readonly MemberContext context;
    private readonly Action<string> started;

    private readonly MemberBox field;
    private readonly StackPanel column = new() { Width = 500 };
    private readonly TextBlock line = FirstRun.StepControls.Warning("");
    private readonly ShimmerText looking = MemberLook.Moving("Looking up code…", 15, 21);

    // The code being looked up.
    private string? code;
    /// <summary>
    /// Text last written by Place; Typed compares against it to skip the TextChanged raised by that
    /// write.
    /// </summary>
    private string placed = "";
    private bool detached;

    public MemberCodePage(MemberContext context, string? code, Action<string> started)
    {
        this.context = context;
        this.started = started;

        Button paste = Capsules.Outline("Paste", null);
        paste.Click += (_, _) => { if (PasteGuard.Clipboard(100001) is { } text) Take(text); };
        field = new("XXXX-XXXX", 380, height: 50, size: 22, centred: false, spaced: false, inside: paste);
        field.Box.TextChanged += (_, _) => Typed();
        // Enter is always swallowed, but it starts a lookup only when the text parses as a whole
        // code.
        field.Box.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            if (SharedLinkTyped.Code(field.Box.Text) is { Kind: TypedCodeKind.Code, Value: { } value })
                Go(value);
        };

        column.Children.Add(MemberLook.Title("Join with a code"));
        TextBlock aside = MemberLook.Muted("Ask the person who runs Valberix at your company for a code.");
        aside.Margin = new(0, 10, 0, 0);
        column.Children.Add(aside);

        field.Margin = new(0, 24, 0, 0);
        column.Children.Add(field);
        looking.Margin = line.Margin = new(0, 14, 0, 0);
        line.Visibility = looking.Visibility = Visibility.Collapsed;
        column.Children.Add(line);
        column.Children.Add(looking);
        column.Loaded += (_, _) => field.Box.Focus(FocusState.Programmatic);

        // A code supplied here is shown but not started; the next Show reports whatever state it
        // already has.
        if (code != null) { this.code = code; Place(SharedLinkTyped.ShownCode(code)); }
    }

    public FrameworkElement View => column;

    public void Detach() => detached = true;

    public void Show(SharedLinksSnapshot snapshot)
    {
        if (detached) return;
        SharedLinkCodeState? state = code == null ? null : context.Members.CodeState(code);

        bool working = state?.Stage is SharedLinkCodeStage.Finding;
        looking.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        looking.Shimmer = working && !context.ReduceMotion();

        // Finding or Link clears the line. Any other stage leaves the previous words in place.
        if (state is { Stage: SharedLinkCodeStage.Line, Line: { } stopped })
            Say(context.Members.Words.Line(stopped));
        else if (working || state is { Stage: SharedLinkCodeStage.Link })
            Say(null);
    }

    private void Take(string text)
    {
        TypedCode typed = SharedLinkTyped.Code(text);
        if (typed.Kind == TypedCodeKind.Code)
        {
            Place(SharedLinkTyped.ShownCode(typed.Value!));
            Go(typed.Value!);
            return;
        }

        code = null;
        looking.Visibility = Visibility.Collapsed;
        looking.Shimmer = false;

        string trimmed = text.Trim();
        // Non-code text is copied into the field only if it fits the nine-character code form and
        // is a single line. Longer or multi-line pastes leave the field untouched.
        if (trimmed.Length <= "XXXX-XXXX".Length && !trimmed.Contains('\n') && !trimmed.Contains('\r'))
            Place(trimmed);
        Say(typed.Kind == TypedCodeKind.Fault ? context.Members.Words.TypingFault : null);
    }

    private void Typed()
    {
        // Returns on the echo of Place's own write, which would otherwise rerun the parse.
        if (field.Box.Text == placed) return;
        TypedCode typed = SharedLinkTyped.Code(field.Box.Text);
        if (typed.Kind == TypedCodeKind.Code)
        {
            Place(SharedLinkTyped.ShownCode(typed.Value!));
            Go(typed.Value!);
            return;
        }

        code = null;
        looking.Visibility = Visibility.Collapsed;
        looking.Shimmer = false;
        if (typed.Kind == TypedCodeKind.Fault) { Say(context.Members.Words.TypingFault); return; }

        // Keeps only ASCII letters, uppercased, with a hyphen after the fourth. For example
        // "ab1cdef" becomes "ABCDEF" and then "ABCD-EF".
        string letters = new(field.Box.Text.Where(char.IsAsciiLetter).Select(char.ToUpperInvariant).ToArray());
        Place(letters.Length > 4 ? letters[..4] + "-" + letters[4..] : letters);
        Say(null);
    }

    private void Go(string whole)
    {
        // Skips the call while detached, or when this same code is already being looked up. This
        // keeps repeated Enter presses and re-parses from restarting the lookup.
        if (detached || (whole == code &&
            context.Members.CodeState(whole)?.Stage is SharedLinkCodeStage.Finding)) return;
        code = whole;
        // A null from StartCode means the lookup could not begin, so NotNow is shown and started
        // is not called.
        if (context.Members.StartCode(whole) == null) Say(context.Members.Words.NotNow);
        else started(whole);
    }

    private void Place(string words)
    {
        placed = words;
        if (field.Box.Text == words) return;
        field.Box.Text = words;
        // Puts the caret at the end so typing continues after the rewritten text.
        field.Box.SelectionStart = words.Length;
    }

    private void Say(string? words)
    {
        line.Text = words ?? "";
        line.Visibility = words == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
