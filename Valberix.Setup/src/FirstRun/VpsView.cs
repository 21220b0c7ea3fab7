using Valberix.Setup.Install;
using static Valberix.Setup.Install.ServerCheck;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// What the VPS step shows: the box's own state and the sign-in. Kept apart from
/// the controller the way WizardView and InstallView are, so the rules are tested
/// without the window.
/// </summary>
public sealed record VpsView(
    VpsPhase Phase, string Address, InstallTarget? Target, PasswordNeed? Need,
    string? Why, string? Summary, string? Changes, bool HoldsSudo,
    string? KeyName = null, bool KeyAsksPassphrase = false, string? KeyWarning = null,
    bool KeysOnly = false)
{
    /// <summary>The way in is a key only, the box refuses a password outright.</summary>
    public bool TakesKey => Phase == VpsPhase.Password && Need == PasswordNeed.Ssh
        || Phase == VpsPhase.Stopped && KeysOnly;

    /// <summary>Nothing checked yet; the step opens with the name asked for.</summary>
    public static VpsView Start { get; } = new(VpsPhase.Address, "", null, null, null, null, null, false);

    /// <summary>The host to reach: the target's, or else the address as typed, trimmed.</summary>
    public string Host => Target?.Host ?? Address.Trim();

    /// <summary>Whether the password step asks for a password of its own.</summary>
    public bool AsksSudo => Phase == VpsPhase.Password && Need == PasswordNeed.Sudo;
}
