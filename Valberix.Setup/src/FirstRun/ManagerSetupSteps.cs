using System.Collections.Generic;
using System.Linq;
using Valberix.Setup.Agents;

namespace Valberix.Setup.FirstRun;

/// <summary>The steps shown while a manager is set up, and the step each page belongs to.</summary>
public static class ManagerSetupSteps
{
    /// <summary>The steps, first to last.</summary>
    public static readonly IReadOnlyList<ManagerSetupStep> All =
    [ManagerSetupStep.Manager, ManagerSetupStep.Provider, ManagerSetupStep.Servers, ManagerSetupStep.SignIn];

    /// <summary>
    /// The default arm labels SignIn and any unmatched value "Sign in".
    /// </summary>
    public static string Name(this ManagerSetupStep step) => step switch
    {
        ManagerSetupStep.Manager => "Manager",
        ManagerSetupStep.Provider => "AI provider",
        ManagerSetupStep.Servers => "Servers",
        _ => "Sign in",
    };

    /// <summary>
    /// This builds a new list on each read, in All order. The count Current returns for other pages
    /// lies one past its last index.
    /// </summary>
    public static IReadOnlyList<string> Names => All.Select(Name).ToList();

    /// <summary>The index in <see cref="All"/> of the step a page belongs to, or the count of <see cref="All"/> when it belongs to none.</summary>
    public static int Current(AgentSetupPage page) => page switch
    {
        AgentSetupPage.Name => 0,
        AgentSetupPage.Provider => 1,
        AgentSetupPage.Servers or AgentSetupPage.Server or AgentSetupPage.Installing or AgentSetupPage.Switching => 2,
        AgentSetupPage.SignIn => 3,
        _ => All.Count,
    };
}
