using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// The cloud token step that is open, and which cloud's note it carries. Null while no token step is open.
/// </summary>
internal readonly record struct StepMark(CloudProvider? Provider)
{
    /// <summary>
    /// No provider, meaning no token step is open.
    /// </summary>
    public static StepMark Quiet => new(null);
    /// <summary>
    /// A token step is open for this cloud.
    /// </summary>
    public static StepMark Of(CloudProvider provider) => new(provider);
}
