using Valberix.Core;
using Valberix.Windows.Fleet;

namespace Valberix.Windows.Pages;

/// <summary>
/// What the pages share: the source, the navigation, opening a need, and the
/// handle of the window showing.
/// </summary>
internal sealed record PageServices(IFleetSource Source, Action<Page> Go,
    Action<long> OpenNeed, Func<nint> Window);
