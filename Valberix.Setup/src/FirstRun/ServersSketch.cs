using System.Collections.Generic;
using System.Linq;
using Valberix.Setup.Install;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// A picture of the servers a choice builds, as the boxes on each server.
/// </summary>
public static class ServersSketch
{
    /// <summary>One box in the picture: the hub, a manager, or a further slot.</summary>
    public enum Part
    {
        /// <summary>
        /// The hub appears once in every picture, always as the first box. It shares its server
        /// only when the choice is One.
        /// </summary>
        Hub,
        /// <summary>
        /// The manager follows the hub for One and heads the second server for Two. For Each it
        /// sits alone, so Each draws four servers: hub, manager, and two further slots.
        /// </summary>
        Manager,
        /// <summary>A further slot shown beside the others.</summary>
        Next,
    }

    /// <summary>
    /// The picture of the fleet, one list of boxes per server.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Part>> Servers(ServersStep step) =>
        step switch
        {
            ServersStep.One => [[Part.Hub, Part.Manager, .. Enumerable.Repeat(Part.Next, 2)]],
            ServersStep.Two => [[Part.Hub], [Part.Manager, .. Enumerable.Repeat(Part.Next, 2)]],
            _ => [[Part.Hub], [Part.Manager], .. Enumerable.Repeat(Part.Next, 2).Select<Part, IReadOnlyList<Part>>(x => [x])],
        };

    /// <summary>How many further slots the picture shows.</summary>
    public const int Next = 2;

    /// <summary>The servers as a person counts them, for the picture's own words.</summary>
    public static string Words(ServersStep step) =>
        step switch
        {
            ServersStep.One => new FleetCount(1, 0).ServerWords,
            ServersStep.Two => new FleetCount(2, 0).ServerWords,
            _ => "1 per agent",
        };
}

/// <summary>How many servers and how many Macs a setup involves.</summary>
public sealed record FleetCount(int Servers, int Macs)
{
    /// <summary>How many servers that is, in words.</summary>
    public string ServerWords => Servers == 1 ? "1 server" : $"{Servers} servers";

    /// <summary>How many machines it involves, servers and Macs, in words.</summary>
    public string Words => Macs switch
    {
        0 => ServerWords,
        1 => $"{ServerWords} and 1 Mac",
        _ => $"{ServerWords} and {Macs} Macs",
    };
}
