using System.Collections.Generic;
using Valberix.Core.Members;

namespace Valberix.Windows.Fleet;

/// <summary>One branch of a company as this PC sees it: its name, and the persons
/// and agents shared to it.</summary>
internal sealed record MemberBranch(
    string Name,
    IReadOnlyList<MemberPerson> People,
    IReadOnlyList<SharedAgentName> Agents);

/// <summary>One handle on one device, so the screen can name a device and refer to it.</summary>
internal sealed record MemberHandle(string App, string Shown);
