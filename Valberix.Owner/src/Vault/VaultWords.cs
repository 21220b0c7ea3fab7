using Valberix.Owner.Servers;

namespace Valberix.Owner.Vault;

/// <summary>
/// The exact display texts the settings functions have in common, written
/// once here so a function can never drift out of the page's vocabulary:
/// why nothing was sent, how a declined, refused or failed change is
/// reported, and what the hub's own vault access reasons say to a person.
/// </summary>
public static class VaultWords
{
    /// <summary>
    /// The two status texts differ only in their second sentence: this one reports that nothing was
    /// sent, and the next one asks for a retry.
    /// </summary>
    public const string NoStatus = "No current status of this hub. Nothing was sent.";
    public const string NoStatusAgain = "No current status of this hub. Try again when it answers.";
    public const string HubDidNotAnswer = "The hub did not answer.";
    public const string NoList = "This hub has no list of secrets. Nothing was sent.";
    public const string Gone = "This secret is no longer in the list.";
    public const string CannotSend = "This secret cannot be sent. Nothing was sent.";
    public const string CannotSeal = "Valberix could not seal it for the vault. Nothing was sent.";
    public const string NotGiven = "Not given.";
    public const string NotTakenBack = "Not taken back.";
    public const string HadAnswer = "It had an answer already.";
    public const string KeyInNote = "The note looks like it holds a key. A note is never a key.";
    public const string KeyInWords = "That looks like a key. Never send a key in a message.";
    public const string CannotSay = "Valberix could not send the message now. Try again.";

    /// <summary>The hub did not name the fleet, so nothing was signed.</summary>
    public const string NoFleet = "The hub did not say which fleet this is, so Valberix signed nothing.";

    /// <summary>This PC holds no owner key for the fleet, so the change cannot be signed.</summary>
    public const string NoOwnerKey = "This PC holds no owner key for this fleet, so it cannot sign the change.";

    /// <summary>
    /// The name goes inside typographic quotes as given. Nothing is escaped or shortened, so a long
    /// name makes a long line.
    /// </summary>
    public static string Replaces(string name) =>
        $"The list has “{name}” already. Save replaces its key: the same agents keep it.";

    public static string Twice(string name) =>
        $"The list has “{name}” two times. Remove one first.";

    public static string NotYet(string name) =>
        $"Valberix Vault cannot replace “{name}” yet. Try again in a few minutes.";

    public static string Second(string name) =>
        $"The list has “{name}” already. Save again to add a second one.";

    /// <summary>
    /// most arrives already as text, so how the number is grouped or formatted is the caller's
    /// choice.
    /// </summary>
    public static string Full(string most) =>
        $"The list has {most} secrets and takes no more. Nothing was sent.";

    /// <summary>
    /// why follows the fixed sentences after one space, so it should be a whole sentence with its
    /// own end mark. An empty why leaves a trailing space.
    /// </summary>
    public static string NoAnswerForSave(string why) =>
        $"The hub did not answer for this save. Nothing was sent. {why}";

    /// <summary>
    /// why comes first with its own end mark, then one space. For example "The hub did not answer."
    /// gives "The hub did not answer. Nothing was sent."
    /// </summary>
    public static string NothingSent(string why) =>
        $"{why} Nothing was sent.";

    public static string CannotChange(string why) =>
        $"Valberix could not change this. {why}";

    /// <summary>
    /// why sits between two fixed sentences, so it must end with its own full stop.
    /// </summary>
    public static string NotRegistered(string why) =>
        $"The hub did not register this secret. {why} Save again to try once more.";

    /// <summary>
    /// The agent text is inserted as given, with no quotes around it, unlike the secret names
    /// above.
    /// </summary>
    public static string NoServer(string agent) =>
        $"The hub names no server for {agent}, so Valberix signed nothing.";

    /// <summary>An agent that uses its server's vault now.</summary>
    public static string UsesVault(string agent) => $"{agent} uses its server's vault now.";

    /// <summary>An agent that has the secret but no vault access yet, with the reasons.</summary>
    public static string NoVaultAccess(string agent, string reasons) =>
        $"{agent} has it, but it has no vault access yet, so it cannot use it now. {reasons}";

    /// <summary>An agent that reads the secret in its sessions from their next start.</summary>
    public static string ReadsFromNextStart(string agent, string title) =>
        $"{agent} reads ${title} in its sessions from their next start.";

    /// <summary>A decline that did not reach the hub, with the reason.</summary>
    public static string NotDeclined(string why) => $"The decline did not reach the hub. {why}";

    /// <summary>A message that did not reach the hub, with the reason.</summary>
    public static string NotClarified(string why) => $"Your message did not reach the hub. {why}";

    /// <summary>One access reason from the hub's own status, as a human word; an unknown
    /// reason gets the general word.</summary>
    public static string AccessReason(string code) => code switch
    {
        "agent_without_key" => "This agent has no agent key yet.",
        "helper_without_broker_callers" => "Valberix on its server is not updated for a shared vault yet.",
        "no_vault_store" => "Its server has no vault store.",
        "broker_status_unknown" => "Valberix has no recent vault status from its server.",
        "vault_store_mismatch" => "The server's vault key is not the key that Valberix recorded for it.",
        "broker_without_callers" => "The server's vault cannot serve more than one agent yet.",
        _ => "Valberix cannot give vault access now.",
    };
}
