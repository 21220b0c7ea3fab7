/*
 * Models a closed set of member-page places as records, each carrying the typed code or a Guid
 * link, and an agent for chat.
 */
using System;

namespace Valberix.Windows.Pages.Members;

abstract record MemberPlace
{
    /// <summary>
    /// A private constructor limits subclasses to these nested records, so switches can list every
    /// case.
    /// </summary>
    private MemberPlace() { }

    public sealed record Code(string Typed) : MemberPlace;
    public sealed record Offer(Guid Link) : MemberPlace;
    public sealed record Waiting(Guid Link) : MemberPlace;
    public sealed record Reach(Guid Link) : MemberPlace;
    public sealed record Chat(Guid Link, string Agent) : MemberPlace;
    public sealed record Company(Guid Link) : MemberPlace;
    public sealed record AddDevice(Guid Link) : MemberPlace;
}
