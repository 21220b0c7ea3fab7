using Valberix.Core;
using Valberix.Owner.Vault;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.FirstRun;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.ViewManagement;

namespace Valberix.Windows.Pages.Cards;

// A form for saving a secret to the vault, shown either as a card in the conversation or alone
// on a page: its fields, who may use the secret, and the steps once it is saved.
internal sealed class KeyFormView : StackPanel
{
    private readonly KeyFormAt place;

    // The form's sections: secrets already in the vault, the fields, who can use it, the vault
    // not answering, and the steps once saved.
    private readonly KeyFormView.Section fits;
    private readonly KeyFormView.Section rows;
    private readonly KeyFormView.Section access;
    private readonly KeyFormView.Section noVault;
    private readonly KeyFormView.Section saved;

    private readonly Border rowsCard = Card();
    private readonly Border accessCard = Card();
    private readonly Border savedCard = Card();
    private readonly Border noVaultCard = Card();
    private readonly Border fitsCard = Card();

    private readonly Grid rowsPanel = new();

    // The form's fields by themselves, not on a card.
    private readonly StackPanel alonePanel = new() { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };

    private readonly StackPanel accessPanel = new();
    private readonly StackPanel savedPanel = new();
    private readonly StackPanel fitsPanel = new();
    private readonly Grid rowsHost = new();
    private readonly TextBlock message = Look.Words("", 12, 16, Look.Orange, false, true);
    private readonly Grid actions = new() { ColumnSpacing = 8, RowSpacing = 0 };
    private readonly StackPanel trailing = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly Field clarifyBox;

    // What the form is doing right now, in one sentence, while a call it made is still running.
    // The sentence waits a second before it shows, so ordinary calls stay quiet.
    private readonly ShimmerText waitWords = new();
    private readonly Grid waitRow = new() { Padding = new Thickness(16, 12, 16, 12), Visibility = Visibility.Collapsed };
    private readonly DispatcherQueueTimer? waitTimer;

    // The fields that survive a redraw, by row id.
    private readonly Dictionary<string, KeyField> fields = new();
    private readonly List<KeyFormView.KeyRow> rowViews = new();
    /// <summary>
    /// Rows holding a field, by row id, kept across layouts so the field and its text outlive a
    /// re-placing.
    /// </summary>
    private readonly Dictionary<string, KeyFormView.KeyRow> fieldRows = new(StringComparer.Ordinal);
    private readonly List<FrameworkElement> rules = new();
    private readonly KeyViewPresence presence = new();

    // Each act's button, by what it does.
    private readonly Dictionary<KeyButton, Button> buttons = new();
    private readonly Button noVaultRetry;

    /// <summary>
    /// It can stay set while unsubscribed, between Unloaded and Loaded.
    /// </summary>
    private KeyFormShelf.Hold? hold;
    private KeyClarifyDrafts? drafts;
    private Uri? hub;
    private string? database;
    /// <summary>
    /// Names and marks pass through unchanged until Show supplies the real ones.
    /// </summary>
    private Func<string, string> label = n => n;
    private Func<string, MarkLook?> face = _ => null;
    private bool detailsOpen;
    private KeyFormLook? shown;
    /// <summary>
    /// Each key is what its section was last drawn from; an empty key means the section has not
    /// been drawn yet.
    /// </summary>
    private string shownRows = "", shownAccess = "", shownSaved = "", shownButtons = "", shownFits = "";
    private string clarifyText = "";
    private bool waitHeld;

    // Set when the buttons are rebuilt, so the next fit is applied even if the rows look unchanged.
    private bool fitting = true;

    public event Action<KeySaveLook?>? Looked;
    public event Action? Ended;

    private static Border Card() => new()
    {
        Background = Look.SurfaceBrush,
        BorderBrush = Look.CardEdge,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
    };

    // Where the form stands: a card in the conversation, or alone on a page.
    public KeyFormView(KeyFormAt place)
    {
        this.place = place;
        Spacing = 14;
        var alone = place == KeyFormAt.Sheet;
        HorizontalAlignment = alone ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        if (place == KeyFormAt.Card)
        {
            // A card joins the history's surface instead of doing second duty as an edge: the
            // last card a conversation ends on must not read as an input box.
            foreach (var card in new[] { fitsCard, rowsCard, accessCard, savedCard, noVaultCard })
                card.Background = Look.Brush(Look.White(0.03));
        }

        fits = new KeyFormView.Section("In the vault already");
        rows = new KeyFormView.Section("Add secret");
        access = new KeyFormView.Section("Who can use it");
        noVault = new KeyFormView.Section("Add secret");
        saved = new KeyFormView.Section("Saved");

        fitsCard.Child = fitsPanel;
        fits.Place.Children.Add(fitsCard);

        rowsCard.Child = rowsPanel;
        rowsHost.Children.Add(rowsCard);
        rowsHost.Children.Add(alonePanel);
        rows.Place.Children.Add(rowsHost);
        accessCard.Child = accessPanel;
        access.Place.Children.Add(accessCard);
        savedCard.Child = savedPanel;
        saved.Place.Children.Add(savedCard);

        noVault.Place.Children.Add(noVaultCard);
        noVaultRetry = Buttons.Plain("Try again");
        AutomationProperties.SetAutomationId(noVaultRetry, "secret-vault-retry");
        // Try again restarts the form's own start, not this view.
        noVaultRetry.Click += (_, _) => { if (hold is { } h) h.Form.StartAsync(); };
        noVaultCard.Child = MarkRow(null, "Valberix Vault does not answer",
            "Nothing was sent. Try again in a moment.", null, noVaultRetry);

        waitRow.Children.Add(waitWords);
        // With no dispatcher queue on this thread there is no timer, and a held wait line is not
        // revealed by a tick.
        waitTimer = DispatcherQueue.GetForCurrentThread()?.CreateTimer();
        if (waitTimer is { } timer)
        {
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.IsRepeating = false;
            timer.OnTick(() => { waitHeld = false; DrawWait(); });
        }

        message.IsTextSelectionEnabled = true;
        message.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(message, "secret-message");

        // Read out when it appears, not when the cursor comes to rest over it.
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);

        if (alone)
        {
            message.TextAlignment = TextAlignment.Center;
            message.HorizontalAlignment = HorizontalAlignment.Center;
            message.FontSize = 15;
            message.LineHeight = 21;
        }

        clarifyBox = new Field(alone ? 44 : 40, alone ? 15 : 14, 16, null, 8)
            { Visibility = Visibility.Collapsed };
        clarifyBox.Typed += ClarifyTyped;
        clarifyBox.Sent += () => _ = ClarifyAsync();
        clarifyBox.Hovers(null, "Send this message");
        AutomationProperties.SetAutomationId(clarifyBox.Box, "secret-clarify-words");

        // Exposed as a button with a name of its own: the arrow is all an accessible name wouldn't
        // otherwise have. A button with no name leaves the user to guess what it reads.
        AutomationProperties.SetName(clarifyBox.SendButton, "Send message");
        if (alone)
        {
            clarifyBox.Width = 380;
            clarifyBox.HorizontalAlignment = HorizontalAlignment.Center;
        }

        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (alone)
        {
            trailing.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumnSpan(trailing, 3);
        }
        else
        {
            trailing.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(trailing, 2);
            actions.SizeChanged += (_, _) =>
            {
                // Refit the buttons once the row's new width is known.
                var queue = DispatcherQueue;
                if (queue is null) return;
                queue.Enqueue(FitActions);
            };
        }

        actions.Children.Add(trailing);

        foreach (var section in new FrameworkElement[] { fits, rows, access, noVault, saved })
            Children.Add(section);

        // The message sits under the sections; on the alone page the correction box comes after the buttons.
        Children.Add(message);
        if (!alone) Children.Add(clarifyBox);
        Children.Add(actions);
        if (alone) Children.Add(clarifyBox);

        // Only the width decides where the fields sit, so height changes do not re-build the card.
        SizeChanged += (_, e) =>
        {
            if (e.PreviousSize.Width == e.NewSize.Width) return;
            var queue = DispatcherQueue;
            if (queue is null) return;
            queue.Enqueue(Draw);
        };

        // Unloaded, the fields let go of their values and the form stops being listened to while
        // it stays held; loaded again, it is watched and drawn anew.
        Unloaded += (_, _) =>
        {
            // An unload that presence does not count leaves the fields and the subscription as
            // they are.
            if (!presence.Unloaded()) return;
            foreach (var field in fields.Values) field.LetGo();
            // Kept, so a later Loaded finds the hold and rewatches it.
            Watch(null, keep: true);
        };
        Loaded += (_, _) =>
        {
            presence.Loaded();
            if (hold is { } h) Watch(h);
            Draw();
        };
    }

    // Shows whichever secret's form is now the current one.
    public void Show(
        KeyFormShelf.Hold next,
        KeyClarifyDrafts words,
        Uri at,
        string generation,
        bool details,
        Func<string, string> names,
        Func<string, MarkLook?> faces)
    {
        drafts = words;
        hub = at;
        database = generation;
        label = names;
        face = faces;
        detailsOpen = details;
        // The same hold shown again keeps its fields, buttons and draft. Only a different hold
        // clears the view and reloads the correction box.
        if (!ReferenceEquals(hold, next))
        {
            Watch(next);
            foreach (var field in fields.Values) field.LetGo();
            fields.Clear();
            foreach (var button in buttons.Values) Remove(button);
            buttons.Clear();
            rowViews.Clear();
            fieldRows.Clear();
            rules.Clear();
            rowsPanel.Children.Clear();
            rowsPanel.RowDefinitions.Clear();
            alonePanel.Children.Clear();
            // Empty keys force every section to be rebuilt on the next Draw.
            shownRows = shownAccess = shownSaved = shownButtons = shownFits = "";
            // With nothing shown before, the next Draw always raises Looked.
            shown = null;
            clarifyText = next.Form.Preset.Need is { } preset
                ? words.Of(at, generation, preset)
                : "";

            // A card taken up with corrections is one the user is already answering, so the card
            // comes in at the question rather than at the offer to take it.
            if (clarifyText.Length > 0) next.State.Clarifying = true;
            clarifyBox.Load(clarifyText);
        }

        // Called on every Show, but a form is started only once.
        Start(next);
        Draw();
    }

    // Puts its views out of reach when it stops being the card to look at; the form stays in the
    // shelf, so what has been filled in there is still there when it is looked at again.
    public void Release()
    {
        foreach (var field in fields.Values) field.LetGo();
        // Unlike Unloaded, this drops the hold as well, so a later Loaded has nothing to watch.
        Watch(null);
    }

    // Watches one form at a time; with keep, the form stays held while it is no longer listened to.
    private void Watch(KeyFormShelf.Hold? next, bool keep = false)
    {
        if (hold is { } previous)
        {
            // Unsubscribing first means that watching the same form again, as Loaded does, never
            // adds a second handler.
            previous.Form.Changed -= Changed;
            previous.Form.Done -= Done;
        }

        if (next is null)
        {
            // With keep, the hold stays set while unsubscribed, so Loaded can watch it again.
            // Without keep, Draw and Press have nothing to act on until Show.
            if (!keep) hold = null;
            return;
        }

        hold = next;
        next.Form.Changed += Changed;
        next.Form.Done += Done;
    }

    private void Changed()
    {
        // Posted to the view's own dispatcher queue, so Draw runs on the UI thread whichever
        // thread raised Changed. Without a queue, the change is dropped.
        var queue = DispatcherQueue;
        if (queue is null) return;
        queue.Enqueue(Draw);
    }

    private void Done(string _)
    {
        // Posted like Changed, so End runs on the UI thread.
        var queue = DispatcherQueue;
        if (queue is null) return;
        queue.Enqueue(End);
    }

    // Stops painting the form; whether its card goes with it is the page's business.
    private void End()
    {
        if (hold is null) return;
        // A form that ends forgets its correction draft, so that draft does not come back on the
        // next card.
        if (hub is not null && hold.Form.Preset.Need is { } decided)
            drafts?.Forget(hub, database, decided);
        hold.State.Clarifying = false;
        hold.Card.End();
        Ended?.Invoke();
        Draw();
    }

    // Asks the vault for what it already holds, once per form.
    private void Start(KeyFormShelf.Hold next)
    {
        // Marked before starting, so a Show that comes back through here cannot start the same
        // form twice.
        if (next.Started) return;
        next.Started = true;
        // Not awaited. The start and the lookup of existing secrets run side by side.
        next.Form.StartAsync();
        _ = FitsAsync(next);
    }

    private async Task FitsAsync(KeyFormShelf.Hold next)
    {
        // The result is stored on the form's state even if another form is showing by then, so it
        // is there when this one comes back. Only the form still shown is redrawn.
        next.State.Fits = await next.Form.FitsAsync();
        if (ReferenceEquals(hold, next)) Draw();
    }

    private void Draw()
    {
        if (hold is not { } current) return;
        var look = KeyFormLook.Of(current.Form, current.State, place, detailsOpen, clarifyText, label);
        var before = shown;
        shown = look;

        var filling = look.Phase == SecretFormPhase.Form;

        // Existing secrets are only offered while the form is being filled in and the vault holds
        // at least one.
        fits.Show(filling && look.Fits.Count > 0, look.Headings,
            "Answer with it, or save a new one below.");
        rows.Show(filling, look.Headings, look.Footer);
        access.Show(filling && look.ShowsAccess, look.Headings, null);
        noVault.Show(look.Phase == SecretFormPhase.NoVault, look.Headings, null);
        saved.Show(look.Phase == SecretFormPhase.Saved, look.Headings, null);
        // Try again is off while the form is busy.
        noVaultRetry.IsEnabled = !current.Form.Busy;

        if (filling)
        {
            DrawFits(look, current);
            DrawRows(look, current);
            if (look.ShowsAccess) DrawAccess(look, current);
        }

        if (look.Phase == SecretFormPhase.Saved)
            DrawSaved(look);

        // Fields take their values only while the view is on screen; off screen they give them up.
        foreach (var (id, field) in fields)
        {
            if (presence.OnScreen) field.Take(ValueOf(id, current.Form));
            else field.LetGo();
        }

        message.Text = look.Message ?? "";
        message.Visibility = look.Message is null ? Visibility.Collapsed : Visibility.Visible;

        DrawActions(look, current);
        DrawWait();

        // Raised on the first Draw after Show and then only when the card's look changes.
        if (before is null || before.CardLook != look.CardLook) Looked?.Invoke(look.CardLook);
    }

    // The fields and their titles, on the card or alone. They are laid out again only when the
    // rows or where they sit change, and the same fields are reused, so a draft typed in one
    // place is not lost when the card changes how it fits.
    private void DrawRows(KeyFormLook look, KeyFormShelf.Hold h)
    {
        var editing = !h.Form.Busy;
        // True only on a card where the widest title and the widest value fit side by side. A
        // false on a card is what stacks the rows.
        var stacked = look.InCard && ColumnFits(look);
        // The layout key covers each row's id, kind of value and title, plus where the fields sit.
        // Any change in these re-places the rows; anything else only refreshes placement and
        // enabled state.
        var plan = string.Join("|", look.Rows.Select(r => r.Id + ":" + r.Value + ":" + r.Title))
            + (look.FieldsAlone ? "#alone" : look.InCard ? "#card" : "#ends");
        rowsCard.Visibility = look.FieldsAlone ? Visibility.Collapsed : Visibility.Visible;
        alonePanel.Visibility = look.FieldsAlone ? Visibility.Visible : Visibility.Collapsed;
        if (plan != shownRows)
        {
            shownRows = plan;
            if (look.FieldsAlone) PlaceAlone(look, h);
            else PlaceRows(look, h);
        }

        // On a card, a width means a title column with the value beside it, and -1 stacks the
        // title above the value. Off a card, null puts the title at the start and the control at
        // the end. All rows get the same answer, so the card's columns line up.
        var column = look.InCard ? (stacked ? ColumnWidth(look) : -1) : (double?)null;
        foreach (var row in rowViews) row.Place(column);
        foreach (var row in look.Rows)
            if (fields.TryGetValue(row.Id, out var field)) field.Enabled = editing;
    }

    // Puts the rows on the card with a rule between each two. Rows that hold a field are kept
    // and put down again, not rebuilt; the rest are made anew.
    private void PlaceRows(KeyFormLook look, KeyFormShelf.Hold h)
    {
        // Only rows without a field are thrown away. Rows with a field stay in the panel and are
        // moved to their new grid row, and the rules are hidden here to be shown again as needed.
        foreach (var alone in rowViews.Where(view => !view.HoldsField).ToList())
            rowsPanel.Children.Remove(alone);
        rowViews.Clear();
        foreach (var rule in rules) rule.Visibility = Visibility.Collapsed;

        var showing = look.Rows.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // A field row that is not in the new look is collapsed, not removed, so it keeps what was
        // typed for when it comes back.
        foreach (var (id, view) in fieldRows)
            if (!showing.Contains(id)) view.Visibility = Visibility.Collapsed;

        for (var index = 0; index < look.Rows.Count; index++)
        {
            var row = look.Rows[index];
            KeyFormView.KeyRow view;
            if (fieldRows.TryGetValue(row.Id, out var shared))
            {
                view = shared;
                view.Retitle(row);
                if (fields.TryGetValue(row.Id, out var field)) field.Placeholder(row.Placeholder);
            }
            else
            {
                view = new KeyFormView.KeyRow(row, ValueView(row, h));
                if (view.HoldsField) fieldRows[row.Id] = view;
                rowsPanel.Children.Add(view);
            }

            view.Visibility = Visibility.Visible;
            // Rows sit on even grid rows and rules on the odd rows between them. With three rows,
            // the rows go to 0, 2 and 4, the rules to 1 and 3, and the wait line to 6.
            Grid.SetRow(view, 2 * index);
            if (index > 0)
            {
                var rule = RuleOver(index);
                rule.Visibility = Visibility.Visible;
                Grid.SetRow(rule, 2 * index - 1);
            }

            rowViews.Add(view);
        }

        // The wait line sits on the same card, after the last row.
        while (rowsPanel.RowDefinitions.Count < 2 * look.Rows.Count + 1)
            rowsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The wait line moves between the card, the alone panel and the saved panel. An element in
        // WinUI can have only one parent, so it is taken out of the old panel first.
        if (waitRow.Parent != rowsPanel)
        {
            Remove(waitRow);
            rowsPanel.Children.Add(waitRow);
        }

        Grid.SetRow(waitRow, 2 * look.Rows.Count);
    }

    private FrameworkElement RuleOver(int index)
    {
        // Rules are made on demand and kept. Rule i − 1 separates row i from the row before it.
        while (rules.Count < index)
        {
            var rule = Form.Rule();
            rules.Add(rule);
            rowsPanel.Children.Add(rule);
        }

        return rules[index - 1];
    }

    // The fields out of their card, one under another. Nothing is built twice — the same fields
    // move between here and the card — so what was typed into them is not lost on the way.
    private void PlaceAlone(KeyFormLook look, KeyFormShelf.Hold h)
    {
        rowViews.Clear();
        var showing = look.Rows.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var (id, field) in fields)
            if (!showing.Contains(id)) field.Visibility = Visibility.Collapsed;

        if (waitRow.Parent != alonePanel)
        {
            Remove(waitRow);
            alonePanel.Children.Add(waitRow);
        }

        var index = 0;
        foreach (var row in look.Rows)
        {
            if (fields.TryGetValue(row.Id, out var field))
                field.Placeholder(row.Placeholder);
            else
            {
                field = FieldOf(row, h, step: true);
                // New fields go in before the wait line, right after the last field placed, so the
                // wait line stays last.
                alonePanel.Children.Insert(Math.Min(index, alonePanel.Children.IndexOf(waitRow)), field);
            }

            field.Visibility = Visibility.Visible;
            index = alonePanel.Children.IndexOf(field) + 1;
        }
    }

    // Whether the title column and the widest value fit side by side in the width this view
    // has, read off its own `ActualWidth`.
    private bool ColumnFits(KeyFormLook look)
    {
        // Before the first layout ActualWidth is 0. That is read as unlimited room, so the
        // side-by-side layout is chosen until a real width arrives.
        var wide = ActualWidth > 0 ? ActualWidth : double.PositiveInfinity;
        var words = look.WidestWords.Length > 0 ? Measure(look.WidestWords, code: true) : 0;
        return KeyFormLook.ColumnFits(wide, ColumnWidth(look), words);
    }

    private static double ColumnWidth(KeyFormLook look) =>
        look.ColumnTitles.Count == 0
            ? 0
            : Math.Ceiling(look.ColumnTitles.Max(title => Measure(title, semibold: true)));

    // The width the words take at the form's text size.
    private static double Measure(string words, bool semibold = false, bool code = false)
    {
        var block = Look.Words(words, 14, 20, semibold: semibold);
        if (code) block.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        // Measured with no limit, the block reports its natural one-line width.
        block.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return block.DesiredSize.Width;
    }

    private FrameworkElement ValueView(KeyFormRow row, KeyFormShelf.Hold h)
    {
        switch (row.Value)
        {
            case KeyRowValue.Code:
                var url = Look.Words(row.Words, 14, 20, null, false, true);
                url.FontFamily = new FontFamily("Cascadia Mono, Consolas");
                url.TextWrapping = TextWrapping.Wrap;
                url.IsTextSelectionEnabled = true;
                AutomationProperties.SetAutomationId(url, row.Id);
                return url;

            case KeyRowValue.Kind:
                var kind = new FleetSelect(row.Id);
                // Changing the kind drops the 2FA row that Add 2FA code asked for.
                var login = h.Form.Login.Kind == SecretKind.Login;
                kind.Show("Kind", login ? "Login" : "API key",
                    new FleetSelect.Choice("Login", null, login,
                        () => { h.State.WithSeed = false; h.Form.SetKind(SecretKind.Login); }),
                    new FleetSelect.Choice("API key", null, !login,
                        () => { h.State.WithSeed = false; h.Form.SetKind(SecretKind.ApiKey); }));
                return kind;

            case KeyRowValue.AddSeed:
                var add = Buttons.Plain("Add 2FA code");
                AutomationProperties.SetAutomationId(add, row.Id);
                // Only the view's state changes; the form's values are untouched until a code is
                // typed.
                add.Click += (_, _) => { h.State.WithSeed = true; Draw(); };
                return add;

            default:
                return Placed(FieldOf(row, h));
        }
    }

    private KeyField FieldOf(KeyFormRow row, KeyFormShelf.Hold h, bool step = false)
    {
        // One field per row id, reused wherever the row appears.
        if (fields.TryGetValue(row.Id, out var shared))
            return shared;

        var field = new KeyField(row.Placeholder, row.Id, row.Value == KeyRowValue.Secret,
            row.Value == KeyRowValue.CodeText,
            step ? 34 : 32, step ? 15 : 14);
        if (step) field.Width = 380;
        field.Set(ValueOf(row.Id, h.Form));
        field.Changed += words => Typed(row.Id, words, h.Form);

        // Enter saves, once the form can and is still being filled in.
        field.Entered += () =>
        {
            // Enter does nothing unless the form can save and is still being filled in.
            if (h.Form.CanSave && h.Form.Phase == SecretFormPhase.Form)
                h.Form.SaveAsync();
        };
        // The note's tooltip is set once, from the note as it was when the field was made.
        if (row.Id == "secret-note")
            ToolTipService.SetToolTip(field, h.Form.Note);
        fields[row.Id] = field;
        return field;
    }

    /// <summary>
    /// Ids not listed read as empty.
    /// </summary>
    private static string ValueOf(string id, SecretForm form) => id switch
    {
        "secret-url" => form.Login.Url,
        "secret-user" => form.Login.Username,
        "secret-password" => form.Login.Password,
        "secret-env" => form.Login.Env,
        "secret-totp" => form.Login.Totp,
        "secret-note" => form.Note,
        _ => "",
    };

    private static void Typed(string id, string words, SecretForm form)
    {
        // The note is kept apart from the login and set on its own.
        if (id == "secret-note")
        {
            form.SetNote(words);
            return;
        }

        // A value equal to what the form holds makes no Edit call.
        if (ValueOf(id, form) == words) return;
        form.Edit(login =>
        {
            switch (id)
            {
                case "secret-url": login.Url = words; break;
                case "secret-user": login.Username = words; break;
                case "secret-password": login.Password = words; break;
                case "secret-env": login.Env = words; break;
                case "secret-totp": login.Totp = words; break;
            }
        });
    }

    // Secrets already in the vault's own words, and the act each one offers.
    private void DrawFits(KeyFormLook look, KeyFormShelf.Hold h)
    {
        // The key includes whether answering is possible, so the buttons are rebuilt enabled or
        // disabled when the form stops or starts being busy.
        var key = string.Join("|", look.Fits.Select(f => f.Item1)) + "|" + (!h.Form.Busy && h.Form.Writes);
        if (key == shownFits) return;
        shownFits = key;
        fitsPanel.Children.Clear();

        foreach (var (name, catalog) in look.Fits)
        {
            if (fitsPanel.Children.Count > 0)
                fitsPanel.Children.Add(Inset(Form.Rule()));
            var answer = Buttons.Plain("Answer with it");
            AutomationProperties.SetAutomationId(answer, "secret-answer-with");
            answer.IsEnabled = !h.Form.Busy && h.Form.Writes;
            var entry = catalog;
            var word = name;
            answer.Click += (_, _) => h.Form.AnswerWithAsync(word, entry);
            var mark = new FontIcon { Glyph = "\uE8D7", FontSize = 15, Foreground = Look.Text };
            fitsPanel.Children.Add(MarkRow(mark, KeyCardWords.InVault(catalog.Name), name, null, answer));
        }
    }

    // Who can use the secret: closed, one line per level of access with the agents' marks;
    // opened, a row per agent where its access can be changed.
    private void DrawAccess(KeyFormLook look, KeyFormShelf.Hold h)
    {
        // The key covers the level lines, whether the list is open, each holder's grant and busy,
        // so a change in any of them redraws the access card.
        var key = string.Join(";", look.AccessLines.Select(l => l.Level + "=" + string.Join(",", l.Agents))) + "|"
            + look.Managing + "|" + string.Join(",", look.Holders.Select(a =>
                a + "=" + (look.Access.TryGetValue(a, out var grant) ? grant.ToString() : "-"))) + "|" + h.Form.Busy;
        if (key == shownAccess) return;
        shownAccess = key;
        accessPanel.Children.Clear();

        var lines = new StackPanel();
        if (look.AccessLines.Count == 0)
            lines.Children.Add(NoAgentLine(look.Managing));
        for (var index = 0; index < look.AccessLines.Count; index++)
        {
            if (index > 0) lines.Children.Add(Inset(Form.Rule()));
            lines.Children.Add(AccessLineView(look.AccessLines[index],
                caret: index == look.AccessLines.Count - 1, open: look.Managing));
        }

        var fold = new HandButton
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = lines,
        };
        AutomationProperties.SetAutomationId(fold, "secret-access-fold");
        // The fold's accessible name reads each level with its agents' names, because the marks
        // alone say nothing to a screen reader.
        AutomationProperties.SetName(fold, look.AccessLines.Count == 0
            ? "No agent"
            : string.Join("; ", look.AccessLines.Select(line => KeyCardWords.LevelSpoken(line.Word,
                string.Join(", ", line.Agents.Select(label))))));
        AutomationProperties.SetHelpText(fold, look.Managing ? "" : "Show each agent with its access");
        fold.IsEnabled = !h.Form.Busy;
        fold.Click += (_, _) => { h.State.Managing = !h.State.Managing; Draw(); };
        accessPanel.Children.Add(fold);

        if (!look.Managing) return;

        foreach (var agent in look.Holders)
        {
            accessPanel.Children.Add(Inset(Form.Rule()));
            accessPanel.Children.Add(AgentRow(agent, look, h));
        }
    }

    private FrameworkElement AccessLineView(KeyAccessLine line, bool caret, bool open)
    {
        var grid = new Grid { Padding = new Thickness(16, 8, 16, 8), MinHeight = 40, ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A lock for Uses it; an eye for Reads it.
        var mark = new FontIcon
            { Glyph = line.Level == SecretGrant.Read ? "\uE890" : "\uE72E", FontSize = 12, Foreground = Look.Muted };
        // The glyph slot is 22 wide with 12 after it, so the words start 34 in. This matches the
        // 34 margin of "No agent" and the 34 column in front of each agent's name.
        var lockGlyph = new Grid { Width = 22, Margin = new Thickness(0, 0, 12, 0), Children = { mark } };
        var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(lockGlyph);
        head.Children.Add(Look.Words(line.Word, 14, 20, semibold: true));
        if (!open) ToolTipService.SetToolTip(head, "Show each agent with its access");
        grid.Children.Add(head);

        var columns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var agent in line.Shown)
        {
            var chip = new AgentGlyph
            {
                Side = 16,
                Mark = face(agent),
                Margin = new Thickness(columns.Children.Count == 0 ? 0 : -6, 0, 0, 0),
            };
            ToolTipService.SetToolTip(chip, label(agent));
            columns.Children.Add(chip);
        }

        Grid.SetColumn(columns, 1);
        grid.Children.Add(columns);

        if (line.Rest.Count > 0)
        {
            var more = Look.Words(KeyCardWords.More(line.Rest.Count), 12, 16, Look.Muted);
            more.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(more, string.Join(", ", line.Rest.Select(label)));
            Grid.SetColumn(more, 2);
            grid.Children.Add(more);
        }

        if (caret) grid.Children.Add(Caret(open));
        return grid;
    }

    private static FrameworkElement NoAgentLine(bool open)
    {
        var grid = new Grid { Padding = new Thickness(16, 8, 16, 8), MinHeight = 40 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var words = Look.Words("No agent", 14, 20, Look.Muted, semibold: true);
        words.Margin = new Thickness(34, 0, 0, 0);
        words.VerticalAlignment = VerticalAlignment.Center;
        if (!open) ToolTipService.SetToolTip(words, "Show each agent with its access");
        grid.Children.Add(words);
        var caret = Caret(open);
        Grid.SetColumn(caret, 1);
        grid.Children.Add(caret);
        return grid;
    }

    private static FrameworkElement Caret(bool open)
    {
        var caret = Icons.Of(open ? Icons.ChevronDown : Icons.ChevronRight, Look.Muted, 12);
        caret.VerticalAlignment = VerticalAlignment.Center;
        if (!open) ToolTipService.SetToolTip(caret, "Show each agent with its access");
        // Column 4 is the access line's last column; "No agent" moves it to its own second column.
        Grid.SetColumn(caret, 4);
        return caret;
    }

    private FrameworkElement AgentRow(string agent, KeyFormLook look, KeyFormShelf.Hold h)
    {
        var name = label(agent);
        var grid = new Grid { Padding = new Thickness(16, 8, 16, 8), MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mark = new AgentGlyph
        {
            Side = 16,
            Mark = face(agent),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        grid.Children.Add(mark);

        var words = Look.Words(name, 14, 20, semibold: true);
        words.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        // For a login, any grant shows as Uses, and Reads is only offered when the secret is not a
        // login.
        var current = look.Access.TryGetValue(agent, out var granted)
            ? (look.Login ? SecretGrant.Use : granted)
            : (SecretGrant?)null;
        var choices = new List<FleetSelect.Choice>
        {
            new("No access", null, current is null, () => h.Form.SetAccess(agent, null)),
        };
        choices.Add(new FleetSelect.Choice("Uses it", KeyCardWords.UsesNeverSees(name), current == SecretGrant.Use,
            () => h.Form.SetAccess(agent, SecretGrant.Use)));
        if (!look.Login)
            choices.Add(new FleetSelect.Choice("Reads it", KeyCardWords.ReadsCanCopy(name), current == SecretGrant.Read,
                () => h.Form.SetAccess(agent, SecretGrant.Read)));

        // Each agent's picker has an automation id of its own.
        var give = new FleetSelect("secret-give-" + agent);
        give.Show(KeyCardWords.AccessOf(name), current is null ? "No access" : current == SecretGrant.Use ? "Uses it" : "Reads it", choices.ToArray());
        give.IsEnabled = !h.Form.Busy;
        give.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(give, 2);
        grid.Children.Add(give);

        return grid;
    }

    // Steps the form has recorded.
    private void DrawSaved(KeyFormLook look)
    {
        // The key covers each step's words, outcome, detail and warning.
        var key = string.Join("|", look.Saved.Select(r => $"{r.Words}/{r.Done}/{r.Detail}/{r.Warning}"));
        if (key != shownSaved)
        {
            shownSaved = key;
            // The wait line is taken out before the panel is emptied and put back last, so it
            // always follows the steps.
            Remove(waitRow);
            savedPanel.Children.Clear();
            foreach (var row in look.Saved)
            {
                if (savedPanel.Children.Count > 0)
                    savedPanel.Children.Add(Inset(Form.Rule()));
                var mark = Icons.Of(row.Done ? Icons.CheckCircle20 : Icons.ErrorCircle, Look.Text, 16);
                savedPanel.Children.Add(MarkRow(mark, row.Words, row.Detail, row.Warning));
            }

            savedPanel.Children.Add(waitRow);
        }
    }

    // One mark, one sentence with its detail and warning, and its control when it has one.
    // Without a mark the sentence is flush left like any other row.
    private static FrameworkElement MarkRow(FrameworkElement? mark, string words, string? detail, string? warning, FrameworkElement? control = null)
    {
        var grid = new Grid { Padding = new Thickness(16, 10, 16, 10), MinHeight = 44, ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = mark is null ? new GridLength(0) : new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (mark is not null)
        {
            mark.VerticalAlignment = VerticalAlignment.Top;
            mark.HorizontalAlignment = HorizontalAlignment.Left;
            mark.Margin = new Thickness(0, 2, 0, 0);
            grid.Children.Add(mark);
        }
        else
            grid.ColumnSpacing = 0;

        var column = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(mark is null ? 0 : -4, 0, 0, 0) };
        column.Children.Add(Look.Words(words, 14, 20, null, true, true));
        if (detail is { Length: > 0 }) column.Children.Add(Selectable(detail, Look.Muted));
        if (warning is { Length: > 0 }) column.Children.Add(Selectable(warning, Look.Orange));
        Grid.SetColumn(column, 1);
        grid.Children.Add(column);
        if (control is not null)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            control.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(control, 2);
            grid.Children.Add(control);
        }

        return grid;
    }

    // A block of the form's words the user can select and copy out of, at the size the form is.
    private static TextBlock Selectable(string words, Brush brush)
    {
        var block = Look.Words(words, 12, 16, brush, false, true);
        block.IsTextSelectionEnabled = true;
        return block;
    }

    // Clarify sits at the start of the row, the other buttons at its end. When they no longer
    // fit side by side, the others move to a second row instead of being pushed off.
    private void DrawActions(KeyFormLook look, KeyFormShelf.Hold h)
    {
        var alone = place == KeyFormAt.Sheet;
        var key = string.Join("|", look.Buttons.Select(b => $"{b.Is}/{b.Words}"));
        if (key != shownButtons)
        {
            shownButtons = key;
            foreach (var button in buttons.Values) Remove(button);
            buttons.Clear();
            trailing.Children.Clear();
            foreach (var row in look.Buttons)
            {
                var button = ButtonOf(row, alone);
                buttons[row.Is] = button;
                // Clarify goes straight into the actions grid at its first column; the others go
                // into the trailing group.
                if (row.Is != KeyButton.Clarify) trailing.Children.Add(button);
                else
                {
                    if (alone)
                    {
                        button.HorizontalAlignment = HorizontalAlignment.Center;
                        // On the page, Clarify sits on the second row under the other buttons,
                        // across all three columns.
                        Grid.SetRow(button, 1);
                        Grid.SetColumnSpan(button, 3);
                        button.Margin = new Thickness(0, 14, 0, 0);
                    }

                    actions.Children.Add(button);
                }
            }

            // The new buttons are fitted right away, and again when their width changes.
            fitting = true;
            FitActions();
        }

        // Enabled state and dimming are set on every draw, even when the buttons were not rebuilt.
        foreach (var row in look.Buttons)
            if (buttons.TryGetValue(row.Is, out var button))
            {
                button.IsEnabled = row.Enabled;

                // A primary button dims while there is nothing it can do.
                if (row.Primary) button.Opacity = row.Enabled ? 1 : 0.45;
            }

        clarifyBox.Visibility = look.ClarifyBox ? Visibility.Visible : Visibility.Collapsed;

        if (alone)
            clarifyBox.Margin = new Thickness(0, look.ClarifyBox ? 0 : 0, 0, 0);
        clarifyBox.Show(look.ClarifyPlaceholder, plus: false, send: look.CanClarify);
        // While the form is busy, the correction box takes no input.
        clarifyBox.IsHitTestVisible = !h.Form.Busy;

        // The cursor goes to the box the moment Clarify opens it, so there is nowhere else for
        // the next word to go.
        if (look.ClarifyBox && h.State.CursorToWords)
        {
            // Cleared at once, so later redraws do not pull the cursor back.
            h.State.CursorToWords = false;
            var box = clarifyBox.Box;
            var queue = box.DispatcherQueue;
            if (queue is null) return;
            // Queued so the focus is taken after the box's new visibility has been applied; a
            // collapsed box cannot take focus.
            queue.Enqueue(() =>
            {
                box.Focus(FocusState.Programmatic);
                // The caret goes to the end of any draft already there.
                box.Select(box.Text.Length, 0);
            });
        }
    }

    // The other buttons share Clarify's row while they fit beside it and move to a row of their
    // own when they do not — decided from their measured widths, so Clarify never moves and the
    // row is not decided from its own layout.
    private void FitActions()
    {
        // On the page, with no Clarify button, or before the row has a width, the other buttons
        // stay on the first row.
        if (place == KeyFormAt.Sheet || !buttons.TryGetValue(KeyButton.Clarify, out var clarify) || actions.ActualWidth <= 0)
        {
            Grid.SetRow(trailing, 0);
            return;
        }

        var all = new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity);
        clarify.Measure(all);
        trailing.Measure(all);
        // Natural widths against the row's real width. For example, Clarify at 90, a spacing of 8
        // and the others at 200 need 298: in a 300 row they share row 0, and in a 290 row they
        // drop to row 1.
        var fits = clarify.DesiredSize.Width + actions.ColumnSpacing + trailing.DesiredSize.Width <= actions.ActualWidth;
        // This returns when the row the buttons are in already matches the measurement. Just after
        // a rebuild, fitting forces the placement to be set anyway, because the new buttons may be
        // placed wrong while the answer looks unchanged.
        if (!fitting && fits == (Grid.GetRow(trailing) == 0)) return;

        fitting = false;
        Grid.SetRow(clarify, 0);
        Grid.SetRow(trailing, fits ? 0 : 1);
        actions.RowSpacing = fits ? 0 : 8;
    }

    // One of the form's buttons; on the alone page Clarify is a link.
    private Button ButtonOf(KeyFormButton row, bool step)
    {
        var id = Id(row.Is);
        var button = row.Primary ? Primary(row.Words, id)
            : step && row.Is == KeyButton.Clarify ? StepControls.Link(row.Words, id)
            : Buttons.Plain(row.Words);
        AutomationProperties.SetAutomationId(button, id);
        if (row.Hover is not null) ToolTipService.SetToolTip(button, row.Hover);

        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.VerticalAlignment = VerticalAlignment.Center;
        var press = row.Is;
        button.Click += (_, _) => Press(press);
        return button;
    }

    private static Button Primary(string words, string id) => StepControls.Primary(words, id);

    private static string Id(KeyButton button) => button switch
    {
        KeyButton.Clarify => "secret-clarify",
        KeyButton.Decline => "secret-decline",
        KeyButton.Cancel => "secret-cancel",
        KeyButton.Save => "secret-save",
        KeyButton.TryAgain => "secret-retry",
        _ => "secret-done-saving",
    };

    private void Press(KeyButton button)
    {
        if (hold is not { } current) return;
        switch (button)
        {
            case KeyButton.Clarify:
                current.State.Clarifying = true;
                current.State.CursorToWords = true;
                Draw();
                break;
            case KeyButton.Decline:
                current.Form.DeclineAsync();
                break;
            case KeyButton.Cancel:
                current.Form.Close();
                // Cancel ends the view at once rather than waiting for the form's Done.
                End();
                break;
            case KeyButton.Save:
                current.Form.SaveAsync();
                break;
            case KeyButton.TryAgain:
                current.Form.TryAgainAsync();
                break;
            case KeyButton.Done:
                End();
                break;
        }
    }

    // The correction as the user writes it, capped and kept as a draft per card so it comes
    // back when the card is shown again.
    private void ClarifyTyped(string now)
    {
        // An echo of the text already held does nothing.
        if (hold is not { } current || now == clarifyText) return;
        var capped = KeyClarifyDrafts.Limited(clarifyText, now);
        clarifyText = capped;
        // Written back only when the cap cut something, so the box shows what is actually kept.
        if (capped != now) clarifyBox.Load(capped);
        current.Form.WordsChanged(capped);
        if (hub is not null && current.Form.Preset.Need is { } draft)
            drafts?.Keep(hub, database, draft, capped, current.Form.HoldsKeyIn(capped));

        Draw();
    }

    private async Task ClarifyAsync()
    {
        // Sending follows the last drawn look: no look, or one that cannot clarify, sends nothing.
        if (hold is not { } h || shown?.CanClarify != true) return;
        h.State.SendingWords = true;
        Draw();
        try
        {
            var handled = await h.Form.ClarifyAsync(clarifyText);
            // When the form does not take the words, they stay in the box. The finally block still
            // clears the sending state.
            if (!handled) return;
            clarifyText = "";
            clarifyBox.Clear();
        }
        finally
        {
            h.State.SendingWords = false;
            Draw();
        }
    }

    // The line that says what the form is doing, shown once a call it made has been running
    // for longer than a second. Quick calls leave nothing behind.
    private void DrawWait()
    {
        var now = shown?.Wait;
        if (now is null)
        {
            // When the call ends before the second is up, the pending tick is stopped, so the line
            // never flashes.
            waitTimer?.Stop();
            waitHeld = false;
            waitRow.Visibility = Visibility.Collapsed;
            return;
        }

        waitWords.Text = now;
        // Read on every draw, so turning off animations in Windows stops the shimmer.
        waitWords.Shimmer = new UISettings().AnimationsEnabled;
        // The first time there is something to say, the line takes its place at opacity 0. The
        // timer's tick clears the hold and draws again, which shows it only if the call is still
        // running.
        if (waitRow.Visibility == Visibility.Collapsed)
        {
            // A second of quiet before the line shows.
            waitHeld = true;
            waitRow.Visibility = Visibility.Visible;
            waitRow.Opacity = 0;
            waitTimer?.Start();
        }
        else if (!waitHeld)
            waitRow.Opacity = 1;
    }

    // The rule inset to the width of the text it separates rather than the card's edges.
    private static FrameworkElement Inset(FrameworkElement rule)
    {
        rule.Margin = new Thickness(16, 0, 16, 0);
        return rule;
    }

    // Takes a view out of whichever panel it was in, so the same one can move between panels
    // without being rebuilt and losing what was typed into it.
    private static T Placed<T>(T element) where T : FrameworkElement
    {
        Remove(element);
        return element;
    }

    private static void Remove(FrameworkElement element)
    {
        // An element with no parent, or one held by something other than a panel, is left alone.
        if (element.Parent is Panel panel) panel.Children.Remove(element);
    }

    // One of the form's sections: its heading, its place and its footer.
    private sealed class Section : StackPanel
    {
        public TextBlock Heading { get; }
        public TextBlock Footer { get; }
        public Grid Place { get; } = new();

        public Section(string heading)
        {
            Heading = Form.Heading(heading);
            Footer = Form.Footer("");
            Children.Add(Heading);
            Children.Add(Place);
            Children.Add(Footer);
            // Hidden until Show decides otherwise.
            Visibility = Visibility.Collapsed;
        }

        public void Show(bool shows, bool heading, string? footer)
        {
            Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
            Heading.Visibility = heading ? Visibility.Visible : Visibility.Collapsed;
            Footer.Text = footer ?? "";
            // A null footer hides the footer line; an empty one still takes its place.
            Footer.Visibility = footer is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // One of the form's values on a card's row: title and control side by side, in a title
    // column of a given width or against the card's edges, or the title stacked above the
    // control. The row is laid out again only when where it sits changes.
    private sealed class KeyRow : Grid
    {
        private readonly TextBlock title;
        private TextBlock? detail;
        private readonly StackPanel value = new() { Spacing = 3 };
        private readonly FrameworkElement control;
        /// <summary>
        /// NaN starts the row as never placed. Every column passed in is a width of zero or more,
        /// -1 or null, and none of these equals NaN, so the first Place always lays the row out.
        /// </summary>
        private double? placed = double.NaN;

        public bool HoldsField => control is KeyField;

        public KeyRow(KeyFormRow row, FrameworkElement control)
        {
            this.control = control;
            title = Look.Words(row.Title, 14, 20, semibold: true);
            value.Children.Add(control);
            Retitle(row);
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Children.Add(title);
            Children.Add(value);
            MinHeight = 44;
        }

        public void Retitle(KeyFormRow row)
        {
            title.Text = row.Title;
            // The detail block is made the first time a row has a detail, and after that only
            // hidden or shown.
            if (row.Detail is { } text && detail is null)
            {
                detail = Look.Words(text, 12, 16, Look.Muted, false, true);
                value.Children.Add(detail);
            }

            if (detail is not null)
            {
                detail.Text = row.Detail ?? "";
                detail.Visibility = row.Detail is null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // A width puts the title in a column that wide with the control beside it; a negative
        // one stacks the title above the control across the card's width; none puts the title
        // at the start and the control at the end. Which of these it is, is the card's business
        // as a whole, not any one row's.
        public void Place(double? column)
        {
            // Compares by value, null included, so a row asked to sit where it already sits keeps
            // its layout untouched.
            if (object.Equals(placed, column)) return;
            placed = column;
            if (column is { } width && width >= 0)
            {
                ColumnDefinitions[0].Width = new GridLength(width);
                ColumnDefinitions[1].Width = new GridLength(16);
                ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                Padding = new Thickness(16, 8, 16, 8);
                RowSpacing = 0;
                title.VerticalAlignment = VerticalAlignment.Top;
                // A title beside a field drops by 6; beside any other control it stays at the top.
                title.Margin = new Thickness(0, control is KeyField ? 6 : 0, 0, 0);
                Set(title, 0, 0, 1);
                Set(value, 0, 2, 1);
                value.VerticalAlignment = VerticalAlignment.Top;
                // No width lets the control take the space its column gives it. This also undoes
                // the 260 set when the row sat at the card's ends.
                control.Width = double.NaN;
            }
            else if (column is not null)
            {
                // Stacked: the title in its own full-width strip above the control.
                ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                ColumnDefinitions[1].Width = new GridLength(0);
                ColumnDefinitions[2].Width = new GridLength(0);
                Padding = new Thickness(16, 10, 16, 10);
                RowSpacing = 6;
                title.VerticalAlignment = VerticalAlignment.Top;
                title.Margin = new Thickness(0);
                Set(title, 0, 0, 3);
                Set(value, 1, 0, 3);
                control.Width = double.NaN;
            }
            else
            {
                ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                ColumnDefinitions[1].Width = new GridLength(16);
                ColumnDefinitions[2].Width = GridLength.Auto;
                Padding = new Thickness(16, 10, 16, 10);
                RowSpacing = 0;
                title.VerticalAlignment = VerticalAlignment.Center;
                title.Margin = new Thickness(0);
                Set(title, 0, 0, 1);
                Set(value, 0, 2, 1);
                value.VerticalAlignment = VerticalAlignment.Center;

                // A field takes a fixed width at the row's end.
                if (control is KeyField) control.Width = 260;
            }
        }

        private static void Set(FrameworkElement element, int row, int column, int span)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            Grid.SetColumnSpan(element, span);
        }
    }
}
