using System.Runtime.CompilerServices;
using Valberix.Install;

namespace Valberix.Windows;

/// <summary>
/// Runs before anything else in the module: begins the app's crash reporting.
/// </summary>
internal static class FirstWork
{
    /// <summary>
    /// A module initializer runs before Main, so reporting covers the very start.
    /// </summary>
    [ModuleInitializer]
    internal static void BeforeAnything() => CrashReports.Begin("app");
}
