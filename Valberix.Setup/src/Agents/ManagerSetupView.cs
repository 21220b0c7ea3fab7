using Valberix.Owner;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Agents;

/// <summary>
/// What the setup window shows for one agent's use of its server: the reading in the way
/// the agent judges it, the page that sound reading awaits the owner on, and the starting
/// buttons under each agent of the machine.
/// </summary>
/// <param name="Agent">The agent's name, as the rest of the manager's view is keyed by.</param>
/// <param name="Label">The name shown on its bar and on the hub cards.</param>
/// <param name="Answered">
/// Whether the agent's reading judged the question at all. Only a sound reading moves on:
/// a reading that could not be judged is not the same answer, and another agent's window
/// no concern of another's.
/// </param>
/// <param name="Reading">The answered reading, or none when the reading could not be judged.</param>
/// <param name="Page">
/// The page the reading awaits the owner on, or none when there is nothing from the owner
/// to read.
/// </param>
/// <param name="Start">The headline and buttons the reading offers the owner to start with.</param>
/// <param name="Cards">The agent's name on the placeholder cards it shows while it reads.</param>
/// <param name="Marked">The reading's sentence on the ground a page was refused, or none.</param>
/// <param name="Refusal">The refusal the agent answered with, or none.</param>
/// <param name="TypedName">
/// The name the owner typed on this page, or empty when the page has no field for one.
/// </param>
/// <param name="StartFeatures">The features on offer on a start page, or none.</param>
/// <param name="Stopped">
/// The sound sentence its not-set-up reading gave and why the agent stopped, or none when
/// the owner has not set the agent up yet.
/// </param>
/// <param name="InstallFailed">
/// True when the start page's "Set Valberix up" button should be shown in its refused
/// state: its last press failed, so the state it showed was put back without moving.
/// </param>
/// <param name="SignIn">What a sign-in page shows, or none outside a sign-in page.</param>
/// <param name="BarSteps">
/// The labels of the run of starting that a start page shows on the bar's own line, or
/// none when no start page is showing or one ran without the owner's say-so.
/// </param>
/// <param name="BarPart">
/// Which of <paramref name="BarSteps"/> the window shows the owner as at, or none when
/// nothing is holding things up.
/// </param>
/// <param name="Server">The name of the agent's server, shown on the setup bar.</param>
/// <param name="Busy">True while the agent is reading or turning to the amendment.</param>
/// <param name="UnreadReads">How many of the agent's answered readings the owner has not yet read.</param>
/// <param name="ShareStopped">True when the app server shares its hardware once.</param>
/// <param name="FirstStep">
/// The oldest bar step the agent's reading would offer, or none when it offers no step.
/// </param>
/// <param name="Shows">
/// True when the window has something to show for the agent: its reading, a page it
/// awaits, or buttons to start with.
/// </param>
/// <param name="Ended">
/// True when the agent has stopped, so the window shows its ending sentence and no
/// buttons rather than a page the owner could not use.
/// </param>
/// <param name="FirstSetup">
/// True when the reading is the agent's first on hand. False once it holds a
/// reading, so the window stops showing its placeholder cards even if the
/// owner closed it before the reading had landed.
/// </param>
/// <param name="TakesChat">
/// True when the agent can be spoken to in its own row of the chat. False when the
/// agent has no handler behind its name, so the row is shown but does nothing.
/// </param>
/// <param name="SigningInAgain">
/// True while the agent is signing in as a member it already is, off a name or
/// password the owner changed under it. Shown as "signing in again", not as a failure.
/// </param>
/// <param name="Activation">
/// The active agent's reading of one thing about the machine it runs on, its own
/// sound sentence and the button that sets it; or none when some other agent's
/// reading is nobody's part to decide, or nothing could be judged today.
/// </param>
/// <param name="CanWrite">
/// True when what the agent has to say goes in a chat of this machine's own, or
/// every agent has a room of its own; false when the one chat it shares with the
/// others is closed, so the setup window cannot write into it and says so. True
/// apart from that, so it stands until something says no.
/// </param>
/// <param name="Free">
/// One sentence for each of the machine's own rooms the owner must leave first
/// before the agent can take its part in one, or none when nothing is set for
/// setup to change.
/// </param>
/// <param name="NewServer">
/// What the agent's server page offers for the agent's own server right now: the
/// name it starts from, and the note that says the owner whether the name is
/// taken, plus what happens without one. None when the agent has none on offer.
/// </param>
public sealed record ManagerSetupView
{
    /// <summary>
    /// Agent and Label are required, so every view must be built with both set; an initializer that
    /// leaves either out does not compile.
    /// </summary>
    public required string Agent { get; init; }
    public required string Label { get; init; }
    public bool Answered { get; init; }
    public AgentReading? Reading { get; init; }
    public AgentPage? Page { get; init; }
    public ManagerSetupStart? Start { get; init; }
    /// <summary>
    /// Cards and Free default to empty lists rather than null, so callers can loop over them
    /// without a check. Record equality compares these lists by reference, so two views holding
    /// equal items in separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> Cards { get; init; } = [];
    public string? Marked { get; init; }
    public string? Refusal { get; init; }
    /// <summary>
    /// Empty rather than null when the page has no field, so the text can be shown as it stands.
    /// </summary>
    public string TypedName { get; init; } = "";
    public IReadOnlyList<string>? StartFeatures { get; init; }
    public string? Stopped { get; init; }
    public bool InstallFailed { get; init; }
    public SignInPage? SignIn { get; init; }
    public IReadOnlyList<string>? BarSteps { get; init; }
    /// <summary>
    /// An index into BarSteps, so it only means something when BarSteps is set. Null means nothing
    /// is holding things up, while 0 is the first step; the two must not be treated alike.
    /// </summary>
    public int? BarPart { get; init; }
    /// <summary>
    /// Defaults to a phrase rather than empty, so a view built without a server name still gives
    /// the bar words to show.
    /// </summary>
    public string Server { get; init; } = "its server";
    public bool Busy { get; init; }
    public int UnreadReads { get; init; }
    public bool ShareStopped { get; init; }
    /// <summary>
    /// Null when no step is offered, which is not the same as 0, the oldest step.
    /// </summary>
    public int? FirstStep { get; init; }
    /// <summary>
    /// Shows, FirstSetup, TakesChat and CanWrite all default to true. A view that leaves them out
    /// shows itself with placeholder cards, a working chat row and writing allowed, so each must be
    /// set to false on purpose.
    /// </summary>
    public bool Shows { get; init; } = true;
    public bool Ended { get; init; }
    public bool FirstSetup { get; init; } = true;
    public bool TakesChat { get; init; } = true;
    public bool SigningInAgain { get; init; }
    public ActivationStop? Activation { get; init; }
    public bool CanWrite { get; init; } = true;
    public IReadOnlyList<string> Free { get; init; } = [];
    public AgentServerView? NewServer { get; init; }
}
