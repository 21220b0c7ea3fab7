using Valberix.Owner.Agents;

namespace Valberix.Owner.Reads;

/// <summary>
/// The team document the web embedded in every page (`<see cref="TeamRead.Read"/>`): the
/// named lines plus the role vocabulary. This is what the previous release's roster form
/// was built from — the same names and the same fields — so this release renders the
/// existing team document and changes nothing about it; a roster row can be returned to
/// the harness as-is.
/// </summary>
public sealed record TeamLine(
    string Agent,
    string Role,
    string? ReportsTo = null,
    bool? Active = null,
    IReadOnlyList<string>? Can = null,
    bool? SettingsPending = null,
    string? Title = null,
    TeamPlacement? Placement = null,
    // Kept raw and re-emitted as the API sent it: whether it is an account NAME, an
    // account ID or an object form is the console's advisory vocabulary (CLAUDE.md
    // invariant 2), and the display string is `AccountId`, not this.
    System.Text.Json.JsonElement? Account = null,
    string? Model = null,
    string? Effort = null,
    ScreenSettingsInput? Screen = null,
    // The record's own REPORTED model per channel — the fourth state CLAUDE.md invariant
    // 2 names. It was never modelable here until this view had to render the state: a
    // backend that emits it and a console that drops the key cannot be told apart in the
    // read it renders. The two shapes carry different facts — a laptop-level report
    // {actual,stale} (only when it disagrees with the UNVERIFIED declaration — claude
    // does not echo the model, so the agent's report cannot always reach the web box)
    // and a per-agent screen report {actual,verified,profile} (verified means the
    // reported model EQUALS the declaration; a profile means the session was not launched
    // with --settings at all) — see `Agents.ReportedModel`.
    ReportedModel? ReportedModel = null,
    ReportedModel? ReportedScreenModel = null,
    string? Vault = null,
    VaultGrant? VaultGrant = null,
    bool? VaultCreate = null,
    VaultGrant? VaultCreateGrant = null,
    RuntimeSwitch? RuntimeSwitch = null,
    AgentBoxes? Boxes = null,
    IReadOnlyList<string>? Expertise = null,
    string? Spelling = null)
{
    /// <summary>The agent's stable slug; the members of the line are described below.</summary>
    /// <param name="Agent">
    /// The agent's stable slug (lowercase hyphenated), e.g. `agent-prod-lead-vesper` — the
    /// identity key every later write references. same casing rule as every other scope here.
    /// </param>
    /// <param name="Role">
    /// The lead hierarchy tier (ADR-24): absent (null) means peer; any other value is a
    /// rank the owner assigned. has no vocabulary — the launcher maps it to the preset and
    /// defaults anything outside the resolved set to `custom`; see that comment for the
    /// body sync and the `is-<preset>` flag.
    /// </param>
    /// <param name="ReportsTo">
    /// The agent this one reports to (peers only; lead↔peer relationships stay peer-to-peer) —
    /// distinct from the harness handle `reports_to` (LeadHandle). null for a root agent.
    /// </param>
    /// <param name="Active">
    /// Whether the agent is an ACTIVE hire — "is this person employed", not "is a session
    /// running" (a session Present declares os state and writes nothing here; deprovision
    /// writes the `active: false` display note). 'prune a tool' is this same primitive with
    /// false, for any tool id (ADR-16): null is both the saved read for an agent that never
    /// set the field and the not-provided marker on a patch; false marks it inactive but
    /// must not leave the scheduler free to write the loop flags on.
    /// </param>
    /// <param name="Can">
    /// The agent's exclusive grant (`can:`) — literal tool ids and/or authority classes
    /// (`connections` in this release; `friends`, `tools`, `memory`, `agents` named for the
    /// canonical-grant tranche). Verbs are read-only in this vocabulary. DISPLAY-ONLY at the
    /// owner: this release writes NONE of it (`FR-008`/A5) — a PROVISION sends the system
    /// defaults and leaves the record's grant to its default root (owner-only; re-read, never
    /// delivered) and a refused hire writes no record at all; the editable-grants
    /// authority/editor is a later tranche. The RELEASE ships
    /// no default `can:` either — bootstrap officers are created unconfigured and the
    /// record grant STAYS absent until you add one (a studio fetched from an older release
    /// carries its recorded grants until `studio init` writes the clean setup again).
    /// </param>
    /// <param name="SettingsPending">
    /// Whether the shadowed agent's native identity still needs moving into the agent home
    /// — true on every shadowed agent until `studio settings-move` clears it. That verb
    /// REFUSES two things a scan can miss: extra observed state keys with the names claude
    /// itself ships (the underlying type of every one of them was checked against the live
    /// schema — the command's own narrow set was a killed escape of exactly this op), and
    /// credentials.json that is both login-method-stamped and present on this laptop — that
    /// one is a login, where the owner RUNS THE PRINTED COMMAND IN A TERMINAL (`reauth
    /// --argv-for` prints it; the firewall's own `/login` capture is retired). The apply
    /// marks `keys_absent` BY PROOF: the re-read proof must come back EMPTY on every
    /// relocatable key the command knows, or the session does not write the marker. The
    /// marker is evidence, not a gate (ADR-18
    /// §4): Present writes shadow files for an unshadowed record at every apply, with or
    /// without it. null vs false is not a guess: an ABSENT scope on a SHADOWED record is
    /// current reality (the shipped shape) — the prune refuses only an unshadowed one.
    /// Absent on any other verb.
    /// </param>
    /// <param name="Title">
    /// The display title (ADR-23) — "CTO & Backend Lead", "Chief of Staff". identity, the
    /// way kind differentiates from human: stored in the card every delivery rebuilds, read
    /// by the running agent via the standing agent-introspection grant (never by jq), and
    /// agent-relayed (no dashboard surface). Editable BY THE OWNER OR AN AGENT WITH AUTHORITY
    /// over the target; absent on every pre-title record (treat absence as reality, not
    /// error).
    /// </param>
    /// <param name="Placement">
    /// The placement as written. `shared_with` is the co-tenancy contract made visible
    /// ("this agent runs together with..."), not a handoff right.
    /// </param>
    /// <param name="Account">
    /// The account field the record carries. reality: a registry-era record stores HARNESS
    /// IDS here — both the console and studio backends wrote those until the username ask
    /// (`core/src/commands/provision.ts`); a username-era record stores USERNAMES. Render
    /// it; never synthesize a canonical id client-side (invariant 2 / A5).
    /// </param>
    /// <param name="Model">
    /// The record's DECLARED model for this source — the only model this fleet declares
    /// (ADR-21: reported vs declared is a per-SOURCE split, not one declared model for the
    /// whole fleet), validated EXACT against `claude/models.json` and resolved (`null`
    /// reason `harness` = the agent's harness default, no override — never a claimed
    /// running model). a SEARCHABLE combobox is a presentation choice the vocabulary
    /// endpoint does not contradict: the console may render the set as a combobox with
    /// search over the same exact values, so long as free-text entry stays a pin (CLAUDE.md
    /// invariant 2). No preview-runtime entries: session capability is proven by reported
    /// state and a runtime answer — the operator observation log keeps only hard-failure, abort and analogous ephemera.
    /// </param>
    /// <param name="Effort">
    /// The record's DECLARED effort for this source, validated exact against
    /// `claude/models.json`; reality-only invariants rejected at write (`4.7`/`xhigh` —
    /// `invariants_rejected` on resolve; the field stays blank until `4.6`), but the
    /// resolved `null`/`reason: harness` case is a READ (the agent's own harness runs at
    /// cold-Pro defaults — `models.json`'s `agent_creation_baseline`, published to every
    /// agent card) — so a 4.7 agent's record legitimately predates this.
    /// </param>
    /// <param name="Screen">The second IDENTITY SHADOW slot — its source theme (ADR-18).</param>
    /// <param name="VaultGrant">The per-agent vault REFERENCE, resolved read-only. `null` fields: token absent.</param>
    /// <param name="VaultCreate">The per-agent CREATE grant — note the different absent-default (ADR-18 §8).</param>
    /// <param name="RuntimeSwitch">Backend + scope — backend is all REAL ADAPTERS ONLY.</param>
    /// <param name="Spelling">
    /// The id spelling admitted at the presence gate — `"hyphen"` for a legacy
    /// hyphenated roster id, absent (`null`) for every dotted PresenceId. The roster
    /// (`studios/<studio>/.valberix/team.json`) MUST declare this spelling here for every
    /// hyphenated id the gate still admits: the launcher AND the firewall read the same
    /// file and report the same reason — the byte-identical claim the `ROSTER_SPELLING`
    /// `roster_spelling` documents, which nothing re-checks (`presence-contract.test.ts`
    /// pins both consumers to its identity — a per-consumer pin suite does not
    /// re-establish it once the verb splits roster and vault across two files). The two
    /// admit DELIBERATELY different sets, and this render state IS that difference made
    /// visible: the dispatch path admits exactly the same two spellings the launcher
    /// does (`functions/relay.ts` → `firewall/identity.ts`), while the firewall's own
    /// FS gate also admits fleet service ids (`firewall`, `egress-proxy`,
    /// RESERVED_TOOL_IDS) no team line may target. A signed roster re-publish is the verb
    /// — the target is NEVER resolved (ADR-14),
    /// never renamed or re-pinned. (At this tranche's cut every governed record is dotted
    /// and the only `hyphen` declaration in any roster is the sanctioned preview robot —
    /// but the key is declared now, not beside this render state, for the same reason
    /// shadowing is written on the endpoint's own finding.)
    /// </param>
    public string Agent { get; init; } = Agent;

    /// <summary>See <see cref="Agent"/>.</summary>
    /// <example>lead</example>
    public string Role { get; init; } = Role;

    /// <summary>See <see cref="Agent"/>.</summary>
    /// <example>founder</example>
    public string? ReportsTo { get; init; } = ReportsTo;

    /// <summary>See <see cref="Agent"/>.</summary>
    public bool? Active { get; init; } = Active;

    /// <summary>See <see cref="Agent"/>.</summary>
    /// <example>
    /// ["connections"]
    /// </example>
    public IReadOnlyList<string>? Can { get; init; } = Can;

    /// <summary>See <see cref="Agent"/>.</summary>
    public bool? SettingsPending { get; init; } = SettingsPending;

    /// <summary>See <see cref="Agent"/>.</summary>
    public string? Title { get; init; } = Title;

    /// <summary>See <see cref="Agent"/>.</summary>
    public TeamPlacement? Placement { get; init; } = Placement;

    /// <summary>See <see cref="Agent"/>.</summary>
    public System.Text.Json.JsonElement? Account { get; init; } = Account;

    /// <summary>See <see cref="Agent"/>.</summary>
    public string? Model { get; init; } = Model;

    /// <summary>See <see cref="Agent"/>.</summary>
    public string? Effort { get; init; } = Effort;

    /// <summary>See <see cref="Agent"/>.</summary>
    public ScreenSettingsInput? Screen { get; init; } = Screen;

    /// <summary>See <see cref="Agent"/>.</summary>
    public ReportedModel? ReportedModel { get; init; } = ReportedModel;

    /// <summary>See <see cref="Agent"/>.</summary>
    public ReportedModel? ReportedScreenModel { get; init; } = ReportedScreenModel;

    /// <summary>See <see cref="Agent"/>.</summary>
    public string? Vault { get; init; } = Vault;

    /// <summary>See <see cref="Agent"/>.</summary>
    public VaultGrant? VaultGrant { get; init; } = VaultGrant;

    /// <summary>See <see cref="Agent"/>.</summary>
    public bool? VaultCreate { get; init; } = VaultCreate;

    /// <summary>See <see cref="Agent"/>.</summary>
    public VaultGrant? VaultCreateGrant { get; init; } = VaultCreateGrant;

    /// <summary>See <see cref="Agent"/>.</summary>
    public RuntimeSwitch? RuntimeSwitch { get; init; } = RuntimeSwitch;

    /// <summary>See <see cref="Agent"/>.</summary>
    public AgentBoxes? Boxes { get; init; } = Boxes;

    /// <summary>See <see cref="Agent"/>.</summary>
    /// <example>
    /// ["software-architecture", "security"]
    /// </example>
    public IReadOnlyList<string>? Expertise { get; init; } = Expertise;

    /// <summary>See <see cref="Agent"/>.</summary>
    public string? Spelling { get; init; } = Spelling;

    /// <summary>The record's account, however the API spelled it (bare string or object).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? AccountId => Lenient.Text(Account);

    /// <summary>Title (ADR-23) together with expertise and account, bundled for the verbs that carry identity exactly.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public AgentIdentityInput Identity => new(Title, Expertise ?? [], AccountId);

    /// <summary>Whether this agent runs together with anyone — the co-tenancy note.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SharesMachine => (Placement?.SharedWith?.Count ?? 0) > 0;
}
/// <summary>Where an agent runs — machine, address, runtime, and who shares it. The placement the migration, retirement and restore flows move agents with.</summary>
/// <param name="Machine">The machine the agent RUNS on. Omitted when the owner asked without one: the account is never guessed at.</param>
/// <param name="Address">
/// The host address the whole placement change is APPLIED through (ADR-14): omitted when
/// the machines already hold the new address (second-company destination, same-machine
/// move). Supplied, both machines' typed records are repointed to it: source device
/// revoked and removed, destination device enrolled at its already-pinned key. Inside the
/// accepted bootstrap ceiling.
/// </param>
/// <param name="Runtime">The runtime adapter. Only the real adapters are accepted; a preview runtime is rejected — the vocabulary stays real-adapters-only in every state.</param>
/// <param name="SharedWith">
/// The other agents that run on this machine — AFTER the change, under the co-tenancy
/// contract a placement change may extend but never shrink: every agent already on the
/// destination, automatically, with the optional explicit list ADDING to that set (the
/// contract's extension clause — never removing an auto-colocated agent; the contract text
/// is the authority). A list that omits a current co-tenant is refused by the guard.
/// </param>
public sealed record TeamPlacement(
    string? Machine = null,
    string? Address = null,
    string? Runtime = null,
    IReadOnlyList<string>? SharedWith = null);
/// <summary>
/// The signed-publish ask an ADAPTER hangs off its write (ADR-20 Phase 1): the 64-hex body
/// hash the console prepared with the bytes it offered, the server the signing computer
/// publishes to, the runtime this machine runs.
/// </summary>
public sealed record MoveAsk(string BaseSha256, string Server, string Runtime);
