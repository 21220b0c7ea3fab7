/*
 * Runs the first-run VPS step, which takes an address, a password or an SSH key, and passphrase.
 * Show takes the current setup state and screen, swaps the header tile to a lock while the phase
 * is Checking, and calls Draw only when a key built from the phase, warning and controls has
 * changed. Draw rebuilds the column in the screen's order and groups runs of Row controls into
 * cards. Buttons, Enter and key picking all hand their input to host.Store. Key and passphrase
 * work goes through Busy, which counts running tasks to drive the waiting indicator. Once Left
 * runs, the typed text is wiped and later redraws and key picks stop.
 */
using Valberix.Setup.FirstRun;
using Valberix.Windows.Fleet;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Windows.Pages.FirstRun;

/// The first-run step that reaches a VPS by address, password or key and installs on it.
internal sealed class VpsPage : IStepView
{
    private readonly StepHost host;
    private readonly StepColumn column = new(StepLook.Width);
    private readonly StepField address = new("Address", "first-run-vps-address");
    private readonly SecretField password = new("Password", "first-run-vps-password");
    private readonly SecretField passphrase = new("Passphrase", "first-run-vps-passphrase");
    /// <summary>
    /// The last render key; a Show call whose key matches it skips the rebuild.
    /// </summary>
    private string? drawn;
    /// <summary>
    /// Nullable so that the first Show always sets the tile, since null never equals true or false.
    /// </summary>
    private bool? lockMark;
    /// <summary>
    /// Starts as Shown. Picking blocks a second key pick, and Left is never undone by this class.
    /// </summary>
    private Life life;
    /// <summary>
    /// Number of Busy tasks still running; while it is above zero the column shows as waiting.
    /// </summary>
    private int keyWork;
    private SetupState? state;
    private SetupScreen? screen;

    private enum Life
    {
        Shown,
        Picking,
        Left,
    }

    public VpsPage(StepHost host)
    {
        this.host = host;
        // Puts focus in the address box once it is loaded into the visual tree.
        address.Box.Loaded += (_, _) => address.Box.Focus(FocusState.Programmatic);
    }
    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen shown)
    {
        if (life == Life.Left) return;
        this.state = state;
        screen = shown;
        var v = state.Vps;
        var locked = v.Phase == VpsPhase.Checking;
        if (lockMark != locked)
        {
            lockMark = locked;
            column.Mark = StepLook.Tile(
                locked ? StepLook.Glyph(SetupParts.LockGlyph, 21, null) : StepMarks.Server(22, null, 1),
                48,
                12.5);
        }
        // This runs on every call, even when nothing is redrawn, so the waiting state follows
        // keyWork as Busy redraws.
        column.Show(shown.Title, shown.Waits || keyWork > 0, shown.Detail, host.ReduceMotion());
        // For phase Checking, no warning and one address control with Words "Address" and no
        // lines, the key is "Checking||first-run-vps-address=Address==".
        var key = v.Phase + "|" + shown.Warning + "|" + string.Join("|", shown.Controls.Select(c => c.Id + "=" + c.Words + "=" + c.Line + "=" + (c.Lines is null ? "" : string.Join(",", c.Lines))));
        if (key == drawn) return;
        drawn = key;
        Draw(shown);
    }

    private void Draw(SetupScreen s)
    {
        // Clear everything except the typing boxes (which keep their text),
        // then rebuild in the order the screen asks.
        foreach (var panel in column.Controls.Children.OfType<Panel>().Where(p => p is not StepField and not SecretField))
            panel.Children.Clear();
        column.Controls.Children.Clear();
        // A secret box whose control is not on the new screen is emptied, so it does not keep a
        // hidden password or passphrase.
        if (!s.Controls.Any(c => c.Id == "first-run-vps-password")) password.Box.Password = "";
        if (!s.Controls.Any(c => c.Id == "first-run-vps-passphrase")) passphrase.Box.Password = "";
        var args = s.Warning; if (args is not null) column.Controls.Children.Add(StepControls.Warning(args));
        var rows = new List<SetupParts.Row>();
        // Rows gather until a control of any other kind or the end of the list. For Row, Row,
        // Button, Row the result is a card of two rows, the button, then a card of one row.
        void Flush()
        {
            if (rows.Count == 0) return;
            column.Controls.Children.Add(SetupParts.Card(rows.ToList(), SetupParts.FormWidth));
            rows.Clear();
        }
        foreach (var c in s.Controls)
        {
            if (c.Kind != SetupControlKind.Row) Flush();
            switch (c.Kind)
            {
                case SetupControlKind.Field:
                    if (c.Id == "first-run-vps-address") column.Controls.Children.Add(address);
                    break;
                case SetupControlKind.Secret:
                    if (c.Id == "first-run-vps-password") column.Controls.Children.Add(password);
                    else if (c.Id == "first-run-vps-passphrase") column.Controls.Children.Add(passphrase);
                    break;
                case SetupControlKind.Row:
                    // The key row carries a button to pick the key file.
                    if (c.Id == "first-run-vps-key")
                    {
                        // The button text is the control's first line, or "Choose key" when there
                        // are no lines.
                        var chosen = SetupParts.Standard(c.Lines?.FirstOrDefault() ?? "Choose key", "first-run-vps-key-choose");
                        chosen.Click += (_, _) => ChooseKey();
                        // A row with a second line gets height 56 instead of 44.
                        rows.Add(new(SetupParts.KeyGlyph, c.Words, c.Line, null, chosen, true, Look.Text, c.Line is null ? 44 : 56, c.Id));
                    }
                    else rows.Add(new(SetupParts.ShieldGlyph, c.Words, c.Line, null, null, true, Look.Text, 44, c.Id));
                    break;
                case SetupControlKind.Muted:
                    column.Controls.Children.Add(SetupParts.Quiet(c.Words, c.Id));
                    break;
                case SetupControlKind.Checked:
                    column.Controls.Children.Add(SetupParts.Checked(c.Words, c.Id));
                    break;
                case SetupControlKind.Warning:
                    column.Controls.Children.Add(StepControls.Warning(c.Words));
                    break;
                case SetupControlKind.Button:
                    // The id goes into a local copy so that each button's handler keeps its own
                    // control's id.
                    var b = StepControls.Primary(c.Words, c.Id); var id = c.Id;
                    b.Click += (_, _) => Press(id);
                    column.Controls.Children.Add(b);
                    break;
            }
        }
        Flush();
    }

    private void Press(string id)
    {
        // Any other button id does nothing.
        if (id == "first-run-vps-install") host.Store.InstallVps();
        else if (id == "first-run-vps-again") _ = host.Store.VpsAgainAsync();
    }

    public bool Enter()
    {
        bool Has(string id) => screen is not null && screen.Controls.Any(c => c.Id == id);
        if (screen is null) return false;
        // A box takes Enter for itself: the passphrase or the password that
        // is being typed, else the address.
        if (Has("first-run-vps-passphrase") && passphrase.Focused) return GivePassphrase();
        if (Has("first-run-vps-password") && password.Focused) return GivePassword();
        if (Has("first-run-vps-address"))
        {
            // An empty or blank address sends nothing. A non-blank address is sent untrimmed.
            if (address.Box.Text.Trim().Length == 0) return false;
            _ = host.Store.CheckVpsAsync(address.Box.Text);
            return true;
        }
        // No box has focus, so the first control present takes Enter, in this order.
        if (Has("first-run-vps-passphrase")) return GivePassphrase();
        if (Has("first-run-vps-password")) return GivePassword();
        if (Has("first-run-vps-install")) { host.Store.InstallVps(); return true; }
        if (Has("first-run-vps-again")) { _ = host.Store.VpsAgainAsync(); return true; }
        return false;
    }

    private bool GivePassword()
    {
        // A null result leaves Enter unhandled and sends nothing to the store.
        var p = password.Take(); if (p is null) return false;
        _ = host.Store.GivePasswordAsync(p);
        return true;
    }

    private bool GivePassphrase()
    {
        var p = passphrase.Take(); if (p is null) return false;
        Busy(host.Store.GiveKeyPassphrase(p));
        return true;
    }

    /// Pick a key for the chosen server and hand it to the store. Reading
    /// the file runs off the thread that draws.
    private async void ChooseKey()
    {
        // Ignores a click while a pick is already under way or after the page has been left.
        if (life != Life.Shown) return;
        life = Life.Picking;
        (byte[], string)? file = null;
        try
        {
            try
            {
                var path = await KeyFile.PickAsync(host.Window, "Choose the SSH private key for this server");
                // If the page was left while the picker was open, the file is not read.
                if (path is not null && life == Life.Picking)
                    file = await System.Threading.Tasks.Task.Run(() => KeyFile.Read(path));
            }
            catch { }
        }
        finally { if (life == Life.Picking) life = Life.Shown; }
        // The file is null when the pick was cancelled or failed, or when the page was left before
        // reading.
        if (file is null) return;
        // Left while the key was being read: wipe the key bytes.
        if (life == Life.Left) { Array.Clear(file.Value.Item1); return; }
        // Busy keeps the step showing as waiting until the store finishes with the key.
        Busy(host.Store.ChooseKey(file.Value.Item1, file.Value.Item2));
    }

    /// An answer that runs on a worker while this step stays readable.
    private async void Busy(System.Threading.Tasks.Task work)
    {
        // The count goes up before the redraw, so Show sees keyWork above zero.
        keyWork++; Redraw();
        // A failed task is ignored here, but the finally block still lowers the count.
        try { await work; }
        catch { }
        finally { keyWork--; Redraw(); }
    }

    private void Redraw()
    {
        if (life == Life.Left) return;
        if (state is not null && screen is not null) Show(state, screen);
    }

    public void Left()
    {
        // Setting Left first stops pending Busy redraws and any key read that is still running.
        life = Life.Left;
        address.Box.Text = "";
        password.Box.Password = "";
        passphrase.Box.Password = "";
    }
}
