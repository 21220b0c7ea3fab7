using System.Text.Json;

namespace Valberix.Owner.Agents;

/// <summary>
/// Raised when a settings request is refused. The refusal <em>words</em> have to come out the
/// other side of this exception: <see cref="Words" /> is the whole body to send back.
/// </summary>
/// <remarks>
/// One type rather than one per situation: every failure here is <em>a</em> failed check worded
/// for the Founder.
/// </remarks>
public sealed class SettingProblemException(string words) : Exception(words)
{
    /// <summary>The body to send verbatim as the 422's <c>error</c> field.</summary>
    public string Words => Message;
}

/// <summary>
/// What a settings endpoint was asking for, as one of its two shapes.
/// </summary>
/// <remarks>
/// <see cref="AgentSettingRequest"/> is a record so that a second instance of one form is the
/// same request, and one that names no form is not one at all; only the two nested forms can
/// derive from it.
/// </remarks>
public abstract record AgentSettingRequest
{
    /// <summary>
    /// Private, so only Lines and Settings, declared inside, can call it, and no outside type can
    /// derive. Record equality also compares the runtime type, so a Lines and a Settings are never
    /// the same request, even though neither adds anything to the base.
    /// </summary>
    private AgentSettingRequest() { }

    /// <summary><c>POST /api/agents/{agent}/lines</c>: the TO-DO lines form, one addressed commit.</summary>
    /// <remarks>
    /// Carries the request's own <c>base_sha256</c>.
    /// </remarks>
    public sealed record Lines(string BaseSha256, TeamLinesInput Input) : AgentSettingRequest;

    /// <summary><c>PUT /api/agents/{agent}/settings</c>: the structured admin Profile.</summary>
    /// <remarks>
    /// The agent and the <c>base_sha256</c> are the request's own, for the reason <see cref="Lines"/> gives.
    /// </remarks>
    public sealed record Settings(string Agent, string BaseSha256, AgentSettingsInput Input) : AgentSettingRequest;
}
