using System.Collections.Generic;
using Valberix.Setup.Install;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// Raw and FromRaw round-trip the three choices. Raw writes "each" for any value other than One and
/// Two, and FromRaw gives null for any other text.
/// </summary>
public static class ServersSteps
{
    /// <summary>Every choice, in the order it is offered.</summary>
    public static readonly IReadOnlyList<ServersStep> All = [ServersStep.One, ServersStep.Two, ServersStep.Each];

    /// <summary>The choice offered first for the given use of the fleet.</summary>
    public static ServersStep Opens(FleetUse use) => use == FleetUse.Personal ? ServersStep.Two : ServersStep.Each;

    /// <summary>The choice as stored text.</summary>
    public static string Raw(this ServersStep step) =>
        step switch { ServersStep.One => "one", ServersStep.Two => "two", _ => "each" };

    /// <summary>The choice for stored text, or null when the text is none of them.</summary>
    public static ServersStep? FromRaw(string raw) => raw switch
    {
        "one" => ServersStep.One,
        "two" => ServersStep.Two,
        "each" => ServersStep.Each,
        _ => null,
    };

    /// <summary>Where things run with this choice.</summary>
    public static string Fact(this ServersStep step) => step switch
    {
        ServersStep.One => "Everything runs on one server.",
        ServersStep.Two => "The hub and its keys have a server of their own.",
        _ => "The hub and each agent have a server of their own.",
    };

    /// <summary>
    /// This is the warning paired with Fact. The default arm covers Each and any value not matched
    /// above.
    /// </summary>
    public static string Risk(this ServersStep step) => step switch
    {
        ServersStep.One => "An agent that breaks out of its account can reach every key of your fleet.",
        ServersStep.Two => "An agent that gets outside its account can reach the other agents on its server.",
        _ => "An agent that breaks out of its account finds nothing else there.",
    };

    /// <summary>
    /// This is Fact then Risk, joined by one space, e.g. for One: "Everything runs on one server.
    /// An agent that breaks out of its account can reach every key of your fleet."
    /// </summary>
    public static string Means(this ServersStep step) => $"{Fact(step)} {Risk(step)}";

    /// <summary>Whether this choice builds more than the one server.</summary>
    public static bool ManagersOwnServer(this ServersStep step) => step != ServersStep.One;

    /// <summary>The label of the first press for this choice.</summary>
    public static string FirstPress(this ServersStep step) =>
        ManagersOwnServer(step) ? "Make 2 servers" : "Make the server";
}
