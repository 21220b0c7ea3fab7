using System.Text.Json.Nodes;
using Valberix.Core;
using Valberix.Stubs.Hub;
using Valberix.Tests.Hub;

namespace Valberix.Tests.Owner;

/// <summary>
/// The hub stand-in with an OwnerStore on it as the owner's computer (the role Owner's clients call as): the PC's
/// owner key kept in its box as a claim keeps it, and held by the hub as one of its devices, then ConnectOwnerAsync.
/// </summary>
internal static class HubClientsOwner
{
    public static async Task<HubAtHand> StartAsync()
    {
        var box = new MemorySecretBox();
        var at = await HubAtHand.StartAsync(enroll: false, settings: s => s with { Box = box });
        var key = OwnerPcKey.Make();
        OwnerPcKey.Promote(box, at.Hub.Address, key);
        at.Hub.Change(f => HubStandIn.List(f, "devices").Add(new JsonObject
        {
            ["device"] = "owner-pc", ["label"] = "the owner's computer", ["kind"] = "windows", ["key"] = key,
        }));
        await at.Store.ConnectOwnerAsync(at.Hub.Address);
        await at.Until(s => s.Role == HubRole.Owner && s.Fleet is not null);
        return at;
    }
}
