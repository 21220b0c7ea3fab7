using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;
using Valberix.Owner.Agents;

namespace Valberix.Owner.Reads;

/// <summary>
/// the owner's typed reads and writes of the server tree and the team: one answer for one
/// question, kept as the hub sent it once it is checked against the request and the database.
/// <para>
/// These calls take whatever generation of the hub the store holds right now. A read before
/// the first generation is held says there is nothing to read — no silent default.
/// </para>
/// </summary>
public static class OwnerReads
{
    /// <summary>an answer that could hold the whole tree and one readout per agent.</summary>
    public const int ServersLimit = 2 * 1024 * 1024;
    /// <summary>an answer that could hold one readout per agent.</summary>
    public const int MachinesLimit = 1024 * 1024;
    /// <summary>an answer that could hold the whole team and its boxes.</summary>
    public const int TeamLimit = 1024 * 1024;

    /// <summary>
    /// the live HTTP backend the calls run on — the call of the very store the owner holds,
    /// so nothing threads a client as well.
    /// </summary>
    public static ICalls Of(OwnerStore store) => new StoreCalls(store);

    /// <summary>
    /// the liveness seam: the newest database identifier known, or null when no generation is
    /// read yet.
    /// </summary>
    public interface ICalls
    {
        /// <summary>the newest database identifier held, or null with no generation held.</summary>
        string? Database { get; }
        /// <summary>
        /// the hub's answer on <paramref name="route"/>, bounded by <paramref name="limit"/>,
        /// decoded as <paramref name="type"/>.
        /// </summary>
        Task<OwnerAnswer<T>> GetAsync<T>(string route,
            JsonTypeInfo<T> type, int limit, CancellationToken cancel) where T : class;

        /// <summary>
        /// the hub's write on <paramref name="route"/> with <paramref name="body"/>: the
        /// declared answer.
        /// </summary>
        /// <param name="requestId">the request's identifier.</param>
        Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(string route, TBody body,
            JsonTypeInfo<TBody> bodyType, JsonTypeInfo<TAnswer> answerType,
            Guid? requestId, CancellationToken cancel) where TAnswer : class;
    }

    /// <summary>
    /// Each read of Database goes back to the store's state, so it reflects whatever generation is
    /// held at that moment.
    /// </summary>
    private sealed class StoreCalls(OwnerStore store) : ICalls
    {
        /// <summary>
        /// Fleet is null until a generation is read. Every call then throws before any request is
        /// made.
        /// </summary>
        public string? Database => store.State.Fleet?.Db;

        public Task<OwnerAnswer<T>> GetAsync<T>(string route, JsonTypeInfo<T> type, int limit,
            CancellationToken cancel) where T : class
            => store.OwnerGetAsync(route, type, null, limit, cancel);

        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(string route, TBody body,
            JsonTypeInfo<TBody> bodyType, JsonTypeInfo<TAnswer> answerType,
            Guid? requestId, CancellationToken cancel) where TAnswer : class
            => store.OwnerPostAsync(route, body, bodyType, answerType, requestId, cancel);
    }

    /// <summary>
    /// <c>GET /ui/servers</c> — the fleet as the hub last observed it, refused when it is not
    /// what the store holds of the current database.
    /// </summary>
    public static async Task<OwnerAnswer<ServerList>> ServersAsync(
        ICalls calls,
        CancellationToken cancel = default)
    {
        // The database is captured before the request goes out. The answer is judged against the
        // generation held when the question was asked, not one read while it was in flight.
        var database = calls.Database ?? throw new InvalidOperationException("no generation of the hub is read yet");
        var answer = await calls.GetAsync("ui/servers", ReadsJson.Default.ServerList, ServersLimit, cancel)
            .ConfigureAwait(false);
        // Only a decoded value is checked against the database. An answer that carries no value is
        // handed back as it came.
        if (answer.Value is { } list && list.Problem(database) is { } problem)
            throw HubException.InvalidResponse("GET /ui/servers", problem, null);
        return answer;
    }

    /// <summary>
    /// <c>GET /ui/machines</c> — the per-agent server readings, refused when they are not of
    /// the current database.
    /// </summary>
    public static async Task<OwnerAnswer<MachineList>> MachinesAsync(
        ICalls calls,
        CancellationToken cancel = default)
    {
        var database = calls.Database ?? throw new InvalidOperationException("no generation of the hub is read yet");
        var answer = await calls.GetAsync("ui/machines", ReadsJson.Default.MachineList, MachinesLimit, cancel)
            .ConfigureAwait(false);
        if (answer.Value is { } list && list.Problem(database) is { } problem)
            throw HubException.InvalidResponse("GET /ui/machines", problem, null);
        return answer;
    }

    /// <summary>
    /// <c>GET /ui/team</c> — the team, refused when it is not of the current database.
    /// </summary>
    public static async Task<OwnerAnswer<TeamReading>> TeamAsync(
        ICalls calls,
        CancellationToken cancel = default)
    {
        var database = calls.Database ?? throw new InvalidOperationException("no generation of the hub is read yet");
        var answer = await calls.GetAsync("ui/team", ReadsJson.Default.TeamReading, TeamLimit, cancel)
            .ConfigureAwait(false);
        if (answer.Value is { } reading && reading.Problem(database) is { } problem)
            throw HubException.InvalidResponse("GET /ui/team", problem, null);
        return answer;
    }

    /// <summary>
    /// the owner's ask for a join code for a new linux server: the answer must be the code of
    /// this request, unnamed, of kind linux and with a finite expiry.
    /// </summary>
    public static async Task<OwnerAnswer<JoinCode>> JoinCodeAsync(
        ICalls calls,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // The identifier is fixed before the call so the receipt can be compared with it. A caller
        // passing its own identifier gets the same comparison.
        var id = requestId ?? Guid.NewGuid();
        const string route = "ui/servers/join";
        var answer = await calls.PostAsync(route, new JoinAsk("linux"), ReadsJson.Default.JoinAsk,
            ReadsJson.Default.JoinCode, id, cancel).ConfigureAwait(false);
        // The expiry is a double, so NaN and either infinity count as no expiry and are refused. A
        // code that carries a name or another kind is refused too, because this ask is always for
        // an unnamed linux code.
        if (answer.Value is { } code && (!code.Ok || !Same(code.RequestId, id) || code.Name.Length != 0
            || code.Kind != "linux" || !double.IsFinite(code.ExpiresAt)))
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the code of this request", null);
        return answer;
    }

    /// <summary>
    /// the owner's write on the team's move route: the agent moves to
    /// <paramref name="server"/> with <paramref name="runtime"/>, under the guard of the
    /// document digest <paramref name="sha256"/>. The answer must name this request, the same
    /// agent, server and provider, and a started job.
    /// </summary>
    public static async Task<OwnerAnswer<MoveReceipt>> MoveAsync(
        ICalls calls,
        string agent,
        string sha256,
        string server,
        string runtime,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // Every input is checked before it is joined into a route or a body. An agent name holds
        // no slash or dot, so it stays one path segment.
        if (!AgentName(agent) || !ServerNames.IsMachine(server) || !Sha(sha256)
            || (runtime != "claude" && runtime != "codex"))
            throw new ArgumentException("the agent, the server, the base or the provider is of no valid shape");
        var id = requestId ?? Guid.NewGuid();
        var ask = new MoveAsk(sha256, server, runtime);
        var route = "ui/team/agents/" + agent + "/move";
        var answer = await calls.PostAsync(route, ask, ReadsJson.Default.MoveAsk,
            ReadsJson.Default.MoveReceipt, id, cancel).ConfigureAwait(false);
        // A started job has a positive number, so 0 or a negative job means the move did not
        // start. The provider is compared as sent, so the receipt cannot swap claude for codex.
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id)
            || receipt.Agent != agent || receipt.Server != server || receipt.Runtime != runtime
            || receipt.Job <= 0))
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the move of this request", null);
        return answer;
    }

    /// <summary>
    /// the owner's write on the team's rename route: the agent takes <paramref name="name"/>,
    /// a valid agent name other than its current one. The answer must name this request, the
    /// new name and the old one.
    /// </summary>
    public static async Task<OwnerAnswer<RenameReceipt>> RenameAsync(
        ICalls calls,
        string agent,
        string sha256,
        string name,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // A rename to the agent's own name is refused here. Keeping the name while changing how it
        // is shown goes through RespellAsync.
        if (!AgentName(agent) || !AgentName(name) || name == agent || !Sha(sha256))
            throw new ArgumentException("the agent, the name or the base is of no valid shape");
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent + "/rename";
        var answer = await calls.PostAsync(route, new RenameAsk(sha256, name), ReadsJson.Default.RenameAsk,
            ReadsJson.Default.RenameReceipt, id, cancel).ConfigureAwait(false);
        // After a rename the receipt's agent is the new name and was is the old one. A receipt
        // with the two swapped is refused.
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id)
            || receipt.Agent != name || receipt.Was != agent))
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the rename of this request", null);
        return answer;
    }

    /// <summary>
    /// the owner's write on the team's rename route as a respell: the agent keeps its name and
    /// takes <paramref name="spelling"/> as its displayed spelling. The answer must name this
    /// request and the very same agent.
    /// </summary>
    public static async Task<OwnerAnswer<RenameReceipt>> RespellAsync(
        ICalls calls,
        string agent,
        string sha256,
        string spelling,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // The spelling must come back from AgentBook.Spelling exactly as given. Any change that
        // call would make to it refuses the write rather than sending an altered spelling.
        if (!AgentName(agent) || AgentBook.Spelling(spelling, agent, true) != spelling || !Sha(sha256))
            throw new ArgumentException("the agent, the spelling or the base is of no valid shape");
        var id = requestId ?? Guid.NewGuid();
        // A respell shares the rename route. The ask carries the agent's current name as the name,
        // so the receipt must give that same name as both the agent and what it was.
        var route = "ui/team/agents/" + agent + "/rename";
        var answer = await calls.PostAsync(route, new RespellAsk(sha256, agent, spelling),
            ReadsJson.Default.RespellAsk, ReadsJson.Default.RenameReceipt, id, cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id)
            || receipt.Agent != agent || receipt.Was != agent))
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the spelling of this request", null);
        return answer;
    }

    /// <summary>
    /// the owner's write on the box login route: it opens a sign-in on the agent's box for
    /// <paramref name="runtime"/>, replacing an open one only when <paramref name="replace"/>
    /// is set.
    /// </summary>
    public static async Task<OwnerAnswer<MachineReceipt>> SignInAsync(
        ICalls calls,
        string agent,
        string runtime,
        bool replace = false,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // The provider must be one MachineLogin accepts for a sign-in. An open sign-in is replaced
        // only when the caller asks for it.
        if (!AgentName(agent) || !MachineLogin.CanSignIn(runtime))
            throw new ArgumentException("no sign-in for this agent or provider");
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/machines/" + agent + "/signin";
        var ask = new SignInAsk(runtime, replace);
        var answer = await calls.PostAsync(route, ask, ReadsJson.Default.SignInAsk,
            ReadsJson.Default.MachineReceipt, id, cancel).ConfigureAwait(false);
        Receipt(answer, id, "POST /" + route);
        return answer;
    }

    /// <summary>
    /// the owner's write on the code of a live sign-in: it hands over the pasted authorization
    /// code.
    /// </summary>
    public static async Task<OwnerAnswer<MachineReceipt>> SignInCodeAsync(
        ICalls calls,
        string agent,
        string given,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // Only the code MachineLogin.CodeOf pulls out of the pasted text is sent, never the raw
        // text. Text it yields nothing for fails before any request.
        if (!AgentName(agent) || MachineLogin.CodeOf(given) is not { } code)
            throw new ArgumentException("that is not a sign-in code");
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/machines/" + agent + "/signin/code";
        var ask = new SignInCode(code);
        var answer = await calls.PostAsync(route, ask, ReadsJson.Default.SignInCode,
            ReadsJson.Default.MachineReceipt, id, cancel).ConfigureAwait(false);
        Receipt(answer, id, "POST /" + route);
        return answer;
    }

    /// <summary>
    /// the owner's write on the health check of an agent's box: the answer must name this
    /// request and agent and carry a valid, pending check.
    /// </summary>
    public static async Task<OwnerAnswer<CheckReceipt>> CheckAsync(
        ICalls calls,
        string agent,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        if (!AgentName(agent))
            throw new ArgumentException("the agent is of no valid shape");
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/machines/" + agent + "/check";
        var ask = new CheckAsk(agent, "");
        var answer = await calls.PostAsync(route, ask, ReadsJson.Default.CheckAsk,
            ReadsJson.Default.CheckReceipt, id, cancel).ConfigureAwait(false);
        // The check must come back both valid and still pending. A check already finished, or one
        // that is not valid, is refused like a foreign answer.
        if (answer.Value is { } receipt && !(receipt.Ok && Same(receipt.RequestId, id) && receipt.Agent == agent
                                             && receipt.Check is { IsValid: true, IsPending: true }))
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the check of this request", null);
        return answer;
    }

    /// <summary>
    /// the owner's write that activates the agent under the guard of the document digest
    /// <paramref name="sha256"/>. The answer must name this request and match the agent.
    /// </summary>
    public static async Task<OwnerAnswer<ActivationReceipt>> ActivateAsync(
        ICalls calls,
        string agent,
        string sha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        if (!AgentName(agent) || !Sha(sha256))
            throw new ArgumentException("the agent or the base is of no valid shape");
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent;
        // The ask always sets the agent active. The receipt must match the agent and that same
        // active state.
        var ask = new ActivationAsk(sha256, true);
        var answer = await calls.PostAsync(route, ask, ReadsJson.Default.ActivationAsk,
            ReadsJson.Default.ActivationReceipt, id, cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.Matches(agent, true)))
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the activation of this request", null);
        return answer;
    }

    /// <summary>
    /// the owner's write on the server tree: it adds an agent to one server with a provider,
    /// a role and, optionally, the agent it reports to. The answer must name this request,
    /// the agent, the server and a started job.
    /// </summary>
    public static async Task<OwnerAnswer<ServerAgentReceipt>> AddAgentAsync(
        ICalls calls,
        string server,
        string sha256,
        string agent,
        string runtime,
        string role,
        string? reportsTo = null,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // Reports-to may be left out. When given, it must have an agent name's shape, the provider
        // is claude or codex, and the role is worker or lead.
        if (!ServerNames.IsMachine(server) || !AgentName(agent) || !Sha(sha256)
            || (runtime != "claude" && runtime != "codex") || (role != "worker" && role != "lead")
            || (reportsTo is not null && !AgentName(reportsTo)))
            throw new ArgumentException("the server, the agent, the base, the provider or the role is of no valid shape");
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/servers/" + server + "/agents";
        var ask = new AgentAsk(sha256, agent, runtime, role, reportsTo);
        var answer = await calls.PostAsync(route, ask, ReadsJson.Default.AgentAsk,
            ReadsJson.Default.ServerAgentReceipt, id, cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id)
                                            || receipt.Agent != agent || receipt.Server != server
                                            || receipt.Job <= 0))
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the install of this request", null);
        return answer;
    }

    /// <summary>
    /// the account write on the server tree: it installs an agent on one of the owner's own
    /// user accounts of that server. The answer is the same receipt as a box write.
    /// </summary>
    public static async Task<OwnerAnswer<ServerAgentReceipt>> AddAgentOnAccountAsync(
        ICalls calls,
        string server,
        string sha256,
        string agent,
        string account,
        string role = "worker",
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        if (!ServerNames.IsMachine(server) || !AgentName(agent) || !AccountName(account) || !Sha(sha256)
            || (role != "worker" && role != "lead"))
            throw new ArgumentException("the server, the agent, the account, the base or the role is of no valid shape");
        var id = requestId ?? Guid.NewGuid();
        // Box installs and account installs post to the same route. Only the body type tells them
        // apart, and both answer with the same receipt.
        var route = "ui/servers/" + server + "/agents";
        // An account install never names an agent to report to.
        var ask = new AccountAgentAsk(sha256, agent, account, role, null);
        var answer = await calls.PostAsync(route, ask, ReadsJson.Default.AccountAgentAsk,
            ReadsJson.Default.ServerAgentReceipt, id, cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id)
                                            || receipt.Agent != agent || receipt.Server != server
                                            || receipt.Job <= 0))
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the install of this request", null);
        return answer;
    }

    /// <summary>
    /// an account's name: the first letter lowercase, the rest lowercase letters, digits or
    /// dashes, 2 to 31 in all — validated here before it ever touches a path or a json.
    /// </summary>
    private static bool AccountName(string id) => id.Length is >= 2 and <= 31
                                                  && id[0] is >= 'a' and <= 'z'
                                                  && id.AsSpan(1).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyz0123456789-") < 0;

    /// <summary>
    /// A machine receipt is held to its ok flag and this request's identifier only. The agent in it
    /// is not compared.
    /// </summary>
    private static void Receipt(OwnerAnswer<MachineReceipt> answer, Guid id, string write)
    {
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id)))
            throw HubException.InvalidResponse(write, "the answer is not of this request", null);
    }

    /// <summary>
    /// The hub's identifier is compared to the D form, which is 36 characters with hyphens and
    /// lowercase hex. The comparison ignores case, so "0F8FAD5B-D9CB-469F-A165-70867728950E"
    /// matches the Guid whose D form is lowercase. A braced or hyphenless form never matches, and
    /// neither does a null.
    /// </summary>
    private static bool Same(string? said, Guid id)
        => string.Equals(said, id.ToString("D"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// an agent's name: the first letter lowercase, the rest lowercase letters, digits,
    /// underscores or dashes, up to 64 in all — validated here before it ever touches a path
    /// or a json.
    /// </summary>
    private static bool AgentName(string name) => name.Length is >= 1 and <= 64
                                                  && name[0] is >= 'a' and <= 'z'
                                                  && name.AsSpan(1).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyz0123456789_-") < 0;

    /// <summary>a lowercase hexadecimal SHA-256 digest.</summary>
    private static bool Sha(string text) => text.Length == 64
                                            && text.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;
}
