/*
 * Collects the hub's UI endpoints as string constants. Each is a relative path template that
 * starts with "ui/", and a braced name such as {agent} or {need} marks a segment to be filled in.
 * The class holds no logic, so a route means only its text. Several names share one template, so
 * the path alone cannot tell such calls apart.
 */
using System.Text.Json;

namespace Valberix.Core;

public static class HubWireRoutes
{
    /// <summary>
    /// Same template as AgentSettings, LoginCreation, ReviewerMark, SwitchRuntime and VaultAccess.
    /// For a given agent, all six resolve to one path.
    /// </summary>
    public const string ActivateAgent = "ui/team/agents/{agent}";
    /// <summary>
    /// Routes keyed by {server}: this one, PrepareRuntime, RemoveMachine and ServerKeySwap.
    /// </summary>
    public const string AddAgent = "ui/servers/{server}/agents";
    public const string AgentKey = "ui/team/agents/{agent}/key";
    public const string AgentSettings = "ui/team/agents/{agent}";
    /// <summary>
    /// Shares its template with SignedAnswer; e.g. need 7 gives ui/needs/7 for both.
    /// </summary>
    public const string Answer = "ui/needs/{need}";
    /// <summary>
    /// Same text as ClarifySecret and Decline.
    /// </summary>
    public const string AnswerSecret = "ui/needs/{need}/secret";
    public const string AutomaticReleases = "ui/releases/auto";
    public const string Backup = "ui/backup";
    public const string BotToken = "ui/chat-apps/{account}/token";
    /// <summary>
    /// Takes {agent}, not a machine id, though it sits under ui/machines. CheckMachine, SignInCode,
    /// SignInMachine, StartManagerSession and UpdateMachine follow the same pattern.
    /// </summary>
    public const string CheckMachine = "ui/machines/{agent}/check";
    public const string CheckMcpServer = "ui/mcp/check";
    public const string CheckReleases = "ui/releases/check";
    public const string ClaimTeams = "ui/teams/claim";
    public const string ClarifyNeedsYou = "ui/needs/{need}/talk";
    public const string ClarifySecret = "ui/needs/{need}/secret";
    public const string Company = "ui/company";
    public const string ConfirmBackup = "ui/backups/confirm";
    public const string ControlConversation = "ui/conversations/{conversation}";
    public const string ControlTask = "ui/tasks/{task}/control";
    public const string Costs = "ui/costs";
    public const string Decline = "ui/needs/{need}/secret";
    public const string DeviceCode = "ui/owner/devices/{device}/code";
    public const string DisconnectGoogle = "ui/google/disconnect";
    public const string DisconnectMcpServer = "ui/mcp/disconnect";
    public const string Download = "ui/attachments/{attachment}";
    public const string DutyState = "ui/responsibilities/{id}/state";
    public const string EndStanding = "ui/standing/{id}/end";
    /// <summary>
    /// Holds two placeholders, agent first and then lesson. LinkChatApp is the only other route
    /// with two.
    /// </summary>
    public const string ForgetLesson = "ui/memory/{agent}/{lesson}/forget";
    public const string GoalState = "ui/goals/{id}/state";
    public const string GoogleFinish = "ui/google/finish";
    public const string GoogleGrant = "ui/team/google";
    public const string GoogleStart = "ui/google/connect";
    /// <summary>
    /// Head, Overview, PageState and StateWindow all equal ui/state.
    /// </summary>
    public const string Head = "ui/state";
    public const string History = "ui/history";
    public const string ImportSecrets = "ui/secrets/import";
    public const string Intake = "ui/vault/intake";
    public const string Join = "ui/servers/join";
    public const string KeepAttachment = "ui/attachments/{attachment}/keep";
    /// <summary>
    /// With action "token" this yields BotToken's path for the same account. With action "link" it
    /// yields the PageChatLink path when name equals account.
    /// </summary>
    public const string LinkChatApp = "ui/chat-apps/{account}/{action}";
    public const string LoginCreation = "ui/team/agents/{agent}";
    public const string MachineAccess = "ui/team/access";
    public const string Message = "ui/messages";
    public const string MoveAgent = "ui/team/agents/{agent}/move";
    public const string OlderRows = "ui/older";
    public const string Overview = "ui/state";
    /// <summary>
    /// Equals PageDevices.
    /// </summary>
    public const string OwnerDevice = "ui/owner/devices";
    public const string PageAgentMessages = "ui/agent-messages";
    /// <summary>
    /// PageArtifacts and PageEvents use {id} where ControlTask and SteerTask use {task} under the
    /// same ui/tasks prefix.
    /// </summary>
    public const string PageArtifacts = "ui/tasks/{id}/artifacts";
    public const string PageCapacity = "ui/capacity";
    public const string PageChatApps = "ui/chat-apps";
    public const string PageChatLink = "ui/chat-apps/{name}/link";
    public const string PageChecks = "ui/checks";
    public const string PageConversation = "ui/conversations/{id}";
    public const string PageConversations = "ui/conversations";
    public const string PageDevices = "ui/owner/devices";
    public const string PageDiagnostics = "ui/diagnostics";
    public const string PageEvents = "ui/tasks/{id}/events";
    public const string PageGoal = "ui/goals/{id}";
    public const string PageHealth = "ui/health";
    public const string PageHomes = "ui/homes";
    public const string PageHosts = "ui/hosts";
    public const string PageKnowledge = "ui/knowledge";
    public const string PageKpis = "ui/kpis";
    public const string PageLessons = "ui/memory/{agent}";
    public const string PageMachines = "ui/machines";
    public const string PageNotes = "ui/notes/{agent}";
    public const string PageOwnerChat = "ui/mobile/chat/{agent}";
    public const string PagePeople = "ui/people";
    public const string PageProfileOrders = "ui/profile-orders";
    public const string PageProfiles = "ui/profiles";
    public const string PageReleases = "ui/releases";
    public const string PageResources = "ui/resources";
    public const string PageResponsibilities = "ui/responsibilities";
    public const string PageResponsibility = "ui/responsibilities/{id}";
    public const string PageRoles = "ui/roles";
    public const string PageServers = "ui/servers";
    public const string PageSettings = "ui/settings";
    public const string PageSkills = "ui/skills";
    public const string PageStanding = "ui/standing";
    public const string PageState = "ui/state";
    public const string PageTeam = "ui/team";
    public const string PageTrigger = "ui/triggers/{id}";
    public const string PageTriggers = "ui/triggers";
    public const string PageVault = "ui/vault";
    public const string PauseChatApps = "ui/chat-apps/pause";
    public const string PersonCode = "ui/people/codes";
    public const string PersonHandle = "ui/people/{person}/handles";
    public const string PrepareRuntime = "ui/servers/{server}/prepare";
    public const string Profile = "ui/profiles/{agent}";
    public const string RegisterSecret = "ui/secrets/add";
    public const string ReleaseControlHold = "ui/releases/control-hold";
    public const string ReloadTeam = "ui/team/reload";
    public const string RemoveAgent = "ui/team/agents/{agent}/remove";
    public const string RemoveMachine = "ui/servers/{server}/remove";
    /// <summary>
    /// Has no {person} segment, unlike PersonHandle.
    /// </summary>
    public const string RemoveOwnerHandle = "ui/people/handles";
    public const string RemoveSkill = "ui/skills/remove";
    public const string RenameAgent = "ui/team/agents/{agent}/rename";
    public const string Repo = "ui/team/repos";
    public const string RestoreNotes = "ui/notes/{agent}/restore";
    public const string ReviewerMark = "ui/team/agents/{agent}";
    public const string SaveAccount = "ui/team/accounts";
    public const string SaveChatAccount = "ui/team/chat-apps";
    /// <summary>
    /// Same path as PageKnowledge. Likewise SavePerson and PagePeople, SaveRole and PageRoles, and
    /// SaveSettings and PageSettings share paths.
    /// </summary>
    public const string SaveKnowledge = "ui/knowledge";
    public const string SaveLogin = "ui/team/logins";
    public const string SaveMcpServer = "ui/team/mcp";
    public const string SavePerson = "ui/people";
    public const string SaveRole = "ui/roles";
    public const string SaveSettings = "ui/settings";
    public const string SecretGrant = "ui/secrets/grant";
    public const string SecretSalts = "ui/secrets/salts";
    public const string SendAgain = "ui/outbound/{outbound}/again";
    public const string ServerKeySwap = "ui/servers/{server}/key-swap";
    public const string SetReportingLines = "ui/team/lines";
    public const string SettleOutcome = "ui/outcomes/{outcome}";
    public const string SignInCode = "ui/machines/{agent}/signin/code";
    public const string SignInMachine = "ui/machines/{agent}/signin";
    public const string SignedAnswer = "ui/needs/{need}";
    public const string SignedGrant = "ui/vault/grant";
    /// <summary>
    /// Equals PageResources (ui/resources), not PageStanding (ui/standing).
    /// </summary>
    public const string Standing = "ui/resources";
    public const string StartManagerSession = "ui/machines/{agent}/manager";
    public const string StateWindow = "ui/state";
    public const string SteerTask = "ui/tasks/{task}/steer";
    public const string SwitchRuntime = "ui/team/agents/{agent}";
    public const string TakeRelease = "ui/releases/update";
    public const string TakeResource = "ui/resources/take";
    public const string ToolGrant = "ui/team/tools";
    public const string TriggerState = "ui/triggers/{id}/state";
    public const string UpdateMachine = "ui/machines/{agent}/update";
    public const string Upload = "ui/attachments";
    public const string VaultAccess = "ui/team/agents/{agent}";
}

/// <summary>
/// Keeps three cases that a nullable value folds into two: Missing, Null and Value stay distinct,
/// so an absent entry and an explicit null are not confused.
/// </summary>
public enum HubWirePresence
{
    Missing,
    Null,
    Value,
}
