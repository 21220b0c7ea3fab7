/*
 * Builds an immutable description of the secret form from a SecretForm, its per-form KeyFormState
 * and the place where it is shown. Of works out the input rows, the rows for saved progress, the
 * buttons and the display flags in one pass. SaveWords gives the save button its label, and
 * ColumnFits checks whether a side column fits next to the fields. Every property is init-only, so
 * each change to the form or the state needs a new call to Of.
 */
using Valberix.Core;
using Valberix.Owner.Reads;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Owner.Vault;

public sealed class KeyFormLook
{
    public const double FieldLeast = 200;
    public const double ColumnGap = 16;
    public const double RowInset = 16;

    public SecretFormPhase Phase { get; init; }
    public KeyFormAt Place { get; init; }
    public bool FieldsAlone { get; init; }
    public bool InCard { get; init; }
    public bool ShowsAccess { get; init; }
    public bool Managing { get; init; }
    public bool Login { get; init; }
    public string? Message { get; init; }
    public string? Wait { get; init; }
    public bool Headings { get; init; }
    public string? Footer { get; init; }
    public bool ClarifyBox { get; init; }
    public bool CanClarify { get; init; }
    public bool NoVaultRetry { get; init; }
    public KeySaveLook? CardLook { get; init; }

    /// <summary>
    /// The row needs both insets, the column, the gap and a field of at least FieldLeast. For
    /// example, room 500, column 150 and words 100 give 32 + 150 + 16 + 200 = 398, which fits.
    /// </summary>
    public static bool ColumnFits(double room, double column, double words) =>
        RowInset * 2 + column + ColumnGap + Math.Max(words, FieldLeast) <= room;

    public static KeyFormLook Of(SecretForm form, KeyFormState state, KeyFormAt place, bool detailsOpen,
        string clarifyWords, Func<string, string> label)
    {
        var preset = form.Preset;
        var login = form.Login;
        var request = form.IsRequest;
        // The field-only layout applies only to requests shown as a step, and only when they send
        // a host and are a login or name a variable, or when they replace a key.
        var stepRoute = place == KeyFormAt.Step && request;
        var sendsAHost = request && preset.Url.Length > 0;
        var fieldsAlone = stepRoute && (sendsAHost && (login.Kind == SecretKind.Login || preset.Env.Length > 0) ||
            preset.Replace is not null);
        // The address field appears only when the request does not preset a URL, and then only for
        // logins or for keys that are not replacements.
        var showsAddress = !sendsAHost && (login.Kind == SecretKind.Login || preset.Replace is null);
        var fixedName = request && preset.Env.Length > 0;
        // An API key asks for its variable name unless the request both fixes the name and
        // replaces a key. A fixed name is shown as a read-only code row.
        var asksName = login.Kind == SecretKind.ApiKey && (!fixedName || preset.Replace is null);
        // The note is also forced open when the message warns that the note looks like a key, so
        // the owner can see the field the warning is about.
        var showsNote = form.ShowsNote && (detailsOpen || form.NoteOpened || form.Message ==
            "The note looks like it holds a key. A note is never a key.");
        var asker = form.Asker is { } agent ? label(agent) : "the agent";
        // Holders are de-duplicated with ordinal comparison, so the access lines and the holder
        // count see each agent once.
        var holders = form.Holders.Distinct(StringComparer.Ordinal).ToList();
        // A request that presets exactly one grant hides the access picker below.
        var givesOne = request && preset.Give.Count == 1;
        var inCard = place == KeyFormAt.Card && request;
        var rows = new List<KeyFormRow>();
        if (fieldsAlone)
        {
            if (login.Kind == SecretKind.Login)
            {
                rows.Add(new KeyFormRow("secret-user", "User name or email", KeyRowValue.Text,
                    "User name or email", null, ""));
                rows.Add(new KeyFormRow("secret-password", "Password", KeyRowValue.Secret, "Password", null, ""));
            }
            else
            {
                rows.Add(new KeyFormRow("secret-password", "Key", KeyRowValue.Secret, "Key", null, ""));
            }

            if (showsNote)
            {
                rows.Add(new KeyFormRow("secret-note", "Note", KeyRowValue.Text, "Note", null, ""));
            }
        }
        else
        {
            // Only the owner's own new keys get a Kind row, because a request fixes the kind.
            if (!request)
            {
                rows.Add(new KeyFormRow("secret-kind", "Kind", KeyRowValue.Kind, "", null, ""));
            }

            if (login.Kind == SecretKind.Login)
            {
                if (showsAddress)
                {
                    rows.Add(new KeyFormRow("secret-url", "Address", KeyRowValue.Text, "https://",
                        "The sign-in page, with https://.", ""));
                }

                rows.Add(new KeyFormRow("secret-user", "User name", KeyRowValue.Text, "User name or email", null, ""));
                rows.Add(new KeyFormRow("secret-password", "Password", KeyRowValue.Secret, "Password", null, ""));
                // The 2FA row is offered only outside requests. state.WithSeed switches it from an
                // "add" button to the seed field.
                if (!request)
                {
                    rows.Add(state.WithSeed
                        ? new KeyFormRow("secret-totp", "2FA code", KeyRowValue.Secret, "Seed",
                            "The authenticator's seed, or its otpauth:// address. The vault types the code at sign-in.",
                            "")
                        : new KeyFormRow("secret-add-totp", "2FA code", KeyRowValue.AddSeed, "", "Optional.", ""));
                }
            }
            else
            {
                if (asksName)
                {
                    rows.Add(fixedName
                        ? new KeyFormRow("secret-env", "Variable name", KeyRowValue.Code, "", null, preset.Env)
                        : new KeyFormRow("secret-env", "Variable name", KeyRowValue.CodeText, "OPENAI_API_KEY",
                            "The agent's name for the key, for example OPENAI_API_KEY.", ""));
                }

                rows.Add(new KeyFormRow("secret-password", "Key", KeyRowValue.Secret, "Key", null, ""));
                if (showsAddress)
                {
                    rows.Add(new KeyFormRow("secret-url", "Service address", KeyRowValue.Text,
                        "https://api.example.com",
                        "Optional. With it, an agent can call the service with the key (call_api).", ""));
                }
            }

            if (showsNote)
            {
                rows.Add(new KeyFormRow("secret-note", "Note", KeyRowValue.Text, "Note", null, ""));
            }
        }

        var saved = new List<KeySavedRow>();
        var progress = form.Progress;
        // Progress rows come in a fixed order: the vault result, then one row per grant, then the
        // answer and then the tell.
        if (progress is not null)
        {
            // A key that did not reach the vault carries progress.SealedProblem as its problem,
            // and the wording differs when it was meant to replace a key.
            saved.Add(progress.InVault
                ? new KeySavedRow(KeyCardWords.InVault(progress.Title), true, progress.Login, null)
                : new KeySavedRow(progress.Replaces
                    ? KeyCardWords.NewKeyNotInVault(progress.Title)
                    : KeyCardWords.NotInVault(progress.Title), false, progress.Login, progress.SealedProblem));

            foreach (var grant in progress.Grants)
            {
                var who = label(grant.Agent);
                // A finished grant reads as "can use" for Use and "reads in sessions" for Read,
                // and as "took back" for null or any other value. An unfinished grant with null
                // still has access, and any other unfinished grant is not yet given.
                var words = grant.Done
                    ? grant.Grant switch
                    {
                        null => KeyCardWords.TookBack(who),
                        SecretGrant.Use => KeyCardWords.CanUse(who),
                        SecretGrant.Read => KeyCardWords.ReadsInSessions(who),
                        _ => KeyCardWords.TookBack(who)
                    }
                    : grant.Grant is null
                        ? KeyCardWords.StillHas(who)
                        : KeyCardWords.NotYetHas(who);
                // A warning moves the note into the problem slot and marks the row as not done,
                // even when the grant finished.
                saved.Add(new KeySavedRow(words, grant.Done && !grant.Warning, grant.Warning ? null : grant.Note,
                    grant.Warning ? grant.Note : null));
            }

            // The answer row appears only when the request has needs.
            if (progress.Needs.Count > 0)
            {
                saved.Add(progress.Answered
                    ? new KeySavedRow("The request has its answer", true, progress.AnswerNote, null)
                    : new KeySavedRow("The request is not answered yet", false, null, progress.AnswerProblem));
            }

            if (progress.Tell is { } teller)
            {
                saved.Add(new KeySavedRow(progress.Told
                        ? KeyCardWords.Told(label(teller))
                        : KeyCardWords.NotTold(label(teller)),
                    progress.Told, null, progress.TellProblem));
            }
        }

        bool inProgress;
        List<KeyFormButton> buttons;
        bool clarifies;
        string trimmedClarify;
        // Clarifying is only offered while the form is being filled in.
        inProgress = form.Phase == SecretFormPhase.Form;
        buttons = [];
        clarifies = form.Clarifies && inProgress;
        // The clarify button is hidden once the clarify box is open and is enabled only when the
        // form is idle and can write.
        if (clarifies && !state.Clarifying)
        {
            buttons.Add(new KeyFormButton(KeyButton.Clarify, "Needs clarification",
                !form.Busy && form.Writes, false, KeyCardWords.WriteTo(asker)));
        }

        // Unfinished progress offers Try again and Done. Finished progress offers only Done.
        // Without progress there is Decline or Cancel, plus Save while the form is being filled
        // in.
        if (form.Progress is { IsDone: false })
        {
            buttons.Add(new KeyFormButton(KeyButton.TryAgain, "Try again", !form.Busy && form.Writes,
                false, null));
            buttons.Add(new KeyFormButton(KeyButton.Done, "Done", !form.Busy, true, null));
        }
        else if (form.Progress is not null)
        {
            buttons.Add(new KeyFormButton(KeyButton.Done, "Done", !form.Busy, true, null));
        }
        else
        {
            buttons.Add(request
                ? new KeyFormButton(KeyButton.Decline, "Decline", !form.Busy && form.Writes, false,
                    KeyCardWords.TellNo(asker))
                : new KeyFormButton(KeyButton.Cancel, form.Phase == SecretFormPhase.Form ? "Cancel" : "Close",
                    !form.Busy, false, null));
            if (form.Phase == SecretFormPhase.Form)
            {
                buttons.Add(new KeyFormButton(KeyButton.Save, SaveWords(form, label), form.CanSave, true,
                    null));
            }
        }

        // The trimmed draft decides CanClarify. It must be non-empty and within 2000 code points,
        // the same cap that KeyClarifyDrafts.Limited uses.
        trimmedClarify = FoundationText.Trim(clarifyWords);
        // Wait is null in NoVault. While busy it reads Sending or Saving. It reads Reading
        // Valberix Vault only in Idle when Central is null. Fits and access show only in Idle and
        // when not replacing.
        return new KeyFormLook
        {
            Phase = form.Phase,
            Place = place,
            FieldsAlone = fieldsAlone,
            InCard = inCard,
            ColumnTitles = inCard ? rows.Select(r => r.Title).ToList() : [],
            WidestWords = inCard && asksName && fixedName ? preset.Env : "",
            Fits = form.Phase == SecretFormPhase.Form && preset.Replace is null ? state.Fits : [],
            ShowsAccess = form.Phase == SecretFormPhase.Form && holders.Count > 0 && !givesOne &&
                preset.Replace is null,
            AccessLines = KeyAccessLine.Of(form.Access, holders, login.Kind == SecretKind.Login),
            Managing = state.Managing,
            Holders = holders,
            Access = form.Access,
            Login = login.Kind == SecretKind.Login,
            Rows = rows,
            Saved = saved,
            Message = form.Message,
            Wait = form.Phase == SecretFormPhase.NoVault
                ? null
                : form.Busy ? state.SendingWords ? "Sending…" : "Saving…" :
                form.Phase == SecretFormPhase.Form && form.Central is null ? "Reading Valberix Vault…" : null,
            Headings = place == KeyFormAt.Sheet,
            Footer = request ? null : login.Problem is null
                ? KeyCardWords.ShowsAs(login.Title)
                : "Valberix Vault keeps it, and gives it to the servers of the agents that get it. No agent sees it.",
            Buttons = buttons,
            ClarifyBox = clarifies && state.Clarifying,
            ClarifyPlaceholder = KeyCardWords.MessageTo(asker),
            CanClarify = !form.Busy && form.Writes && trimmedClarify.Length > 0 &&
                !(SecretRequest.CodePoints(trimmedClarify) > 2000),
            NoVaultRetry = form.Phase == SecretFormPhase.NoVault,
            CardLook = place != KeyFormAt.Sheet && request ? form.Look : null
        };
    }

    /// <summary>
    /// A replacement always reads "Replace", even when the preset also names an agent to tell.
    /// Otherwise the label names that agent or is just "Save".
    /// </summary>
    public static string SaveWords(SecretForm form, Func<string, string> label)
    {
        if (form.Preset.Replace is not null)
        {
            return "Replace";
        }

        var teller = form.Preset.Tell;
        return teller is null ? "Save" : KeyCardWords.SaveAndTell(label(teller));
    }

    /// <summary>
    /// Collection properties default to empty lists, so a look that sets none of them shows no rows
    /// or buttons.
    /// </summary>
    public IReadOnlyList<KeyFormRow> Rows { get; init; } = [];
    public IReadOnlyList<string> ColumnTitles { get; init; } = [];
    public string WidestWords { get; init; } = "";
    public IReadOnlyList<(string Id, CatalogEntry Agent)> Fits { get; init; } = [];
    public IReadOnlyList<KeyAccessLine> AccessLines { get; init; } = [];
    public IReadOnlyList<string> Holders { get; init; } = [];
    public IReadOnlyDictionary<string, SecretGrant> Access { get; init; } = new Dictionary<string, SecretGrant>();
    public IReadOnlyList<KeySavedRow> Saved { get; init; } = [];
    public IReadOnlyList<KeyFormButton> Buttons { get; init; } = [];
    public string ClarifyPlaceholder { get; init; } = "";
}
