/*
 * Turns a ManagerSetupView into one immutable ManagerSetupScreen that describes a page of the
 * manager setup dialog. Of works out the step progress first, then picks a builder from the view's
 * answered state and page kind, handing off to the private builders here or to AgentServerScreens.
 * TakesWindow calls Of, so a screen built with Drawn off keeps the dialog closed. Views with no
 * answer or no matching case fall back to the setting-up page, and variants of it are made with
 * `with`.
 */
using Valberix.Owner.Reads;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;

namespace Valberix.Setup.Agents;

/// <summary>
/// One screen of the manager setup dialog, drawn from the view alone. `Drawn` is
/// off on the frames the dialog does not paint.
/// </summary>
public sealed record ManagerSetupScreen(
	string Name,
	string Title,
	bool Waits,
	string? Detail,
	IReadOnlyList<SetupControl> Controls,
	string? Warning,
	SetupProgress? Progress,
	string? Logo = null,
	bool Making = false,
	bool Drawn = true,
	bool Back = false);

public static class ManagerSetupScreens
{
	public const string ItsServer = "its server";

	public const string Copy = "Copy";

	public const string Copied = "Copied";

	public static string SettingUp(string name) =>
		"Setting up " + name;

	public static string SigningIn(string provider) =>
		"Signing in to " + provider;

	public static string Activate(string name) =>
		"Activate " + name;

	/// <summary>
	/// Whether a view still takes the screen: open, not left over from a finished
	/// setup, and not one the dialog does not paint.
	/// </summary>
	public static bool TakesWindow(ManagerSetupView? v) =>
		v is { Shows: true, Ended: false } && Of(v).Drawn;

	/// <summary>
	/// The dialog for the task the flow last settled on. Anything not yet answered
	/// shows the setting-up page.
	/// </summary>
	public static ManagerSetupScreen Of(ManagerSetupView v)
	{
		var page = v.Page;
		// Once answered, steps appear only on a first setup whose agent role is "manager", with
		// the current step taken from the page kind. Before that, FirstStep is used if set.
		// Otherwise progress is null and no step bar shows.
		var progress = v.Answered && page is not null
			? v.FirstSetup && v.Reading?.Agent?.Role == "manager"
				? new SetupProgress(ManagerSetupSteps.Names, ManagerSetupSteps.Current(page.Kind))
				: null
			: v.FirstStep is int started
				? new SetupProgress(ManagerSetupSteps.Names, started)
				: null;
		// The setting-up page is the only result until the flow has answered and settled on a
		// page.
		if (!v.Answered || page is null)
			return SettingUpPage(v, progress);
		switch (page.Kind)
		{
			case AgentSetupPage.Name:
				return NamePage(v, progress);
			case AgentSetupPage.Servers:
				// An unread start adds the cannot-read warning only after more than 8 unread
				// reads, so 9 warns and 8 does not. A sharing start off the root step waits; once
				// sharing has stopped, it stops waiting and offers a retry button. Any other start
				// yields a servers screen with Drawn off, which makes TakesWindow false.
				return v.Start is ManagerSetupStart.Unread
					? SettingUpPage(v, progress) with
					{
						Warning = v.UnreadReads > 8 ? AgentSetupModel.CannotReadServer(v.Label) : null,
					}
					: v.Start is ManagerSetupStart.Sharing { RootStep: false }
						? v.ShareStopped
							? SettingUpPage(v, progress) with
							{
								Waits = false,
								Warning = "The hub has not answered. Try again.",
								Controls = new[] { new SetupControl(SetupControlKind.Button, "Try again", "agent-setup-share-again", null, false, null) },
							}
							: SettingUpPage(v, progress)
						: new ManagerSetupScreen(
							"servers",
							"Your team’s servers",
							Waits: false,
							Detail: null,
							Array.Empty<SetupControl>(),
							null, progress,
							Drawn: false);
			case AgentSetupPage.Server:
				return AgentServerScreens.Of(v, progress);
			case AgentSetupPage.Provider:
				return Providers(v, progress);
			case AgentSetupPage.Installing:
				var setup = v.Reading?.Agent;
				// On-account agents name the install after the chosen model provider and show no
				// logo. Until a provider is chosen they get the setting-up page.
				if (setup is { OnAccount: true })
					return setup.Provider is { } chosen
						? new ManagerSetupScreen(
							"installing",
							AgentSetupFlow.Installing(ModelProviders.Label(chosen), v.Server),
							Waits: true,
							Detail: null,
							Bar(v), null, progress)
						: SettingUpPage(v, progress);
				// Other agents take the runtime from the page, defaulting to "codex", for both the
				// provider name and the logo.
				var runtime = page.Runtime ?? "codex";
				return new ManagerSetupScreen(
					"installing",
					AgentSetupFlow.Installing(SignIn.ProviderName(runtime), v.Server),
					Waits: true,
					Detail: null,
					Bar(v), null, progress,
					Logo: runtime);
			// The case only matches when sign-in state exists; otherwise control drops to the
			// fallback after the switch. Steps go first, then either a paste field or a shown
			// code.
			case AgentSetupPage.SignIn when v.SignIn is { } signIn:
				var checks = new List<SetupControl>();
				if (signIn.Steps.Count > 0)
					checks.Add(new SetupControl(
						SetupControlKind.Steps, "", "agent-setup-steps",
						null, false, signIn.Steps));
				// A code the user must paste wins over one handed out. A handed-out code is shown
				// only when a link is also present.
				if (signIn.AsksCode)
					checks.Add(new SetupControl(SetupControlKind.Paste, "Paste the code", "agent-setup-paste", null, false, null));
				else if (signIn.ShownCode is { } handOut && signIn.Link is not null)
					checks.Add(new SetupControl(SetupControlKind.Code, handOut, "agent-setup-code", null, false, null));
				return new ManagerSetupScreen(
					"signIn",
					signIn.Title,
					signIn.Waits,
					Detail: null,
					checks, signIn.Refusal, progress,
					Logo: page.Runtime ?? "codex");
			// Signing in again is tested before an activation failure, so it takes the page even
			// when both hold.
			case AgentSetupPage.Activate when v.SigningInAgain:
				var againRuntime = v.Reading?.Agent?.Runtime ?? "codex";
				return new ManagerSetupScreen(
					"signingIn",
					ManagerSetupScreens.SigningIn(SignIn.ProviderName(againRuntime)),
					Waits: true,
					Detail: null,
					Array.Empty<SetupControl>(),
					null, progress, Logo: againRuntime);
			case AgentSetupPage.Activate when v.Activation is { } activating:
				// The retry button appears only when the view can write, and the failure reason
				// becomes the warning.
				var controls = v.CanWrite
					? new[] { new SetupControl(SetupControlKind.Button, "Try again", "agent-setup-again", null, false, null) }
					: (IReadOnlyList<SetupControl>)Array.Empty<SetupControl>();
				return new ManagerSetupScreen(
					"activate",
					ManagerSetupScreens.Activate(v.Label),
					Waits: false,
					Detail: null,
					controls, activating.Why, progress);
		}
		// Reached by kinds with no case and by guarded cases whose conditions fail.
		return SettingUpPage(v, progress);
	}

	private static ManagerSetupScreen NamePage(
		ManagerSetupView v,
		SetupProgress? progress)
	{
		// The field is flagged invalid only when text was typed and gives no name; an empty field
		// is not flagged. Continue appears only for a valid name.
		var name = ManagerName.AgentName(v.TypedName);
		var controls = new List<SetupControl>
		{
			new SetupControl(SetupControlKind.Field, "Name", "agent-setup-name", v.TypedName, v.TypedName.Length > 0 && name is null, null),
		};
		if (name is not null)
			controls.Add(new SetupControl(SetupControlKind.Button, "Continue", "agent-setup-name-continue", null, false, null));
		return new ManagerSetupScreen(
			"name",
			"Name your manager",
			Waits: false,
			"It leads your team and is your main assistant.",
			controls, v.Refusal, progress);
	}

	private static List<SetupControl> Bar(ManagerSetupView v)
	{
		// With no bar steps the list stays empty, so the installing page shows no bar. The part is
		// formatted with the invariant culture.
		var steps = v.BarSteps;
		var cs = new List<SetupControl>();
		if (steps is not null)
			cs.Add(new SetupControl(
				SetupControlKind.Bar, "", "agent-setup-bar",
				v.BarPart?.ToString(System.Globalization.CultureInfo.InvariantCulture),
				false, steps));
		return cs;
	}

	private static ManagerSetupScreen SettingUpPage(
		ManagerSetupView v, SetupProgress? progress) =>
		new ManagerSetupScreen(
			"settingUp",
			ManagerSetupScreens.SettingUp(v.Label),
			Waits: true,
			Detail: null,
			Array.Empty<SetupControl>(),
			null, progress, Making: true);

	private static ManagerSetupScreen Providers(
		ManagerSetupView v,
		SetupProgress? progress)
	{
		// Each provider id becomes a card whose control id carries that id, and a card is selected
		// when it equals Marked.
		var cards = v.Cards
			.Select(p => new SetupControl(SetupControlKind.Card, SignIn.ProviderName(p), "agent-setup-provider-" + p, null, p == v.Marked, null))
			.ToList();
		// The refusal falls back to the stopped message. A retry is offered only after a failed
		// install while nothing is busy.
		var refusal = v.Refusal ?? v.Stopped;
		if (refusal is not null && v.InstallFailed && !v.Busy)
			cards.Add(new SetupControl(SetupControlKind.Button, "Try again", "agent-setup-install-again", null, false, null));
		return new ManagerSetupScreen(
			"provider",
			SetupScreens.AiTitle(v.Label),
			Waits: false,
			Detail: v.FirstSetup && v.Reading?.Agent?.Role == "manager"
				? SetupScreens.AiDetail(v.Label)
				: null,
			cards, refusal, progress, Back: GoesBackToName(v));
	}

	/// <summary>
	/// Whether the provider page offers going back to the name: the agent is not
	/// placed yet and the start allows a rename.
	/// </summary>
	private static bool GoesBackToName(ManagerSetupView v) =>
		v is { Busy: false, Start: ManagerSetupStart.Servers }
		&& v.Reading?.Agent is { Placed: false }
		&& v.StartFeatures is { } features
		&& features.Contains("manager_rename");
}

/// <summary>
/// One line of the provider's sign-in page: what it says, and whether it warns.
/// </summary>
public sealed record SignInLine(string Says, bool Warn);
