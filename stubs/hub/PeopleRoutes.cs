// Stands in for the hub's people routes that member links start from: the owner makes a code for a person
// (ui/people/codes), and lets a join on it in with the number its member reads out (ui/people/codes/join), which
// gives the 4 check digits to tell them, and ends a person's links (ui/people/end). The team side (TeamSide.cs)
// answers the joiners on the member relay.
using System.Text.Json.Nodes;
using Valberix.Core.Members;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    private TeamSide? team;

    /// <summary>The member relay the team side answers on (the relay stand-in, in-process); set before a code is made.</summary>
    public ISharedLinksMailboxTransport? Relay { get; set; }

    /// <summary>The team's side of the member links, made on first use once <see cref="Relay"/> is set.</summary>
    public TeamSide? People
    {
        get { lock (Gate) return team ??= Relay is null ? null : new TeamSide(this, Relay); }
    }

    partial void MapPeople(HubRoutes routes)
    {
        routes.Post("ui/people/codes", r => People is { } people
            ? people.MakeCode(r.Text("person"), r.Text("role"))
            : HubReply.Refuse(503, "this hub has no member relay"));
        routes.Post("ui/people/codes/join", r => People is not { } people
            ? HubReply.Refuse(503, "this hub has no member relay")
            : SharedLinkTyped.Code(r.Text("code") ?? "").Value is { } code && SharedLinkTyped.Number(r.Text("number") ?? "") is { } number
              && people.LetIn(code, number) is { } check
                ? new JsonObject { ["check"] = check }
                : HubReply.Refuse(409, "no join on this code shows that number", code: "wrong"));
        routes.Post("ui/people/end", r => People is not { } people
            ? HubReply.Refuse(503, "this hub has no member relay")
            : people.End(r.Text("person") ?? "") ? new JsonObject { ["ok"] = true } : HubReply.Refuse(404, "no device of this person is in"));
    }
}
