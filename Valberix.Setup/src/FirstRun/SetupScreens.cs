/*
 * Turns a setup state into the screen the first-run flow shows for it, and holds the wording those
 * screens use. Of reads the page the state is on and hands the state to one builder per page. Each
 * builder reads only its slice of the state (network, key, cloud, VPS or install) and returns a
 * SetupScreen with an id, a title, a flag that is true while the screen waits, an optional detail,
 * the controls, any failure text, and whether Back and Progress apply. The builders never change
 * the state. Controls carry string ids, so two screens that reuse an id, such as
 * "cloud-choice-press", offer the same action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// Build a screen from state.
/// </summary>
public static class SetupScreens
{
    /// <summary>
    /// The privacy page for error reports.
    /// </summary>
    public static readonly Uri PrivacyPage =
        new("https://platform.valberix.example/privacy#error-reports");

    /// <summary>Wording.</summary>
    public const string WelcomeTitle = "Your own team of AI agents";

    /// <summary>Wording.</summary>
    public const string WelcomeLine =
        "Start with a manager. Add agents to draft emails and prepare quotes.";

    /// <summary>Wording.</summary>
    public const string SetItUp = "Set it up yourself";

    /// <summary>Wording.</summary>
    public const string StepByStep = "Step by step in this app";

    /// <summary>Wording.</summary>
    public const string AddThisPc = "Add this PC";

    /// <summary>Wording.</summary>
    public const string ReportsTitle = "Help improve Valberix";

    /// <summary>Wording.</summary>
    public const string ReportsDetail =
        "Sends error codes, versions and counts to Valberix. "
        + "Never your work, names or keys.";

    /// <summary>Wording.</summary>
    public const string SendReports = "Send anonymous usage data";

    /// <summary>Wording.</summary>
    public const string DontSend = "Don't send";

    /// <summary>Wording.</summary>
    public const string ReportsLater = "You can change this later in Settings › Help.";

    /// <summary>Wording.</summary>
    public const string Privacy = "Privacy";

    /// <summary>Wording.</summary>
    public const string NameTitle = "Name your manager";

    /// <summary>Wording.</summary>
    public const string NameDetail = "It leads your team and is your main assistant.";

    /// <summary>Wording.</summary>
    public const string NamePlaceholder = "Name";

    /// <summary>Wording.</summary>
    public const string FirstRunNameDetail =
        "Your manager leads the team and is your main assistant.";

    /// <summary>Wording.</summary>
    public const string NameLabel = "Manager name";

    /// <summary>Wording.</summary>
    public const string Continue = "Continue";

    /// <summary>Wording.</summary>
    public const string ServersTitle = "Your team’s servers";

    /// <summary>Wording.</summary>
    public const string ServersDetail =
        "Fewer servers cost less. More servers keep your agents apart.";

    /// <summary>Wording.</summary>
    public const string LowerCost = "Lower cost";

    /// <summary>Wording.</summary>
    public const string MoreSecure = "More secure";

    /// <summary>Wording.</summary>
    public const string NetworkTitle = "Connect your PC";

    /// <summary>Wording.</summary>
    public const string NetworkDetail =
        "Tailscale gives this PC a private connection to your server.";

    /// <summary>Wording.</summary>
    public const string ConnectTailscale = "Connect Tailscale";

    /// <summary>Wording.</summary>
    public const string WaitingForTailscale = "Waiting for Tailscale";

    /// <summary>Wording.</summary>
    public const string OpenTailscaleAgain = "Open Tailscale again";

    /// <summary>Wording.</summary>
    public const string SignInToContinue = "Sign in to Tailscale to continue.";

    /// <summary>Wording.</summary>
    public const string KeyTitle = "Your Tailscale key";

    /// <summary>Wording.</summary>
    public const string KeyBusy = "Connecting your network";

    /// <summary>Wording.</summary>
    public const string PasteHere = "Paste it here";

    /// <summary>Wording.</summary>
    public const string CloudTitle = "A VPS for your fleet";

    /// <summary>Wording.</summary>
    public const string OtherVps = "Other VPS";

    /// <summary>Wording.</summary>
    public const string AnyServer = "Any server by SSH";

    /// <summary>Wording.</summary>
    public const string BuildingTitle = "Building your fleet";

    /// <summary>Wording.</summary>
    public const string FleetTitle = "Your fleet";

    /// <summary>Wording.</summary>
    public const string YourHub = "Your hub";

    /// <summary>Wording.</summary>
    public const string AnotherProject = "Servers in another project?";

    /// <summary>Wording.</summary>
    public const string VpsTitle = "Your VPS";

    /// <summary>Wording.</summary>
    public const string Address = "Address";

    /// <summary>Wording.</summary>
    public const string Password = "Password";

    /// <summary>Wording.</summary>
    public const string Install = "Install";

    /// <summary>Wording.</summary>
    public const string TryAgain = "Try again";

    /// <summary>Wording.</summary>
    public const string UsedOnce = "Used once, to add this PC's key. Never kept.";

    /// <summary>Wording.</summary>
    public const string SshKey = "SSH key";

    /// <summary>Wording.</summary>
    public const string ChooseKeyWords = "Choose key";

    /// <summary>Wording.</summary>
    public const string Change = "Change";

    /// <summary>Wording.</summary>
    public const string KeyNeverLeaves = "Your key never leaves this PC";

    /// <summary>Wording.</summary>
    public const string PassphrasePlaceholder = "Passphrase";

    /// <summary>Wording.</summary>
    public const string NotAKey = "This app cannot read that file as an SSH private key.";

    /// <summary>Wording.</summary>
    public const string WrongPassphrase = "That passphrase does not open this key.";

    /// <summary>Wording.</summary>
    public const string HubDidNotInstall = "Your hub did not install";

    /// <summary>Wording.</summary>
    public const string ConnectingToHub = "Connecting to your hub";

    /// <summary>Wording.</summary>
    public const string HubInstalled = "Your hub is installed";

    /// <summary>Wording.</summary>
    public const string CheckingFleet = "Checking your fleet";

    /// <summary>Wording.</summary>
    public const string InstallAgainWords = "Install again";

    /// <summary>Wording.</summary>
    public const string NotOnNetwork = "Your server is not on your private network";

    /// <summary>Wording.</summary>
    public const string ConnectThenInstall =
        "Connect your network, then install again. This PC makes the key: "
        + "used once, worthless in fifteen minutes.";

    /// <summary>Wording.</summary>
    public const string ApproveInTailscale = "Approve in Tailscale";

    /// <summary>Wording.</summary>
    public const string OpenLink = "Open link";

    /// <summary>Wording.</summary>
    public const string OpenValberix = "Open Valberix";

    /// <summary>Wording.</summary>
    public const string ServesThisPc =
        "Your hub serves its pages to this PC and to nothing else.";

    /// <summary>Wording.</summary>
    public const string HetznerMoreNote =
        "Hetzner answers by hand, in its business hours. "
        + "An account younger than a month cannot ask yet.";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string ApproveServer(string server) => "Approve " + server + " in Tailscale";

    /// <summary>
    /// The numbered steps. The labels open that page themselves.
    /// </summary>
    public static IReadOnlyList<string> KeySteps => new[]
    {
        "Open [Keys](" + TailscaleApi.KeysPage.OriginalString + ") in Tailscale",
        "Generate access token, then copy it",
    };

    /// <summary>
    /// Steps have no separate follow. A step that can lead there says so in its words.
    /// </summary>
    public static IReadOnlyList<string> TokenSteps(CloudProvider provider)
    {
        // The token page is looked up once, before the switch, and put into the first step as a
        // [label](url) link. Any provider value that is not matched above, including the enum's
        // later members, gets the last arm's four steps.
        var page = CloudProviders.TokenPage(provider).OriginalString;
        // Each arm gives its provider's steps in the order the customer follows them, two to four
        // lines.
        return provider switch
        {
            CloudProvider.Hetzner => new[]
            {
                "Open your project in [Hetzner Console](" + page + ")",
                "Security › API tokens › Generate API token",
                "Choose Read & Write, then copy the token",
            },
            CloudProvider.DigitalOcean => new[]
            {
                "Open [API](" + page + ") in DigitalOcean",
                "Generate New Token with Full Access",
                "Copy the token",
            },
            CloudProvider.Vultr => new[]
            {
                "Open [API](" + page + ") in Vultr",
                "Enable API, then copy the key",
            },
            _ => new[]
            {
                "Open [API Tokens](" + page + ") in Akamai",
                "Create a Personal Access Token",
                "Set Linodes and Firewalls to Read/Write",
                "Create Token, then copy it",
            },
        };
    }

    /// <summary>
    /// Wording.
    /// </summary>
    public static string CardLine(CloudProvider provider) => provider switch
    {
        CloudProvider.Hetzner => "Best price",
        CloudProvider.DigitalOcean => "Simple to use",
        CloudProvider.Vultr => "Many regions",
        _ => "Formerly Linode",
    };

    /// <summary>
    /// Wording.
    /// </summary>
    public static string AiTitle(string name) => name + "’s AI provider";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string AiDetail(string name) =>
        "The AI that " + name + " works with. You sign in with your own account.";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string FirstRunAiDetail(string name) =>
        "Choose the account " + name + " will use.";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string AiCardLine(string provider) =>
        provider == "codex"
            ? "Use your ChatGPT account"
            : "Use your Claude account";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string TokenTitle(CloudProvider provider) =>
        "Your " + CloudProviders.Name(provider) + " token";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string HubServerAt(CloudProvider provider) =>
        "Your hub's server at " + CloudProviders.Name(provider);

    /// <summary>
    /// Wording.
    /// </summary>
    public static string Checking(string host) => "Checking " + host;

    /// <summary>
    /// Wording.
    /// </summary>
    public static string WaitingFor(string host) => "Waiting for " + host;

    /// <summary>
    /// Wording.
    /// </summary>
    public static string PasswordFor(string user, string host) => "Password for " + user + "@" + host;

    /// <summary>
    /// Wording.
    /// </summary>
    public static string ManagersServer(string name) => name + "'s server";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string MakeManagersServer(string name) => "Make " + name + "'s server";

    /// <summary>
    /// Wording.
    /// </summary>
    public static string MakingAt(CloudProvider provider) =>
        "Making your server at " + CloudProviders.Name(provider);

    /// <summary>
    /// Wording.
    /// </summary>
    public static string HetznerMore =>
        "How to get more servers at " + CloudProviders.Name(CloudProvider.Hetzner);

    /// <summary>
    /// The numbered steps for asking Hetzner for a higher server limit.
    /// </summary>
    public static IReadOnlyList<string> HetznerMoreSteps => new[]
    {
        "Open [Hetzner Console](" + CloudProviders.TokenPage(CloudProvider.Hetzner).OriginalString + ")",
        "Limits › Request change › Limit increase",
        "When " + CloudProviders.Name(CloudProvider.Hetzner) + " says yes, make the server again",
    };

    /// <summary>
    /// The screen for the page the state is on.
    /// </summary>
    public static SetupScreen Of(
        SetupState s,
        bool runs = false,
        bool showsBuild = false,
        System.Globalization.CultureInfo? culture = null) => s.Page switch
    {
        SetupPage.Welcome => Welcome(),
        SetupPage.ErrorReports => Reports(s),
        SetupPage.Name => Name(s),
        SetupPage.AiProvider => Ai(s),
        SetupPage.Servers => Servers(s),
        SetupPage.Network => Network(s),
        SetupPage.Key => Key(s),
        SetupPage.Cloud => Cloud(s),
        SetupPage.Token => Token(s, culture),
        SetupPage.Vps => Vps(s),
        SetupPage.Installing => Installing(s, runs, showsBuild),
        _ => new SetupScreen("done", CheckingFleet, true, null, [], null, Back: true),
    };

    /// <summary>
    /// No first-run-welcome chrome. Two choices, and only one of them asks.
    /// </summary>
    public static SetupScreen Welcome() => new(
        "welcome",
        WelcomeTitle,
        false,
        WelcomeLine,
        [
            new(SetupControlKind.Card, SetItUp, "first-run-set-up", StepByStep),
            new(SetupControlKind.Link, AddThisPc, "first-run-add-this-pc"),
        ]);

    /// <summary>
    /// The usage data answer. Whatever the customer picks, setup goes on.
    /// </summary>
    public static SetupScreen Reports(SetupState s) => new(
        "errorReports",
        ReportsTitle,
        false,
        ReportsDetail,
        [
            new(SetupControlKind.Card, SendReports, "first-run-reports-send",
                Marked: s.SendsReports == true),
            new(SetupControlKind.Card, DontSend, "first-run-reports-none",
                Marked: s.SendsReports == false),
            new(SetupControlKind.Muted, ReportsLater, "first-run-reports-later", Privacy),
        ],
        null,
        Back: true,
        Progress: s.Progress);

    /// <summary>
    /// The name is the first thing this manager is ever called.
    /// </summary>
    public static SetupScreen Name(SetupState s)
    {
        // The Field control's fifth argument marks the box as wrong. It is set only for a
        // non-empty name that ManagerName.AgentName rejects, so an empty box shows no error.
        var controls = new List<SetupControl>
        {
            new(
                SetupControlKind.Field,
                NamePlaceholder,
                "first-run-name",
                NameLabel,
                // Wrong letters are said under the box, before the button decides it.
                s.ManagerName.Length > 0 && ManagerName.AgentName(s.ManagerName) is null),
        };

        // Continue appears only for a name AgentName accepts. An empty name shows neither error
        // nor button, and a rejected name shows the error with no button.
        if (ManagerName.AgentName(s.ManagerName) is not null)
        {
            // The button is added after the field, so it always sits below the box.
            controls.Add(new SetupControl(SetupControlKind.Button, Continue, "first-run-name-continue"));
        }

        // The detail is FirstRunNameDetail, not NameDetail, and no failure is passed; the only
        // error on this page is the mark on the field.
        return new SetupScreen("name", NameTitle, false, FirstRunNameDetail, controls, null,
            Back: true, Progress: s.Progress);
    }

    /// <summary>
    /// One card per AI provider the manager can use.
    /// </summary>
    public static SetupScreen Ai(SetupState s)
    {
        // The name is turned into its shown form once and used in both the title and the detail.
        var name = ManagerName.Shown(s.ManagerName);

        // One card per entry of SetupStore.AiChoices, in that order. Each card's id is
        // "first-run-ai-" plus the raw choice, and it is marked when that choice equals
        // s.AiProvider. AiCardLine gives "codex" its own line and every other choice the other
        // line.
        return new SetupScreen(
            "aiProvider",
            AiTitle(name),
            false,
            FirstRunAiDetail(name),
            SetupStore.AiChoices.Select(p => new SetupControl(
                SetupControlKind.Card,
                SignIn.ProviderName(p),
                "first-run-ai-" + p,
                AiCardLine(p),
                s.AiProvider == p)).ToList(),
            null,
            Back: true,
            Progress: s.Progress);
    }

    /// <summary>
    /// The size picker, the fact and risk of the chosen size, and a button.
    /// </summary>
    public static SetupScreen Servers(SetupState s) => new(
        "servers",
        ServersTitle,
        false,
        ServersDetail,
        [
            new(SetupControlKind.Muted, LowerCost, "first-run-servers-lower"),
            new(SetupControlKind.Muted, MoreSecure, "first-run-servers-more"),
            .. ServersSteps.All.Select(step => new SetupControl(
                SetupControlKind.Card,
                ServersSketch.Words(step),
                "first-run-servers-" + ServersSteps.Raw(step),
                Marked: step == s.ServersStep)),
            new(SetupControlKind.Muted, ServersSteps.Fact(s.ServersStep), "first-run-servers-fact",
                ServersSteps.Risk(s.ServersStep)),
            new(SetupControlKind.Button, Continue, "first-run-servers-continue"),
        ],
        null,
        Back: true,
        Progress: s.Progress);

    /// <summary>
    /// Connect Tailscale, or, once pressed, wait for it and offer to open it again.
    /// </summary>
    public static SetupScreen Network(SetupState s)
    {
        // Whether Connect was pressed picks both the controls and the title. Before the press the
        // screen offers the button and a sign-in hint; after it, only a link to open Tailscale
        // again.
        IReadOnlyList<SetupControl> controls = s.Network.Pressed
            ? [new SetupControl(
                SetupControlKind.Link,
                OpenTailscaleAgain,
                "first-run-network-again")]
            :
            [
                new SetupControl(
                    SetupControlKind.Button,
                    ConnectTailscale,
                    "first-run-network-connect"),
                new SetupControl(
                    SetupControlKind.Muted,
                    SignInToContinue,
                    "first-run-network-sign-in"),
            ];

        // The waiting flag is the pressed state itself, and s.Network.Failure is shown in both
        // modes, so a failure can appear while the screen still waits.
        return new SetupScreen(
            "network",
            s.Network.Pressed ? WaitingForTailscale : NetworkTitle,
            s.Network.Pressed,
            NetworkDetail,
            controls,
            s.Network.Failure,
            Back: true,
            Progress: s.Progress);
    }

    /// <summary>
    /// Two steps, then the paste. Hidden while the key is being used.
    /// </summary>
    public static SetupScreen Key(SetupState s)
    {
        // The list starts empty because what it holds depends on both the busy state and whether
        // the key asks for lines.
        var controls = new List<SetupControl>();
        // While the key is in use, the steps and the paste box are left out, so nothing can be
        // pasted twice.
        if (!s.Key.Busy)
        {
            // A Steps control has empty text; its content is the KeySteps lines.
            controls.Add(new SetupControl(
                SetupControlKind.Steps,
                string.Empty,
                "first-run-key-steps",
                Lines: KeySteps));
            // The paste box comes after the steps, so it reads as the last step.
            controls.Add(new SetupControl(
                SetupControlKind.Paste,
                PasteHere,
                "first-run-tailscale-key"));
        }

        // Both LinesToAdd and Asks must be non-null. Asks becomes the row's text and LinesToAdd
        // its detail. The row is shown even while busy.
        if (s.Key is { LinesToAdd: { } line, Asks: { } why })
        {
            // The id "first-run-key-lines" is reused by the install screen's network-key branch
            // for the same row.
            controls.Add(new SetupControl(SetupControlKind.Muted, why, "first-run-key-lines", line));
        }

        // When busy and with no lines to add, the controls are empty and only the busy title
        // shows.
        return new SetupScreen(
            "key",
            s.Key.Busy ? KeyBusy : KeyTitle,
            s.Key.Busy,
            null,
            controls,
            s.Key.Failure,
            Back: true,
            Progress: s.Progress);
    }

    /// <summary>
    /// One card per provider, plus any server reachable by SSH.
    /// </summary>
    public static SetupScreen Cloud(SetupState s) => new(
        "cloud",
        CloudTitle,
        false,
        null,
        [
            .. CloudProviders.All.Select(p => new SetupControl(
                SetupControlKind.Card,
                CloudProviders.Name(p),
                "first-run-cloud-" + CloudProviders.Raw(p),
                CardLine(p))),
            new(SetupControlKind.Card, OtherVps, "first-run-cloud-other", AnyServer),
        ],
        null,
        true,
        s.Progress);

    /// <summary>
    /// Which provider asks, and whose answer is on screen. When the manager
    /// makes their own server too, the choice shows both, each kept apart.
    /// </summary>
    public static SetupScreen Token(SetupState s, System.Globalization.CultureInfo? culture = null)
    {
        // With no TokenOf, the provider falls back to the enum's zero value. Titles and steps
        // below then use that provider.
        var provider = s.TokenOf ?? default;
        // Cloud can be null. Each read below uses ?. or a pattern, so a null cloud counts as not
        // choosing and as having no offer.
        var cloud = s.Cloud;
        // CloudBuilds takes priority over choosing: while it is true, the building screen returns
        // before any choice is drawn.
        var building = s.CloudBuilds;
        // A null cloud gives null == Choosing, which is false, so choosing is a plain bool here.
        var choosing = cloud?.Stage == CloudStep.Stage.Choosing;

        // The manager's server has no offer yet.
        var memberFailed = s.ShowsFleet && s.MakesManagersServer && s.ManagersCloud?.Offer is null;

        // While choosing, the screen stays busy until every offer is there.
        var keepsBuilding = building
            || (choosing && (cloud?.Offer is null || memberFailed));

        // A pending manager's token comes before everything else. It gets its own ids, its own
        // failure from ManagersCloud, and a busy flag that follows the manager's cloud choosing.
        if (s.ManagersToken is { } managersProvider)
        {
            // This screen keeps the id "token", so it replaces the hub's token page rather than
            // adding a page.
            return new SetupScreen(
                "token",
                TokenTitle(managersProvider),
                s.ManagersCloud?.Stage == CloudStep.Stage.Choosing,
                null,
                [
                    new SetupControl(
                        SetupControlKind.Steps,
                        string.Empty,
                        "first-run-managers-token-steps",
                        Lines: TokenSteps(managersProvider)),
                    new SetupControl(
                        SetupControlKind.Paste,
                        PasteHere,
                        "first-run-managers-token"),
                ],
                s.ManagersCloud?.Failure,
                Back: true,
                Progress: s.Progress);
        }

        // Building comes next. It has no controls and Back is false, and Progress is not passed,
        // so the build cannot be stepped out of from here.
        if (building)
        {
            // The detail names the stage. Joining shows "Starting your server"; any other stage
            // names the provider where the server is being made.
            return new SetupScreen(
                "building",
                BuildingTitle,
                true,
                cloud?.Stage == CloudStep.Stage.Joining
                    ? "Starting your server"
                    : MakingAt(provider),
                [],
                null,
                Back: false);
        }

        // One combined choice, once. Choosing or making either server lands
        // in the same Fleet shape.
        var combined = choosing || cloud?.TokenTaken == true
            ? s.ShowsFleet ? FleetTitle : HubServerAt(provider)
            : TokenTitle(provider);
        // Only one of the three branches below fills this list. When none applies, for example
        // when the token was taken but no choice has started yet, the screen shows only its title.
        var controls = new List<SetupControl>();

        // Fleet choice: the cards and button appear only when the hub's offer exists and, if the
        // manager gets a server too, the manager's offer exists as well. Example:
        // MakesManagersServer is true, the hub has an offer and the manager has none. The list
        // stays empty, and keepsBuilding is true through memberFailed.
        if (choosing && s.ShowsFleet)
        {
            // One shape always: the same cards and the same one button,
            // shown only once every offer has arrived.
            if (cloud?.Offer is { } hubChoice
                && (!s.MakesManagersServer || s.ManagersCloud?.Offer is not null))
            {
                // Pick(culture) gives the card's detail. The culture comes from Of's caller, so
                // numbers in the offer follow it.
                controls.Add(new SetupControl(
                    SetupControlKind.Card,
                    YourHub,
                    "first-run-fleet-hub",
                    hubChoice.Pick(culture)));
                // This repeats the outer test so the manager's offer can be bound. When the
                // manager makes no server, only the hub card shows.
                if (s.MakesManagersServer && s.ManagersCloud?.Offer is { } memberChoice)
                {
                    // The card is titled with the manager's shown name, for example "Ada's server"
                    // for a manager shown as Ada.
                    controls.Add(new SetupControl(
                        SetupControlKind.Card,
                        ManagersServer(ManagerName.Shown(s.ManagerName)),
                        "first-run-fleet-manager",
                        memberChoice.Pick(culture)));
                }
                // The button's words come from the chosen servers step, so the fleet button's
                // wording follows the servers choice.
                var verb = ServersSteps.FirstPress(s.ServersStep);
                // It shares the id "cloud-choice-press" with the single-server button, so both are
                // pressed the same way.
                controls.Add(new SetupControl(SetupControlKind.Button, verb, "cloud-choice-press"));
                // The project link is added only for this provider, and after the button.
                if (provider == CloudProvider.Hetzner)
                {
                    // After the verb, as the help a customer needs when the
                    // servers are in another project.
                    controls.Add(new SetupControl(
                        SetupControlKind.Link,
                        AnotherProject,
                        "cloud-choice-project"));
                }
            }
        }
        else if (choosing)
        {
            // Single-server choice: nothing is shown until the provider's offer is there, and
            // keepsBuilding stays true until then.
            if (cloud?.Offer is { } made)
            {
                // The card for a new server is marked while no existing server is chosen, so
                // exactly one card is marked when Chosen is null or matches an existing Id.
                controls.Add(new SetupControl(
                    SetupControlKind.Card,
                    made.Row(culture),
                    "cloud-choice-new",
                    Marked: cloud.Chosen is null));

                // One card per server the provider already has, in the order Existing lists them.
                foreach (var existing in cloud.Existing)
                {
                    // The id carries the server's Id, so a press on the card names the server to
                    // choose.
                    controls.Add(new SetupControl(
                        SetupControlKind.Card,
                        existing.Name,
                        "cloud-choice-" + existing.Id,
                        existing.Summary,
                        Marked: cloud.Chosen == existing.Id));
                }

                // The button names the action for the marked card: making a new server or using
                // the chosen one.
                controls.Add(new SetupControl(
                    SetupControlKind.Button,
                    cloud.Chosen is null ? "Make the server" : "Use this server",
                    "cloud-choice-press"));
                // As in the fleet branch, the project link follows the button only for this
                // provider.
                if (provider == CloudProvider.Hetzner)
                {
                    controls.Add(new SetupControl(
                        SetupControlKind.Link,
                        AnotherProject,
                        "cloud-choice-project"));
                }
            }
        }
        else if (cloud?.TokenTaken != true)
        {
            // The token steps and paste box show only while the token has not been taken. Once it
            // is taken, this branch adds nothing until choosing starts.
            controls.Add(new SetupControl(
                SetupControlKind.Steps,
                string.Empty,
                "first-run-cloud-token-steps",
                Lines: TokenSteps(provider)));
            // The paste id differs from the manager's "first-run-managers-token", so the two
            // tokens are never mixed.
            controls.Add(new SetupControl(
                SetupControlKind.Paste,
                PasteHere,
                "first-run-cloud-token"));
        }

        // The hub's cloud failure is the default failure of the screen.
        var failure = cloud?.Failure;

        // On a combined choice a failure in either column names itself once.
        if (choosing && s.ShowsFleet && s.MakesManagersServer
            && s.ManagersCloud is { Offer: null } memberCloud
            && memberCloud.Failure is { } memberFailure
            && memberFailure != failure)
        {
            // The manager's failure fills in only when the hub has none, so one failure is named
            // and the hub's own failure wins.
            failure ??= memberFailure;
        }

        // The combined title and keepsBuilding go out together. While any offer is missing during
        // a choice, the screen waits even if it has no controls.
        return new SetupScreen("token", combined, keepsBuilding, null, controls, failure,
            Back: true, Progress: s.Progress);
    }

    /// <summary>
    /// Just an address and a turn. Between them the screen says what it is
    /// doing instead of showing blank.
    /// </summary>
    public static SetupScreen Vps(SetupState s)
    {
        // Every phase reads the same VpsView, and each arm picks only the fields it shows.
        var vps = s.Vps;

        // Address and Ready take input. Checking and Waiting are busy and show the host. Password
        // asks for the account's password. Stopped with a key shows the key controls again. Any
        // other phase shows Try again with Why as the failure.
        return vps.Phase switch
        {
            VpsPhase.Address =>
                new SetupScreen(
                    "vps", VpsTitle, false, null,
                    new[] { new SetupControl(SetupControlKind.Field, Address, "first-run-vps-address") },
                    null,
                    Back: true,
                    Progress: s.Progress),

            VpsPhase.Checking =>
                new SetupScreen("vps", Checking(vps.Host), true, null, [], null,
                    Back: true, Progress: s.Progress),

            VpsPhase.Waiting =>
                new SetupScreen("vps", WaitingFor(vps.Host), true, null,
                    [new SetupControl(SetupControlKind.Muted, vps.Why ?? "", "first-run-vps-wait")], null,
                    Back: true,
                    Progress: s.Progress),

            VpsPhase.Password =>
                new SetupScreen("vps", PasswordFor(vps.Target?.User ?? "root", vps.Host), false, null,
                    [
                        new SetupControl(SetupControlKind.Secret, Password, "first-run-vps-password"),
                        new SetupControl(SetupControlKind.Muted, UsedOnce, "first-run-vps-used-once"),
                        .. vps.TakesKey ? KeyControls(vps) : [],
                    ],
                    null,
                    Back: true,
                    Progress: s.Progress),

            VpsPhase.Ready =>
                new SetupScreen("vps", vps.Host, false, null,
                    [
                        new SetupControl(SetupControlKind.Checked, vps.Summary ?? "", "first-run-vps-summary"),
                        new SetupControl(SetupControlKind.Button, Install, "first-run-vps-install"),
                        new SetupControl(SetupControlKind.Muted, vps.Changes ?? "", "first-run-vps-changes"),
                    ],
                    null,
                    Back: true,
                    Progress: s.Progress),

            // A stopped connect that takes a key shows the key controls again.
            VpsPhase.Stopped when vps.TakesKey
                => new SetupScreen("vps", vps.Host, false, null, KeyControls(vps), vps.Why,
                    Back: true, Progress: s.Progress),

            _ => new SetupScreen(
                "vps", vps.Host, false, null,
                [new SetupControl(SetupControlKind.Button, TryAgain, "first-run-vps-again")],
                vps.Why,
                Back: true,
                Progress: s.Progress),
        };
    }

    /// <summary>
    /// Builds the SSH key rows shared by the password phase and a stopped connect that takes a key.
    /// </summary>
    static IReadOnlyList<SetupControl> KeyControls(VpsView vps)
    {
        // The first row shows the key's name as its detail. Its single action reads "Choose key"
        // while no key is named and "Change" once one is.
        var controls = new List<SetupControl>
        {
            new(
                SetupControlKind.Row,
                SshKey,
                "first-run-vps-key",
                vps.KeyName,
                false,
                new List<string> { vps.KeyName is null ? ChooseKeyWords : Change }),
            new(
                SetupControlKind.Row,
                KeyNeverLeaves,
                "first-run-vps-key-stays"),
        };

        // The passphrase box and its used-once line appear only when the chosen key asks for a
        // passphrase.
        if (vps.KeyAsksPassphrase)
        {
            // Secret, like the password box, so the passphrase is not shown as typed.
            controls.Add(new SetupControl(SetupControlKind.Secret, PassphrasePlaceholder, "first-run-vps-passphrase"));
            // This id differs from the password's used-once row, so both rows can be on screen at
            // once.
            controls.Add(new SetupControl(SetupControlKind.Muted, UsedOnce, "first-run-vps-passphrase-used-once"));
        }

        // A key warning, such as one of the NotAKey or WrongPassphrase texts, is added last, under
        // the rows it concerns.
        if (vps.KeyWarning is { } keyWarning)
        {
            // The warning goes in as a control, not as the screen's failure, so the screen's
            // failure stays free for vps.Why.
            controls.Add(new SetupControl(SetupControlKind.Warning, keyWarning, "first-run-vps-key-warning"));
        }

        // The result has two to five controls.
        return controls;
    }

    /// <summary>
    /// The install screen, and the token or key it may still need.
    /// </summary>
    public static SetupScreen Installing(SetupState s, bool runs, bool showsBuild)
    {
        // The checks run in a fixed order: a missing manager's token, then building, then a failed
        // install that needs a network key, then the normal install view.
        var ins = s.Install;

        // Still a token to take. The page that asks says what it is asking for.
        if (showsBuild
            && s.ManagersToken is { } missingToken)
        {
            // Same steps and paste ids as the Token page's manager branch. Back is off while runs
            // is true, and no Progress is passed.
            return new SetupScreen(
                "installing",
                TokenTitle(missingToken),
                s.ManagersCloud?.Stage == CloudStep.Stage.Choosing,
                null,
                [
                    new SetupControl(
                        SetupControlKind.Steps,
                        string.Empty,
                        "first-run-managers-token-steps",
                        Lines: TokenSteps(missingToken)),
                    new SetupControl(
                        SetupControlKind.Paste,
                        PasteHere,
                        "first-run-managers-token"),
                ],
                s.ManagersCloud?.Failure,
                Back: !runs);
        }

        // Building with no token to ask for shows a busy screen with nothing to press.
        if (showsBuild)
        {
            // With no controls and the flag true, the screen only waits.
            return new SetupScreen(
                "installing", BuildingTitle, true,
                null, [], null, Back: !runs);
        }

        // An install counts as failed only once it has stopped and left a failure.
        var failed = !ins.Running && ins.Failure is not null;
        // The hub counts as installed once the install has stopped and left a checklist.
        var hubSolid = !ins.Running && ins.Checklist is not null;

        // A failed install that needs a network key asks for the key on this screen instead of
        // sending the customer back to the Key page.
        if (failed && ins.NeedsNetworkKey)
        {
            // The row explains why, then the same KeySteps and a paste box under install ids.
            var keyControls = new List<SetupControl>
            {
                new(
                    SetupControlKind.Muted,
                    NotOnNetwork,
                    "install-network-row",
                    ConnectThenInstall),
                new(
                    SetupControlKind.Steps,
                    string.Empty,
                    "install-network-key-steps",
                    Lines: KeySteps),
                new(
                    SetupControlKind.Paste,
                    PasteHere,
                    "install-network-key"),
            };

            // The lines to add come from the shared key state, as on the Key page.
            if (s.Key is { LinesToAdd: { } line, Asks: { } why })
            {
                // It keeps the Key page's id, so it acts like that row.
                keyControls.Add(new SetupControl(SetupControlKind.Muted, why, "first-run-key-lines", line));
            }

            // Install again is offered only once a key has been made.
            if (s.Key.Made)
            {
                // This id differs from "first-run-install-again", so installing again with a new
                // key can be told apart from a plain retry.
                keyControls.Add(new SetupControl(SetupControlKind.Button, InstallAgainWords, "install-again-key"));
            }

            // The flag follows the key being used. The install's network failure takes priority
            // over the key's own failure.
            return new SetupScreen("installing", HubDidNotInstall, s.Key.Busy, null, keyControls,
                ins.NetworkFailure ?? s.Key.Failure,
                Back: !runs);
        }

        // Once the hub is installed and answers, the page can be opened.
        var pageBoots = hubSolid && !ins.Passed && s.HubAnswers && !s.OpenAsked && !s.HandedOver;

        // A failed install hides any sign-in. Otherwise the install's own sign-in is used first,
        // then the manager install's.
        var signIn = !failed ? ins.NetworkSignIn ?? s.ManagerInstall.NetworkSignIn : null;

        // Title order: failed, then a pending sign-in (still building), then a page that can open,
        // then an installed hub ("installed" once handed over, otherwise "connecting"), and
        // building in any other case.
        var title = failed ? HubDidNotInstall
            : signIn is not null ? BuildingTitle
            : pageBoots ? HubInstalled
            : hubSolid ? s.HandedOver ? HubInstalled : ConnectingToHub
            : BuildingTitle;

        // The controls are filled in the order failure, then sign-in or open.
        var installControls = new List<SetupControl>();
        // Try again appears only after a failed install, and its id is the plain retry.
        if (failed)
        {
            // A failed install can still have a sign-in hidden, since signIn is null when failed.
            installControls.Add(new SetupControl(SetupControlKind.Button, TryAgain, "first-run-install-again"));
        }

        // Sign-in and the open button never show together; a pending sign-in hides Open Valberix
        // even when the page could boot.
        if (signIn is not null)
        {
            // The row gives the reason in its title and has no detail.
            installControls.Add(new SetupControl(
                SetupControlKind.Row,
                NotOnNetwork,
                "install-network-row"));
            // The link names the server when the sign-in knows it, otherwise it uses the general
            // approve words. Its one line is the action label.
            installControls.Add(new SetupControl(
                SetupControlKind.Link,
                signIn.Server is { } server ? ApproveServer(server) : ApproveInTailscale,
                "install-network-sign-in",
                Lines: [OpenLink]));
        }
        else if (pageBoots)
        {
            // Open Valberix shows only while the page can boot: installed, not passed, answering,
            // not yet asked to open and not handed over.
            installControls.Add(new SetupControl(SetupControlKind.Button, OpenValberix, "first-run-open"));
            // The line under the button says who the hub serves pages to.
            installControls.Add(new SetupControl(
                SetupControlKind.Muted,
                ServesThisPc,
                "first-run-open-line"));
        }

        // The screen keeps its flag while the install runs, while a sign-in waits, or while the
        // hub is installed but neither handed over nor ready to open. Example: the hub is
        // installed, HubAnswers is false and it is not handed over, so pageBoots is false, the
        // flag is true and the title is ConnectingToHub.
        var runHasReasonToLeave = ins.Running
            || signIn is not null
            || (hubSolid && !s.HandedOver && !pageBoots);

        // The failure is the install's own. Back is disabled while runs is true.
        return new SetupScreen(
            "installing",
            title,
            runHasReasonToLeave,
            null,
            installControls,
            ins.Failure,
            Back: !runs);
    }
}
