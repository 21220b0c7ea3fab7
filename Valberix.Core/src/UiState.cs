/*
 * Declares shared enums and small interfaces for the UI state. The enums name states, symbols and
 * kinds for agents, tasks, chats, answers and glyphs, plus connection and hub-search outcomes. The
 * interfaces leave device-key storage, key protection, owner signing, timing and Tailscale status
 * reading to implementers. Nothing here holds logic. Where an enum's first member is a neutral
 * case such as None or Unknown, a field left at its default value starts in that case.
 */
namespace Valberix.Core;

public enum ActivityColumn { InProgress, Waiting, Done }
public enum ActivityPeriod { Today, Week, Month, All }
public enum ActivityRowKind { Tool, Thought, Message, Plan, Error, Truncated, Guidance }
/// <summary>
/// Unknown is member 0 and so the default; the rest follow in declared order, with Archived last at
/// 7.
/// </summary>
public enum AgentState { Unknown, Setup, Offline, Limited, Working, Online, Attention, Archived }
public enum AiMark { Claude, Codex, Grok, OpenCode }
public enum AnswerSymbol { Check, Working, Failed, Attention, Paused }
public enum CardAnswerKind { Option, Ticks, Reply, Words, Questions, Later }
public enum ChatBrand { WhatsApp, Telegram }
public enum ChatPending { None, Waiting, SpokenSince, TurnOver }
public enum ChatRowKind { Stamp, Message, Reply, Request }
public enum ChildState { Working, Done, Failed }
public enum HubRole { Device, Owner, Standalone }

public enum ConnectionProblem
{
    None,
    KeyLocked,
    KeyFailed,
    KeyRefused,
    HubRefused,
    NoAnswer,
}

public enum FileSymbol { Picture, Pdf, Zip, Text }

public enum GlyphKind
{
    Sparkle,
    Clover,
    Flower,
    Burst,
    Squircle,
    Hexagon,
    Diamond,
    Triangle,
    Circle,
    Moon,
    Drop,
}

public enum GlyphMotion { Turn, Breathe, Rock }
public enum GlyphPart { Figure, Orbit, Core }
public enum GlyphProperty { Rotation, Scale }

public enum HubErrorKind
{
    InvalidAddress,
    InvalidResponse,
    Refusal,
    NoPhoneRoutes,
    NoAnswer,
    TransitionGate,
    NotAnAgent,
    Unavailable,
}

public enum HubSearch
{
    None,
    Looking,
    NoNetwork,
    NoHub,
    Found,
}

/// <summary>
/// None is 0, so an unset condition reads as None.
/// </summary>
public enum TaskCondition
{
    None,
    Stopping,
    StopNotConfirmed,
    Paused,
    Stopped,
    Limited,
    Stalled,
    Reconnecting,
}

public interface IDeviceKeyStore
{
    /// <summary>
    /// Works on a single key string that Read returns and Write stores.
    /// </summary>
    bool Has { get; }
    string Read();
    void Write(string key);
    void Remove();
}

public interface IKeyProtection
{
    byte[] Protect(byte[] key);
    byte[] Unprotect(byte[] stored);
}

public interface IOwnerKey
{
    string PublicKey { get; }
    string Sign(string statement);
}

public interface IStoreClock
{
    DateTimeOffset Now { get; }
    /// <summary>
    /// Uptime is a plain double, separate from the wall-clock Now. Delay takes a cancellation token
    /// so a wait can be cut short.
    /// </summary>
    double Uptime { get; }
    Task Delay(TimeSpan delay, CancellationToken cancel);
}

public interface ITailscaleStatus
{
    /// <summary>
    /// Returns the status as one string; any parsing happens in the caller.
    /// </summary>
    Task<string> ReadAsync(CancellationToken cancel);
}

public enum KeptRows { Kept, Unknown, Masked }
/// <summary>What the store tells of its outbox repairs: a send it stopped.</summary>
public enum RepairNotice { Stopped }
public enum KeyState { None, Locked, InHand, Failed }
public enum OptionClickKind { Nothing, Press, Tick, Reply, Open }
public enum OptionsKind { QuickReplies, Ticks, Press }
public enum PageKind { AddThisPc, Settings, Needs, Tasks, Task, Chat, Welcome }
public enum PlanState { ToDo, Running, Done }
public enum RequestAnswers { Options, KeyForm }

/// <summary>
/// Members take implicit values 0 to 31 in declaration order, so inserting or reordering one shifts
/// every later number.
/// </summary>
public enum DalbeToIconId
{
    Needs,
    Tasks,
    Agents,
    Settings,
    Search,
    Add,
    Back,
    General,
    Servers,
    Backup,
    Status,
    Stats,
    Secrets,
    Knowledge,
    Apps,
    People,
    Team,
    Help,
    RunsOn,
    Capabilities,
    Behaviour,
    Kpis,
    Memory,
    Channels,
    Notifications,
    Fleet,
    Vault,
    Folder,
    Checked,
    Working,
    Warning,
    Delete,
}

public enum DalbeToLayer
{
    Body,
    BodyDim,
    BodyStroke,
    Sheen,
    Cut,
    CutStroke,
    Accent,
    AccentStroke,
}

public enum DalbeToShape { Path, Rect, Circle, Ellipse, Polygon }
public enum DalbeToTone { Violet, Orange, Green, Red }
public enum StateTone { Online, Warning, Muted }

public enum StepSymbol
{
    Read,
    Search,
    Edit,
    Execute,
    Fetch,
    Other,
    Thought,
    Subagent,
    Steps,
    Plan,
}

/// <summary>
/// Each part is its own power of two, so parts combine with bitwise OR. E.g. Chat | Needs = 4 + 8 =
/// 12, and all seven parts together make 127; None (0) means no part.
/// </summary>
[Flags]
public enum StoreParts
{
    None = 0,
    Pane = 1,
    Line = 2,
    Chat = 4,
    Needs = 8,
    Board = 16,
    Task = 32,
    Settings = 64,
}

public enum TaskControl { Pause, Stop, Resume, ResumeCheck }

public enum TaskSymbol
{
    Unknown,
    Alert,
    Paused,
    Checked,
    Failed,
    Ended,
    Limit,
    Reconnecting,
    Question,
    SignIn,
    Working,
    Queued,
}

public enum ThreadRowKind { Steps, Message, Note, Permission, Guidance, Error, Truncated }
public enum UsageLevel { Low, High, Full, Old }
public enum WriteAction { None, TryAgain, Discard, RefreshReceipt }
