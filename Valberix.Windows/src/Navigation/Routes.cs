using System.Linq;
using Valberix.Core;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Navigation;
using Valberix.Windows.Pages;
using Valberix.Windows.Pages.FirstRun;

namespace Valberix.Windows.Navigation;

/// <summary>
/// Which page answers which setup step.
/// </summary>
internal static class Routes
{
    /// <summary>The product for <paramref name="page"/>, or none when no product claims it.</summary>
    public static Func<StepHost, IStepView>? Step(SetupPage page)
        => All.Select(f => f.Steps.GetValueOrDefault(page)).FirstOrDefault(made => made is not null);

    /// <summary>What every family can be asked for, each once.</summary>
    public static IReadOnlyList<string> Can => All.SelectMany(f => f.Can).Distinct(StringComparer.Ordinal).ToList();

    private static List<Family>? _families;

    /// <summary>
    /// Returns its argument so each family registers itself within its own field initializer. The
    /// list is created on the first call.
    /// </summary>
    private static Family Add(Family family)
    {
        (_families ??= []).Add(family);
        return family;
    }

    /// <summary>
    /// Null until a family is added, which reads as empty, so Step gives null and Can gives an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<Family> All => _families ?? new List<Family>();

    /// <summary>Every Step the first-run shell's router names.</summary>
    internal static readonly Family FirstRunPages = Add(new Family
    {
        Steps =
        {
            [SetupPage.Welcome] = host => new WelcomePage(host),
            [SetupPage.ErrorReports] = host => new ReportsPage(host),
            [SetupPage.Name] = host => new NamePage(host),
            [SetupPage.AiProvider] = host => new ProviderPage(host),
            [SetupPage.Servers] = host => new FleetServersPage(host),
            [SetupPage.Network] = host => new NetworkPage(host),
        },
    });

    /// <summary>The fleet's own steps.</summary>
    internal static readonly Family FleetPages = Add(new Family
    {
        Steps =
        {
            [SetupPage.Key] = host => new KeyPage(host),
            [SetupPage.Cloud] = host => new CloudPage(host),
            [SetupPage.Token] = host => new TokenPage(host),
            [SetupPage.Vps] = host => new VpsPage(host),
            [SetupPage.Installing] = host => new InstallPage(host),
        },
    });

    /// <summary>One family, its steps and what it can be asked for.</summary>
    internal sealed class Family
    {
        /// <summary>What the window may be asked for while this page is showing.</summary>
        public IReadOnlyList<string> Can { get; init; } = [];

        /// <summary>The page each Step answers with, one family's own source.</summary>
        public Dictionary<SetupPage, Func<StepHost, IStepView>> Steps { get; init; } = [];
    }
}
