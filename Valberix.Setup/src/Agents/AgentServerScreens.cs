using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Agents;

/// The names an owner reads on a manager's setup screen, in one place (workspace
/// rule 7). A manager's server step is its own, because what it screens is the
/// CLAUDE_CODE_OAUTH_TOKEN a manager spends, not a key a repository is pushed or
/// pulled with.
public static class AgentServerScreens
{
    public const string MakeTheServer = "Make the server";

    public const string InstallingTheServer = "Installing the server";

    public const string ServerDidNotInstall = "The server did not install";

    public const string Vps = "VPS";

    public const string VpsLine = "Hetzner, DigitalOcean, Vultr, Akamai, or any VPS by its address.";

    public const string VpsForYourAgents = "A VPS for your agents";

    const string TheServer = "The server";

    /// "[agent] needs a server of its own that stays on."
    public static string NeedsAServer(string manager) =>
        manager + " needs a server of its own that stays on.";

    /// [agent]'s server at [provider].
    public static string ServerAt(string manager, string provider) => manager + "'s server at " + provider;

    /// "Installing [server]".
    public static string Installing(string server) => "Installing " + server;

    /// "[server] did not install".
    public static string DidNotInstall(string server) => server + " did not install";

    /// "[server] is installed".
    public static string IsInstalled(string server) => server + " is installed";

    /// <summary>
    /// Where an agent is on its way to having a server.
    ///
    /// <para>
    /// Three screens, because there are three honest questions: which way, which
    /// provider, and—for the provider that holds no token behind this app's
    /// account—the token. One answer does not serve all three: a VPS has no
    /// account to hold one (warns 182b), and a provider holds one for every
    /// account (warns 182a).
    /// </para>
    /// </summary>
    public static ManagerSetupScreen Of(ManagerSetupView v, SetupProgress progress, CultureInfo? culture = null)
    {
        // With no server view yet, the owner sees only the title and the need line, with no card,
        // so nothing can be pressed before a server view exists.
        AgentServerView? server = v.NewServer;
        if (server is null)
        {
            return new ManagerSetupScreen(
                "server",
                FirstRun.SetupScreens.ManagersServer(v.Label),
                false,
                NeedsAServer(v.Label),
                new List<SetupControl>(),
                null,
                progress);
        }

        // Any phase not listed falls to Token, which reads Provider!.Value and Cloud!, so every
        // other phase must carry both. A null provider throws here and is not turned into a
        // screen.
        return server.Phase switch
        {
            AgentServerPhase.Joining or AgentServerPhase.JoinStopped or AgentServerPhase.HandsOver => Join(server),

            AgentServerPhase.Ways =>
                new ManagerSetupScreen(
                    "server",
                    FirstRun.SetupScreens.ManagersServer(v.Label),
                    false,
                    NeedsAServer(v.Label),
                    new List<SetupControl>
                    {
                        new(SetupControlKind.Card, Vps, "add-machine-way-linux", VpsLine, false, null)
                    },
                    null,
                    progress),

            AgentServerPhase.Providers =>
                new ManagerSetupScreen(
                    "serverMachine",
                    VpsForYourAgents,
                    false,
                    null,
                    [.. Cloud.CloudProviders.All.Select(p =>
                        new SetupControl(
                            SetupControlKind.Card,
                            Cloud.CloudProviders.Name(p),
                            "add-server-cloud-" + Cloud.CloudProviders.Raw(p),
                            FirstRun.SetupScreens.CardLine(p),
                            false,
                            null))],
                    null,
                    progress,
                    null,
                    false,
                    true,
                    true),   // You build this way; going back is the way out

            AgentServerPhase.Key => Key(server, progress),

            _ => Token(v.Label, server.Provider!.Value, server, progress, culture),
        };
    }

    /// <summary>
    /// Server.Key must be set in this phase. The ! does no check, so a null key throws at key.Busy.
    /// </summary>
    static ManagerSetupScreen Key(AgentServerView server, SetupProgress progress)
    {
        KeyView key = server.Key!;
        return new ManagerSetupScreen(
            "serverKey",
            key.Busy ? "Connecting your network" : "Your Tailscale key",
            key.Busy,
            null,
            KeyControls(server),
            key.Failure,
            progress,
            null,
            false,
            true,
            !key.Busy);
    }

    /// The same pair the first-run machine step holds when it needs the key—your
    /// <c>server</c> row, Tailscale's steps, the past tense in <c>$mgr_mach_key</c>.
    static List<SetupControl> KeyControls(AgentServerView server)
    {
        var controls = new List<SetupControl>();
        // While the key is connecting, the steps and the paste box are left out so a second key
        // cannot be pasted mid-connect. Once the last flag turns false, it follows the same busy
        // state.
        if (!server.Key!.Busy)
        {
            controls.Add(new SetupControl(SetupControlKind.Steps, "", "add-server-key-steps", null, false, SetupScreens.KeySteps));
            controls.Add(new SetupControl(SetupControlKind.Paste, "Paste it here", "add-server-tailscale-key", null, false, null));
        }

        // The row shows only when both LinesToAdd and Asks are present; if either is null, the row
        // is dropped without a message.
        if (server.Key is { LinesToAdd: { } add, Asks: { } asks })
        {
            controls.Add(new SetupControl(SetupControlKind.Muted, asks, "add-server-key-lines", add, false, null));
        }

        return controls;
    }

    static ManagerSetupScreen Token(
        string manager, Cloud.CloudProvider provider, AgentServerView server, SetupProgress progress, CultureInfo? culture)
    {
        CloudStep.View cloud = server.Cloud!;
        // The build screen has no controls and passes no progress, unlike every other screen of
        // this step.
        if (server.Builds)
        {
            return new ManagerSetupScreen(
                "serverBuild",
                InstallingTheServer,
                true,    // The machine and Tailscale have real failures afterwards
                null,
                [],
                null,
                null);
        }

        // With no offer yet, choosing still marks the screen busy (see the busy flag below), so an
        // empty choosing screen reads as waiting, not as finished.
        bool choosing = cloud.Stage == CloudStep.Stage.Choosing;
        var controls = new List<SetupControl>();
        if (choosing && cloud.Offer is { } offer)
        {
            controls.Add(new SetupControl(SetupControlKind.Card, offer.Row(culture), "cloud-choice-new", null, true, null));
            // AsksHub hides the button and also marks the screen busy, so the offer is shown but
            // cannot be pressed while the hub is being asked.
            if (!server.AsksHub)
            {
                // The stand-in of the missing word directly below (171)
                controls.Add(new SetupControl(SetupControlKind.Button, MakeTheServer, "cloud-choice-press", null, false, null));
            }
        }

        // The token steps and paste box appear only between choosing and a token being taken.
        // Before or after that, only the title changes.
        if (!choosing && !cloud.TokenTaken)
        {
            controls.Add(new SetupControl(SetupControlKind.Steps, "", "add-server-cloud-token-steps", null, false, FirstRun.SetupScreens.TokenSteps(provider)));
            controls.Add(new SetupControl(SetupControlKind.Paste, "Paste it here", "add-server-cloud-token", null, false, null));
        }

        // Once a token is held, or while the owner is still choosing, the title names the server
        // at its provider. Otherwise it asks for the provider's token.
        return new ManagerSetupScreen(
            "serverToken",
            choosing || cloud.TokenTaken ? ServerAt(manager, Cloud.CloudProviders.Name(provider)) : FirstRun.SetupScreens.TokenTitle(provider),
            server.AsksHub || (choosing && cloud.Offer is null),
            null,
            controls,
            cloud.Failure,
            progress,
            null,
            false,
            true,
            !server.Runs);   // You build the server; going back is the way out
    }

    static ManagerSetupScreen Join(AgentServerView server)
    {
        // Install must be set for the Joining, JoinStopped and HandsOver phases; the ! does not
        // check it.
        InstallView install = server.Install!;
        string? built = install.Server;

        // The row and its button stay through the owner's key, as in the machine
        // step—the way out of what the agent asked for is offered, never taken.
        if (install is { Running: false, Failure: { } failure })
        {
            // An install that never named its server falls back to the generic sentence.
            string saying = built is null ? ServerDidNotInstall : DidNotInstall(built);
            // When the server asks for the key, the failure shown is the network failure first,
            // then the key's own. The install failure is used only by the Try again variant.
            return server.AsksKey
                ? new ManagerSetupScreen(
                    "serverInstall",
                    saying,
                    server.Key!.Busy,
                    null,
                    [
                        new(SetupControlKind.Muted, "Your server is not on your private network", "install-network-row",
                            "Connect your network, then install again. This PC makes the key: used once, worthless in fifteen minutes.", false, null),
                        .. KeyControls(server),
                    ],
                    install.NetworkFailure ?? server.Key!.Failure,
                    null,
                    null,
                    false,
                    true,
                    !server.Key!.Busy)
                : new ManagerSetupScreen(
                    "serverInstall",
                    saying,
                    false,
                    null,
                    [new SetupControl(SetupControlKind.Button, "Try again", "first-run-install-again", null, false, null)],
                    failure,
                    null,
                    null,
                    false,
                    true,
                    true);
        }

        // The built server's name is used when known, with The server as the fallback. There are
        // no controls and no progress, only a busy screen.
        if (server.HandsOver)   // Joined, and reading the account for its agent: the last stretch
        {
            return new ManagerSetupScreen("serverInstall", IsInstalled(built ?? TheServer), true, null, [], null, null);
        }

        var controls = new List<SetupControl>();
        if (install.NetworkSignIn is { } join)
        {
            // The machine step's own rendering, reused: a second sign-in
            // URL would not approve in the CLI's running session (142-141)
            controls.Add(new SetupControl(SetupControlKind.Row, "Your server is not on your private network", "install-network-row", null, false, null));
            // The button names the server when the sign-in knows which one. Its single extra item
            // is the link label.
            controls.Add(new SetupControl(SetupControlKind.Button, join.Server is { } jserver ? FirstRun.SetupScreens.ApproveServer(jserver) : "Approve in Tailscale", "install-network-sign-in", null, false, ["Open link"]));
        }

        // Without a named server the title is the generic sentence; a named server gets its name
        // in the title.
        return new ManagerSetupScreen("serverInstall", built is null ? InstallingTheServer : Installing(built), true, null, controls, null, null);
    }
}
