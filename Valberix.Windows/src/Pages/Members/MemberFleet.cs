using Valberix.Core.Members;
using Valberix.Windows.Fleet;

namespace Valberix.Windows.Pages.Members;

/// <summary>A company link as this PC sees it, in branches for the company page.</summary>
internal static class MemberFleet
{
    /// <summary>
    /// The link's one branch: the company's name (or whoever shared the link), the people the link
    /// names (who shared it, and this member with their role), and the agents shared to it.
    /// </summary>
    public static IReadOnlyList<MemberBranch> Branches(SharedLink link)
    {
        var people = new List<MemberPerson>();
        if (link.From is { Length: > 0 } from) people.Add(new MemberPerson(from, null));
        if (link.Person is { Length: > 0 } person) people.Add(new MemberPerson(person, link.Role));
        var name = link.Company?.Name ?? link.From ?? MemberWords.COMPANY_WORD;
        return [new MemberBranch(name, people, link.Agents.Select(agent => agent.Words).ToList())];
    }
}
