/*
 * Holds the fixed English strings for the join and fleet screens, together with a few builders
 * that form sentences from link fields. Constants are shown as they stand. The methods fill in
 * names and fall back to simpler wording when a company, person or known app is missing.
 */
using Valberix.Core.Members;

namespace Valberix.Windows.Pages.Members;

/// <summary>Every word that appears on a join screen or in the person's fleet.</summary>
internal static class MemberWords
{
    public const string JoinWithACode = "Join with a code";
    public const string FromYourCompany = "From your company";
    /// <summary>The company's name where the link names none.</summary>
    public const string COMPANY_WORD = "your company";
    public const string AskForACode = "Ask the person who runs Valberix at your company for a code.";
    /// <summary>
    /// Placeholders show the expected shape: a code in two groups of four, a four-digit check and a
    /// number in two groups of five.
    /// </summary>
    public const string CodePlaceholder = "XXXX-XXXX";
    public const string Paste = "Paste";
    public const string LookingUp = "Looking up code…";

    public const string YourAgents = "Your agents";
    public const string YourName = "Your name";
    public const string Join = "Join";
    public const string TheyAreAgents = "They are AI agents.";
    public const string Reach = "Where do you want to reach your agents?";
    public const string OnlyHere = "Only here";
    public const string Connecting = "Connecting…";
    public const string Working = "Working…";

    public const string SetUpYourFleet = "Set up your fleet";
    public const string YourChatApps = "Your chat apps";

    public const string YourDevices = "Your devices";
    public const string AddDevice = "Add device";
    public const string ThisPc = "This PC";
    public const string RemoveThisPc = "Remove this PC";
    public const string Connect = "Connect";
    public const string Remove = "Remove";
    public const string Cancel = "Cancel";
    public const string Leave = "Leave";
    public const string Copy = "Copy";
    public const string Done = "Done";
    public const string Continue = "Continue";
    /// <summary>
    /// The Dismiss button reads "OK".
    /// </summary>
    public const string Dismiss = "OK";

    public const string CodeEnded = "Code ended";
    public const string CheckPlaceholder = "0000";
    public const string NumberPlaceholder = "00000 00000";
    public const string DeviceCode = "Type this code on your new device:";
    public const string DeviceNumber = "Type the number that your new device shows:";
    public const string DeviceDigits = "Type these 4 digits on your other device:";
    public const string NumberWrong = "This number does not match. Check it on your new device.";
    public const string DeviceEnded = "This code ended. Start Add device again.";
    public const string DeviceMost = "You have the most devices that a company allows. Remove one first.";
    public const string DeviceNotNow = "Add device does not work now. Try again later.";

    public const string Leaving = "Leaving…";
    public const string AddThisPc = "Add this PC";

    /// <summary>
    /// Device links read "Add this PC to Kim's devices" with a person, or just "Add this PC"
    /// without one. Any other kind, including null, becomes an invitation: "Sam invites you to
    /// Acme", or "Sam invites you" when the company is null.
    /// </summary>
    public static string Invites(string from, string? company, string? person, SharedLinkPurpose? kind)
        => kind is SharedLinkPurpose.Device
            ? person is null ? AddThisPc : $"Add this PC to {person}'s devices"
            : company is null ? $"{from} invites you" : $"{from} invites you to {company}";

    /// <summary>
    /// With company "Acme" and person "Kim", the sentence starts "This PC will show Kim's chats in
    /// Acme". With no company, it names the sender's agents instead. The warning about writing in
    /// Kim's name is appended in both cases.
    /// </summary>
    public static string JoinsWhose(string person, string? company, string from)
        => (company is null
                ? $"This PC will show {person}'s chats with {from}'s agents"
                : $"This PC will show {person}'s chats in {company}")
            + $", and what you write here is sent in {person}'s name. Go on only if you are {person}.";

    public static string As(string role) => "as " + role;
    public static string Message(string agent) => "Message " + agent;
    public static string LeaveCompany(string company) => "Leave " + company;
    public static string LeaveAsk(string company) => "Leave " + company + "?";
    public static string CannotConnect(string app) => app + " cannot connect now.";
    public static string OpenToFinish(string app) => "Open " + app + " on your phone to finish.";
    /// <summary>
    /// The match is exact and case-sensitive: only "telegram" gives Telegram, and every other
    /// value, including unknown ones, shows as WhatsApp.
    /// </summary>
    public static string AppName(string app) => app == "telegram" ? "Telegram" : "WhatsApp";

    /// <summary>
    /// Only the three exact lowercase kinds are mapped; any other value, or a different casing,
    /// shows as "PC".
    /// </summary>
    public static string DeviceName(string kind) => kind switch
    {
        "mac" => "Mac",
        "iphone" => "iPhone",
        "android" => "Android",
        _ => "PC",
    };
}
