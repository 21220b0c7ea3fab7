/*
 * Turns the login-create permission for a worker or lead agent into a status line, an optional
 * grant or revoke action, and reasons. All stay empty when the feature isn't offered, the role
 * differs, or permission is unknown.
 */
namespace Valberix.Owner.Agents;

public sealed record LoginCreateControl
{
    public const string Feature = "login_create";

    public LoginCreateControl(string role, bool? permitted, bool offered, VaultGrant? grant)
    {
        if (!offered || role is not ("worker" or "lead") || permitted is not { } set)
        {
            Status = null;
            Action = null;
            Reasons = [];
            return;
        }
        if (set)
        {
            Status = "Can save new logins.";
            Action = VaultAction.Revoke;
            Reasons = [];
            return;
        }
        Status = "Cannot save new logins.";
        // With a null grant there is neither action nor reasons; Ready true offers Grant, and
        // Ready false lists one reason per missing code.
        Action = grant?.Ready == true ? VaultAction.Grant : null;
        Reasons = grant?.Ready == false ? grant.Missing.Select(Reason).ToList() : [];
    }

    public string? Status { get; }
    public VaultAction? Action { get; }
    public IReadOnlyList<string> Reasons { get; }

    /// <summary>
    /// Any unlisted code gets the generic text.
    /// </summary>
    public static string Reason(string code) => code switch
    {
        "no_broker_access" => "This agent does not use its server's vault.",
        "helper_without_login_create" => "Valberix on its server is not updated for new logins yet.",
        "broker_status_unknown" => "Valberix has no recent vault status from its server.",
        "broker_without_creates" => "Set up this server's vault to save new logins.",
        _ => "Valberix cannot give this permission now."
    };

    public bool Equals(LoginCreateControl? other) =>
        other is not null
        && Status == other.Status
        && Action == other.Action
        && AgentPatterns.SequenceEquals(Reasons, other.Reasons);

    public override int GetHashCode() =>
        HashCode.Combine(Status, Action, AgentPatterns.SequenceHash(Reasons));
}
