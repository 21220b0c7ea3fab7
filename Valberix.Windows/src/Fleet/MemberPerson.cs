namespace Valberix.Windows.Fleet;

// A person and their role.
internal sealed record MemberPerson(string Name, string? Role);
