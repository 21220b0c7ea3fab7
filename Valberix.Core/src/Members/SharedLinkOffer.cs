using System;
using System.Collections.Generic;

namespace Valberix.Core.Members;

/// <summary>
/// One incoming offer: the hub key and value it carries, what it is for,
/// who sent it, the agents it names and the inviting company, together
/// with the raw body it was parsed from.
/// </summary>
public sealed class SharedLinkOffer
{
    /// <summary>
    /// An offer naming more than this many agents is refused whole, never cut short.
    /// </summary>
    public const int AgentsMost = 16;

    public byte[] HubKey { get; }
    public byte[] Value { get; }
    public SharedLinkPurpose Purpose { get; }
    public string From { get; }
    public string? Role { get; }
    public string? Person { get; }

    /// <summary>
    /// Each agent the offer names, together with what is behind it.
    /// </summary>
    public IReadOnlyList<SharedLinkJoinAgent> Agents { get; }
    public SharedLinkCompany? Company { get; }
    public string? Fleet { get; }
    public string? Signin { get; }
    /// <summary>
    /// The body after trailing spaces are dropped, not the bytes first handed in.
    /// </summary>
    public byte[] Bytes { get; }

    private SharedLinkOffer(
        byte[] hubKey,
        byte[] value,
        SharedLinkPurpose purpose,
        string from,
        string? role,
        string? person,
        IReadOnlyList<SharedLinkJoinAgent> agents,
        SharedLinkCompany? company,
        string? fleet,
        string? signin,
        byte[] bytes)
    {
        HubKey = hubKey;
        Value = value;
        Purpose = purpose;
        From = from;
        Role = role;
        Person = person;
        Agents = agents;
        Company = company;
        Fleet = fleet;
        Signin = signin;
        Bytes = bytes;
    }

    /// <summary>
    /// Strict reader for an offer body addressed to this device under the
    /// given commitment. Purpose is a member of the body, so the receiver
    /// acts on what was sent rather than on transport metadata.
    /// </summary>
    public static SharedLinkOffer? Parse(ReadOnlySpan<byte> plain, byte[] deviceKey, byte[] commit)
    {
        // Trailing spaces are dropped before the body is read.
        var length = plain.Length;
        while (length > 0 && plain[length - 1] == 0x20)
        {
            length--;
        }

        // This copy is kept as Bytes. SharedLinkMessage.Parse zeroes only its own copy, never this
        // one.
        var body = plain[..length].ToArray();
        var message = SharedLinkMessage.Parse(body);
        // Type, addressee, commitment and digits are all checked before any key is decoded. A
        // "digits" of 10.0 fails, because Whole refuses fraction spellings.
        var valid = message is not null
            && message.Text("t") == "offer"
            && message.Text("to") == SharedLinkWire.B64u(deviceKey)
            && message.Text("commit") == SharedLinkWire.B64u(commit)
            && message.Whole("digits") == 10;
        // Each step runs only if the one before succeeded. The first failure leaves every later
        // value null, and the check below refuses it. Key and value are both decoded at length 32.
        var keyText = valid ? message!.Text("key") : null;
        var hubKey = keyText is not null ? SharedLinkWire.Unb64u(keyText, 32) : null;
        var valueText = hubKey is not null ? message!.Text("value") : null;
        var value = valueText is not null ? SharedLinkWire.Unb64u(valueText, 32) : null;
        var purposeText = value is not null ? message!.Text("for") : null;
        var purpose = purposeText is not null ? PurposeOf(purposeText) : null;
        if (message is null || hubKey is null || value is null || purpose is null)
        {
            return null;
        }

        // "role" and "person" must be present. NameOrNull lets JSON null through but refuses a
        // missing key.
        var from = message.Text("from");
        if (
            from is null
            || !PageName(from)
            || !NameOrNull(message, "role", out var role)
            || !NameOrNull(message, "person", out var person)
        )
        {
            return null;
        }

        // The fleet is optional, but one that is given must be a fleet id.
        if (
            message.Has("fleet")
            && !message.IsNull("fleet")
            && SharedLinkWire.FleetId(message.Text("fleet")) is null
        )
        {
            return null;
        }

        // A missing or non-array "agents" is refused; an empty array is accepted.
        var agents = message.Objects("agents");
        if (agents is null)
        {
            return null;
        }

        // The sign-in is null or one of the known providers.
        if (!message.IsNull("signin") && message.Text("signin") is not ("google" or "microsoft"))
        {
            return null;
        }

        // Objects drops non-object entries, so [{}, 3] gives 1 object against length 2 and is
        // refused.
        var joiners =
            agents.Count <= AgentsMost && message.Count("agents") == agents.Count
                ? new List<SharedLinkJoinAgent>()
                : null;
        if (joiners is null)
        {
            return null;
        }

        foreach (var entry in agents)
        {
            var name = entry.Text("name");
            if (name is null || !PageName(name))
            {
                return null;
            }

            var theirs = entry.Text("role");
            if (theirs is null || !SharedLinkNames.RoleOk(theirs) || !SharedLinkNames.PageText(theirs))
            {
                return null;
            }

            joiners.Add(new SharedLinkJoinAgent(new SharedAgentName(name, theirs), SharedAgentAI.Of(entry)!));
        }

        SharedLinkCompany? company = null;
        // "company" must be present; only JSON null skips it. A missing key gives a null Object
        // and is refused.
        if (!message.IsNull("company"))
        {
            var companyMessage = message.Object("company");
            if (companyMessage is null)
            {
                return null;
            }

            // Stricter than Read: a given name must also pass the page-text test. An absent or
            // null name is fine, and Read may still keep the logo. If Read keeps nothing, the
            // offer stands with no company.
            if (
                companyMessage.Has("name")
                && !companyMessage.IsNull("name")
                && (companyMessage.Text("name") is not { } companyName || !PageName(companyName))
            )
            {
                return null;
            }

            company = SharedLinkCompany.Read(companyMessage);
        }

        return new SharedLinkOffer(
            hubKey,
            value,
            purpose.Value,
            from,
            role,
            person,
            joiners,
            company,
            SharedLinkWire.FleetId(message.Text("fleet")),
            message.Text("signin"),
            body
        );
    }

    /// <summary>
    /// What an offer body says the member is being asked to do — the
    /// same members <see cref="Purpose" /> keeps on a parsed offer. Unknown
    /// purposes are refused outright rather than defaulted: an offer
    /// only ever says what it is for.
    /// </summary>
    internal static SharedLinkPurpose? PurposeOf(string text) =>
        text switch
        {
            "join" => SharedLinkPurpose.Join,
            "device" => SharedLinkPurpose.Device,
            _ => null,
        };

    /// <summary>The wire text for a purpose — the body an offer is sent or parsed back as.</summary>
    internal static string PurposeText(SharedLinkPurpose purpose) =>
        purpose switch
        {
            SharedLinkPurpose.Device => "device",
            _ => "join",
        };

    /// <summary>
    /// The names an offer carries are drawn as page text, so each must be
    /// a valid name of at most 60 characters and pass the page-text test.
    /// </summary>
    internal static bool PageName(string text) =>
        SharedLinkNames.Ok(text, 60) && SharedLinkNames.PageText(text);

    /// <summary>
    /// Gives true with a null name for JSON null. Gives false for a missing key, a non-string, or a
    /// name that fails PageName.
    /// </summary>
    private static bool NameOrNull(SharedLinkMessage message, string key, out string? name)
    {
        name = null;
        if (message.IsNull(key))
        {
            return true;
        }

        name = message.Text(key);
        return name is not null && PageName(name);
    }

    /// <summary>
    /// Shows only the purpose and the agent count, never keys, values or names.
    /// </summary>
    public override string ToString() => $"SharedLinkOffer(for: {PurposeText(Purpose)}, agents: {Agents.Count})";
}
