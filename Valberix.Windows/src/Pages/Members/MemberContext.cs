using Valberix.Windows.Fleet;

namespace Valberix.Windows.Pages.Members;

/// <summary>What a join screen reads and tells the service.</summary>
internal sealed record MemberContext(IMemberSource Members, Func<bool> ReduceMotion);
