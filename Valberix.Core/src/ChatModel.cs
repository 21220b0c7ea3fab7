namespace Valberix.Core;

/// What one chat message reads as, once the running checkout is laid over
/// it: the body, delivered? seen? correction? and let me see them?
public sealed record ChatRow
{
    /// Stable identity for the list's scroll-position keep: a user
    /// message keys as `u{serial}` (so a new message stops being the newest
    /// just by arriving), anything else by roll position.
    public string Key { get; init; } = "";
    /// <summary>
    /// If an initializer leaves Kind out, it takes the enum's zero value, so every row builder has
    /// to set it on purpose.
    /// </summary>
    public ChatRowKind Kind { get; init; }
    /// <summary>
    /// Text starts as an empty string rather than null when an initializer leaves it out, like Key.
    /// </summary>
    public string Text { get; init; } = "";

    /// text in words, with each run of tool work folded into a
    /// collapsed block.
    public ValueList<MessageBlock> Blocks { get; init; } = ValueList<MessageBlock>.Empty;
    public double Time { get; init; }
    /// The clock slot, already in words — ago minutes or hours, else HH:mm.
    public string? TimeWords { get; init; }
    /// The slot greys or relights on this shake; a warning the
    /// first time an agent hears a mob message, neutral once holding.
    public bool SlotIsWarning { get; init; }
    /// <summary>
    /// SlotAction falls back to the enum's zero value when it is not set. That zero value then
    /// reaches the time slot along with SlotIsWarning and SlotHoldsBack.
    /// </summary>
    public WriteAction SlotAction { get; init; }
    public bool SlotHoldsBack { get; init; }
    public string? TimeHover { get; init; }
    public string? AgeWords { get; init; }
    public bool AgeMoves { get; init; }
    public string? AgeHover { get; init; }
    /// the copy button's
    /// tooltip (no-ui.md §Copy message).
    public string CopyWords => "Copy message";
    /// The "✓ seen →" correction tag: on a user row, let me read
    /// this as the correction it says it is.
    public bool Correction { get; init; }
    /// The reading state: a ringed "read" mark once the agent it
    /// was Pushed to has the size it wrote — off Attention, since
    /// a WriteResult arriving is the read event. "Pushed": the OS
    /// clock told it over (HistorySnapshot§Pushed), and the unpushed state
    /// is bare Delivered — no word.
    public bool Read { get; init; }
    public bool Pushed { get; init; }
    /// The message's attached files, right of its bubble in the grid's
    /// second column, one line each. The dock shows what
    /// is held to ride the next send; the chat shows what the words say;
    /// the trash ride-along deletes the file itself.
    public ValueList<MessageAttachment> Files { get; init; } = ValueList<MessageAttachment>.Empty;
    /// <summary>
    /// This is null when the row carries no request card. Being nullable, it is the one part of a
    /// row's content that has no empty default.
    /// </summary>
    public RequestCard? Request { get; init; }

    /// A receipt in this chat's hand: whose hand wrote the agent's
    /// session line — His on a user message, Mine on one another agent
    /// wrote. "'s" after either corner's tag reads the corner as first or
    /// third person. Never Third on a row — that corner is the
    /// floor's.
    public HandLook Hand { get; init; } = HandLook.His;
}

/// The one chat waiting tray in every corner's hand: the sentence
/// blinking at the chat's end while output stays withheld without a click
/// — delivered normally and auto-fire settings such as window focus, foreground window,
/// screen in use, and idle (skip list §mode-holds).
/// A Skipped row lives in the line's stack until the hold opens, says why,
/// and how long it has — the line's home for the rows it switches off.
public sealed record WaitingLineModel(ChatWaiting Line, bool Shows);

/// What one chat shows and its corners say (conversation.md §Chat mode —
/// the chat box): the head, the transcript's rows, the waiting tray, the
/// compose panel and the panel behind the statement line.
public sealed record ChatModel
{
    public string Agent { get; init; } = "";
    public string Label { get; init; } = "";
    /// The post-colon role, exactly as the statement word carried it
    /// — the name's architecture note; null before the agent
    /// announces.
    public string? Role { get; init; }
    /// The identity line's trail after the name: " · " and the role, or
    /// nothing before the agent announces one.
    public string PillTrail => Role is null ? "" : " · " + Role;

    /// The chat head's statement line (shape.md §Pill mode) — mirrored:
    /// a service the gears and `claude`, completing the sentence
    /// "service + command is claude"; everything else the cwd folder name
    /// and Codex, in that order.
    public MarkLook PillMark { get; init; }
    /// <summary>
    /// PillWords starts empty, like Agent and Label, so a model built before the head is known
    /// shows no statement text rather than null.
    /// </summary>
    public string PillWords { get; init; } = "";

    /// The transcript in words: each message once, in order —
    /// delivered? seen? correction?
    public ValueList<ChatRow> Rows { get; init; } = ValueList<ChatRow>.Empty;
    /// The held request, in this agent's hand. Never null past the
    /// shell: Line.Held, Shows the hold set.
    public WaitingLineModel Waiting { get; init; } = null!;
    public MarkLook WaitingMark { get; init; }

    /// The "(…)" line under the head for one that wrote no turn yet (no-ui.md §Conversation).
    public string EmptyWords { get; init; } = "";
    /// <summary>
    /// This is computed on every read and has no backing field, like CopyWords and LatestWords, so
    /// it takes no part in record equality or in `with` copies, and no chat can set its own value.
    /// </summary>
    public string LoadingWords => "Reading…";

    /// The head's "earlier news" trigger, in words — the sheet
    /// it opens is ChatBackRead; null where the pointed file's
    /// tail reads none.
    public string? Earlier { get; init; }
    /// The scroll-down arrow's tooltip (no-ui.md §Conversation).
    public string LatestWords => "Latest";

    /// <summary>
    /// The record does not tie Loading and Empty together, so whoever builds the model decides
    /// which state shows.
    /// </summary>
    public bool Loading { get; init; }
    /// True once the reader finished and nothing came back (no-ui.md §Conversation).
    public bool Empty { get; init; }

    /// The compose panel (no-ui.md §Conversation's compose panel — held words,
    /// attached files, voice, make-request).
    public ComposerModel Composer { get; init; } = new();
    /// The panel behind the statement line (no-ui.md §Conversation's one plan —
    /// the statement the bar's `?` opens): the words that do not move every
    /// refresh — the window title, the transcript pointer and when
    /// it was last written (a Gone transcript reads Ended and no mtime —
    /// conversation.md §Ended), the channel thread counters while the door is one
    /// and the loaded pictures, even though the chat box holds none of
    /// them.
    public AgentPanel Panel { get; init; } = new();
}
