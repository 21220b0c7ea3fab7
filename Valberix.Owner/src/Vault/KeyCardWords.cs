/*
 * Holds the fixed English text of the vault's key cards as constants, along with small builders
 * that splice an agent label, a secret name, a title or a count into a sentence. Nothing is looked
 * up or translated at run time: a caller takes a constant or calls a builder and shows the result
 * as it is. Some builders reuse a constant, so editing that constant also changes the sentences
 * built from it.
 */
using System.Globalization;

namespace Valberix.Owner.Vault;

/// <summary>Every word the vault's key cards show, in one language.</summary>
public static class KeyCardWords
{
    /// <summary>
    /// NoVault is a headline and NoVaultDetail is its detail line. The detail says that nothing was
    /// sent, so it fits only where a failed vault call left nothing behind.
    /// </summary>
    public const string NoVault = "Valberix Vault does not answer";
    public const string NoVaultDetail = "Nothing was sent. Try again in a moment.";
    public const string TryAgain = "Try again";
    public const string Done = "Done";
    public const string Decline = "Decline";
    public const string Save = "Save";
    public const string Replace = "Replace";
    public const string Cancel = "Cancel";
    public const string Close = "Close";
    public const string NeedsClarification = "Needs clarification";
    /// <summary>
    /// The "…" in these three labels is one ellipsis character, not three dots.
    /// </summary>
    public const string Saving = "Saving…";
    public const string Sending = "Sending…";
    public const string ReadingVault = "Reading Valberix Vault…";
    public const string Saved = "Saved";
    public const string Kind = "Kind";
    public const string Login = "Login";
    public const string ApiKey = "API key";
    public const string VariableName = "Variable name";
    public const string Key = "Key";
    public const string Address = "Address";
    public const string UserName = "User name";
    public const string Password = "Password";
    public const string ServiceAddress = "Service address";
    public const string Note = "Note";
    public const string TwoFactor = "2FA code";
    public const string AddTwoFactor = "Add 2FA code";
    public const string Optional = "Optional.";
    public const string Seed = "Seed";
    public const string UserNameOrEmail = "User name or email";
    public const string AddressDetail = "The sign-in page, with https://.";
    public const string VariableDetail = "The agent's name for the key, for example OPENAI_API_KEY.";
    public const string ServiceDetail = "Optional. With it, an agent can call the service with the key (call_api).";
    public const string SeedDetail = "The authenticator's seed, or its otpauth:// address. The vault types the code at sign-in.";
    public const string AnswerWithIt = "Answer with it";
    public const string FitsFooter = "Answer with it, or save a new one below.";
    public const string InTheVaultAlready = "In the vault already";
    public const string RequestAnswered = "The request has its answer";
    public const string RequestNotAnswered = "The request is not answered yet";
    public const string WhoCanUseIt = "Who can use it";
    public const string AddSecret = "Add secret";
    public const string UsesIt = "Uses it";
    public const string ReadsIt = "Reads it";
    public const string NoAccess = "No access";
    public const string NoAgent = "No agent";
    public const string ShowEachAgent = "Show each agent with its access";
    public const string Closed = "Closed";
    public const string NoForm = "Update the hub to answer this request here. It takes no answer in words.";
    public const string TheAgent = "the agent";
    public const string SaveASecret = "Save a secret";
    public const string NoAgentSees = "It goes straight into the vault. No agent sees its value.";
    public const string UpdateToSave = "Update the hub to save secrets from here.";
    /// <summary>
    /// ShowsAs appends Keeps, so a change here also changes the ShowsAs sentence.
    /// </summary>
    public const string Keeps = "Valberix Vault keeps it, and gives it to the servers of the agents that get it. No agent sees it.";
    public const string SendThisMessage = "Send this message";
    public const string SendMessage = "Send message";

    /// <summary>
    /// Wraps the name in curly quotes and inserts it with no escaping or trimming. For example,
    /// InVault("Mail") gives “Mail” is in the vault. A null name concatenates as empty text.
    /// </summary>
    public static string InVault(string name) => "“" + name + "” is in the vault";
    public static string NotInVault(string name) => "“" + name + "” is not in the vault yet";
    public static string NewKeyNotInVault(string name) => "The new key of “" + name + "” is not in the vault yet";
    /// <summary>
    /// The builders from here through NotTold put the agent label first, exactly as passed, with no
    /// case change.
    /// </summary>
    public static string CanUse(string agent) => agent + " can use it";
    public static string ReadsInSessions(string agent) => agent + " reads it in its sessions";
    public static string NotYetHas(string agent) => agent + " does not have it yet";
    /// <summary>
    /// This sentence and the NoAccess label both describe the state after access is withdrawn.
    /// </summary>
    public static string TookBack(string agent) => agent + " has no access";
    public static string StillHas(string agent) => agent + " still has it";
    public static string Told(string agent) => agent + " has its name and who holds it";
    public static string NotTold(string agent) => agent + " is not told yet";
    public static string MessageTo(string agent) => "Message to " + agent;
    public static string WriteTo(string agent) => "Write to " + agent + " about this request";
    public static string TellNo(string agent) => "Tell " + agent + " that you do not give it";
    public static string UsesNeverSees(string agent) => agent + " uses it and never sees it.";
    /// <summary>
    /// Only the second sentence carries the agent. The first sentence is fixed.
    /// </summary>
    public static string ReadsCanCopy(string agent) => "The key is in its sessions. " + agent + " can copy it.";
    public static string AccessOf(string agent) => "Access of " + agent;
    public static string SaveAndTell(string agent) => "Save and tell " + agent;
    /// <summary>
    /// Names the agent where NoAgentSees uses the same opening without one.
    /// </summary>
    public static string GoesStraight(string agent) =>
        "It goes straight into the vault. " + agent + " gets its name and who holds it, never its value.";
    public static string ShowsAs(string title) => "Valberix shows it as “" + title + "”. " + Keeps;
    /// <summary>
    /// Puts a colon between the level label and the agents text as given. For example,
    /// LevelSpoken(UsesIt, "x, y") gives "Uses it: x, y".
    /// </summary>
    public static string LevelSpoken(string level, string agents) => level + ": " + agents;
    /// <summary>
    /// The invariant culture keeps the digits the same on every machine. For example, More(12)
    /// gives "+12".
    /// </summary>
    public static string More(int count) => "+" + count.ToString(CultureInfo.InvariantCulture);
}
