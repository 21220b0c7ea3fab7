using System.Linq;
using Valberix.Owner.Reads;
using Valberix.Setup.Agents;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// Where the manager's owner starts on the first setup.
/// </summary>
public abstract record ManagerSetupStart {
    /// <param name="role">The saved role.</param>
    /// <param name="placed">The saved place-it answer, or
    /// <see langword="null"/> before it was shown.</param>
    /// <param name="joined">Whether this computer is already on a group.</param>
    /// <param name="features">The features that were wanted, or
    /// <see langword="null"/> when the page could not be read.</param>
    /// <param name="named">Whether the group name is kept.</param>
    /// <param name="list">The fleet list, or null when it was not read.</param>
    /// <remarks>
    /// A machine that is already on a group needs no special start.
    /// </remarks>
    public static ManagerSetupStart Page(
        string role, bool? placed, bool joined,
        System.Collections.Generic.IReadOnlyList<string>? features, bool named,
        ServerList? list) =>
        role != "manager" || placed != false || joined || features == null
            ? new Server()
            : Page(features, named, list);

    /// <summary>
    /// Expects a non-null features list. The other overload returns Server before it would pass
    /// null here.
    /// </summary>
    public static ManagerSetupStart Page(
        System.Collections.Generic.IReadOnlyList<string> features, bool named,
        ServerList? list) {
        // Both features have to be wanted; if either is missing, no special start is needed.
        if (!features.Contains("fleet_shape") || !features.Contains("hub_shared_later"))
            return new Server();
        // PageOf sends Unread to the Servers page before it asks about the provider.
        if (list == null)
            return new Unread();

        // A KeptStep of "two" or "each" means no special start, null picks naming or servers, and
        // any other value goes on to the hub check.
        switch (list.KeptStep) {
            case "two":
            case "each":
                return new Server();
            case null:
                return features.Contains("manager_rename") && !named ? new Name() : new Servers();
        }

        // HubRow counts only when HubShared is exactly true. A false or null value is treated like
        // a missing row and gives Sharing(false).
        var row = list.HubShared == true ? list.HubRow : null;
        // A hub row that is joined but unavailable also gives Sharing(false). RootStep is true
        // only for a row that has not joined yet.
        return row == null
            ? new Sharing(false)
            : row.Joined && row.Available
                ? new OnHub(row.Name)
                : new Sharing(!row.Joined);
    }

    /// <summary>
    /// The page this start leads to.
    /// </summary>
    /// <param name="renaming">Whether the name is being changed.</param>
    /// <param name="provider">The chosen provider, or null when none is chosen.</param>
    /// <param name="placeOn">The machine to place the task on, or null.</param>
    /// <param name="refused">The saved provider was refused, so the provider
    /// page is shown.</param>
    public AgentPage PageOf(bool renaming, string? provider, string? placeOn, bool refused) => renaming
        ? AgentPage.Of(AgentSetupPage.Name)
        : this is Name
            ? AgentPage.Of(AgentSetupPage.Name)
            : this is Unread
                ? AgentPage.Of(AgentSetupPage.Servers)
                : provider == null || refused
                    ? AgentPage.Of(AgentSetupPage.Provider)
                    : this is Servers or Sharing
                        ? AgentPage.Of(AgentSetupPage.Servers)
                        : placeOn == null
                            ? AgentPage.Of(AgentSetupPage.Server)
                            : AgentPage.Installing(provider);

    /// <param name="RootStep">
    /// This computer has not joined the shared group yet.
    /// </param>
    public sealed record Sharing(bool RootStep) : ManagerSetupStart;

    /// <summary>
    /// The manager is already running in the shared group on <c>Machine</c>.
    /// </summary>
    public sealed record OnHub(string Machine) : ManagerSetupStart;

    /// <summary>No special start is needed.</summary>
    public sealed record Server : ManagerSetupStart;

    /// <summary>The fleet list could not be read.</summary>
    public sealed record Unread : ManagerSetupStart;

    /// <summary>
    /// The manager is to be named first.
    /// </summary>
    public sealed record Name : ManagerSetupStart;

    /// <summary>
    /// The server list is shown.
    /// </summary>
    public sealed record Servers : ManagerSetupStart;
}
