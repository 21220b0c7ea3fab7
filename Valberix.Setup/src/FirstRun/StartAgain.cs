/*
 * Works out which cloud servers this app built for one hub, then deletes them with their
 * firewalls, SSH key, matching Tailscale machines and the app's own records. ProvenFor checks
 * build records against each provider's server list and sorts them into servers to delete, builds
 * whose servers are already gone, and other hubs' builds. Plan.Of keeps only builds whose machine
 * can be identified, and Plan turns the result into display sections and an ordered step list.
 * RunAsync runs those steps in order through an IWork, resuming after steps already Done and
 * stopping at the first failure. Later steps read the Deleted flag set by server steps, so server
 * steps must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valberix.Setup.Cloud;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

/// <summary>Starting again. The app works out which servers it made -- the ones its build records
/// name and the provider still lists -- shows them in the words of the card, and deletes them, their
/// firewalls and keys, the matching Tailscale machines and what the app keeps, step by step.</summary>
public static class StartAgain
{
    /// <summary>
    /// Port put into the hub URL by HubText.
    /// </summary>
    public const int HubPort = 8765;

    /// <summary>
    /// Keeps builds owned by this hub with a recognised provider. If that provider has no entry in
    /// listed, the server is kept without listed details, because nothing shows it is gone. If the
    /// listing exists but lacks the id, the build goes to gone unless alive reports its machine
    /// still running. A build of this hub whose provider string is not recognised ends up in none
    /// of the three results.
    /// </summary>
    public static Proven ProvenFor(string hub, IEnumerable<BuildRecord> builds,
        IReadOnlyDictionary<CloudProvider, IReadOnlyList<CloudExisting>> listed,
        Func<BuildRecord, bool>? alive = null)
    {
        // Materialised because the list is read twice: by the loop and by Rivals.
        var all = builds.ToList();
        var servers = new List<Server>();
        var gone = new List<BuildRecord>();
        // Keys use the provider|id form of Server.Id. When several builds name the same server,
        // only the first yields a row.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var build in all)
        {
            if (!IsOwn(build, hub)) continue;
            if (CloudProviders.FromRaw(build.Provider) is not { } provider) continue;
            // IsOwn has already required a non-null ServerId.
            var id = build.ServerId!;
            if (!seen.Add(CloudProviders.Raw(provider) + "|" + id)) continue;
            // Any Use other than exactly "hub" counts as an agent server.
            var use = build.Use == "hub" ? CloudServerUse.Hub : CloudServerUse.Agent;
            if (!listed.TryGetValue(provider, out var existing))
            {
                servers.Add(new Server(provider, id, build.Name, use, Build: build));
                continue;
            }
            var found = existing.FirstOrDefault(s => s.Id == id);
            if (found is null)
            {
                if (alive != null && alive(build))
                    servers.Add(new Server(provider, id, build.Name, use, Build: build));
                else
                    gone.Add(build);
            }
            else
            {
                // The listed type wins unless it is empty. Price and currency always come from the
                // build record.
                servers.Add(new Server(provider, id, build.Name, use,
                    found.Type.Length == 0 ? build.Type : found.Type, build.MonthlyPrice, build.Currency, build));
            }
        }
        // Hub servers come first, then by when the build began, then by name and id for a stable
        // order. Plan.Steps turns this order into the deletion order.
        var ordered = servers
            .OrderBy(s => s.Use == CloudServerUse.Hub ? 0 : 1)
            .ThenBy(s => s.Build?.Began ?? DateTimeOffset.MaxValue)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .ThenBy(s => s.Id, StringComparer.Ordinal)
            .ToList();
        // Rivals are taken from every build, not only the ones handled above.
        return new Proven(ordered, gone, Rivals(hub, all));
    }

    /// <summary>
    /// A build is this hub's own only when its Hub matches exactly and its ServerId passes
    /// CloudServers.IsId.
    /// </summary>
    internal static bool IsOwn(BuildRecord build, string hub) =>
        build.Hub == hub && build.ServerId is { } id && CloudServers.IsId(id);

    /// <summary>
    /// Includes this hub's builds whose server id is missing or invalid. Device uses rivals to
    /// avoid claiming a machine that one of them may have made.
    /// </summary>
    public static IReadOnlyList<BuildRecord> Rivals(string hub, IEnumerable<BuildRecord> builds) =>
        builds.Where(b => !IsOwn(b, hub) && b.AtProvider != AtProvider.Nothing).ToList();

    /// <summary>
    /// Returns the one machine that can be tied to this build, or null when there are none or
    /// several. Names are compared after lower-casing.
    /// </summary>
    public static FleetDevice? Device(BuildRecord build, IReadOnlyList<FleetDevice> devices,
        IReadOnlySet<string>? thisPc = null, string? thisPcName = null, IReadOnlyList<BuildRecord>? rivals = null)
    {
        var wanted = build.Name.ToLowerInvariant();
        if (wanted.Length == 0 || build.ServerId == null) return null;
        // A build named like this PC never matches, so this PC itself cannot be picked for
        // removal.
        if (!string.IsNullOrEmpty(thisPcName) && thisPcName.ToLowerInvariant() == wanted) return null;
        // These are other builds with the same name. A machine created inside any of their time
        // windows is rejected, because it could belong to them.
        var others = (rivals ?? Array.Empty<BuildRecord>())
            .Where(r => r.Id != build.Id && r.Name.ToLowerInvariant() == wanted)
            .ToList();
        // A candidate must carry the app's tag, be authorised and not shared in, have been created
        // within the build's window, and share no address with this PC.
        var mine = devices.Where(d =>
            d.Hostname.ToLowerInvariant() == wanted
            && d.Authorized
            && !d.External
            && d.Tags.Contains("tag:valberix")
            && d.Created is { } created
            && Fits(created, build)
            && !(thisPc ?? new HashSet<string>()).Overlaps(d.Addresses)
            && !others.Any(o => Fits(created, o))).ToList();
        // Two or more candidates count as ambiguous, so nothing is picked.
        return mine.Count == 1 ? mine[0] : null;
    }

    /// <summary>
    /// Example: Began 10:00 and MadeAt 10:20 give a window of 09:55 to 11:25. Without MadeAt the
    /// window is 09:55 to 11:05.
    /// </summary>
    internal static bool Fits(DateTimeOffset created, BuildRecord build) =>
        created >= build.Began - DeviceSlack
        && created <= (build.MadeAt ?? build.Began) + DeviceWindow;

    public static bool IsAlive(BuildRecord build, IReadOnlyList<FleetDevice> devices, IReadOnlySet<string>? online,
        IReadOnlySet<string>? thisPc = null, string? thisPcName = null, IReadOnlyList<BuildRecord>? rivals = null) =>
        Device(build, devices, thisPc, thisPcName, rivals) is { } device && MayRun(device, online);

    /// <summary>
    /// A null online set means status is unknown, so every device is treated as possibly running.
    /// Otherwise the device must be connected or have an address seen online.
    /// </summary>
    internal static bool MayRun(FleetDevice device, IReadOnlySet<string>? online) =>
        online == null || device.Connected || online.Overlaps(device.Addresses);

    /// <summary>
    /// Returns null, meaning unknown, for empty or unparsable status JSON or when BackendState is
    /// not "Running". Otherwise returns the addresses of peers marked online. A null result makes
    /// MayRun true for every device.
    /// </summary>
    public static IReadOnlySet<string>? OnlineAddresses(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("BackendState", out var state)
                || state.ValueKind != JsonValueKind.String
                || state.GetString() != "Running")
                return null;
        }
        catch (JsonException)
        {
            return null;
        }
        return Addresses(json, true);
    }

    /// <summary>
    /// Returns the addresses of the Self node. Bad input gives an empty set rather than null.
    /// </summary>
    public static IReadOnlySet<string> OwnAddresses(string? json) => Addresses(json, false);

    /// <summary>
    /// Null, empty, non-object or unparsable JSON gives an empty set.
    /// </summary>
    private static IReadOnlySet<string> Addresses(string? json, bool peers)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(json)) return found;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return found;
            IEnumerable<JsonElement> nodes = Array.Empty<JsonElement>();
            if (peers && root.TryGetProperty("Peer", out var peer) && peer.ValueKind == JsonValueKind.Object)
            {
                // Only peers whose Online field is the literal true count.
                nodes = peer.EnumerateObject()
                    .Select(p => p.Value)
                    .Where(p => p.ValueKind == JsonValueKind.Object
                        && p.TryGetProperty("Online", out var online)
                        && online.ValueKind == JsonValueKind.True);
            }
            else if (!peers && root.TryGetProperty("Self", out var self) && self.ValueKind == JsonValueKind.Object)
            {
                nodes = [self];
            }
            foreach (var node in nodes)
            {
                // Nodes without an address array are skipped, and so are non-string entries.
                if (!node.TryGetProperty("TailscaleIPs", out var ips) || ips.ValueKind != JsonValueKind.Array) continue;
                foreach (var ip in ips.EnumerateArray())
                {
                    if (ip.ValueKind == JsonValueKind.String) found.Add(ip.GetString()!);
                }
            }
        }
        catch (JsonException)
        {
        }
        return found;
    }

    /// <summary>
    /// Steps that are not Done are reset to Waiting and their messages cleared, so a step that
    /// failed last time runs again. Reset keeps Deleted, which the firewall and machine steps still
    /// read. tell receives a copy of the list after each change.
    /// </summary>
    public static async Task<IReadOnlyList<Step>> RunAsync(IReadOnlyList<Step> given, IReadOnlyList<BuildRecord> builds,
        IReadOnlyList<BuildRecord> rivals, IWork work, Action<IReadOnlyList<Step>>? tell = null,
        CancellationToken cancel = default)
    {
        var steps = given
            .Select(s => s.State == StepState.Done ? s : s with { State = StepState.Waiting, Says = null, FailedTitle = null })
            .ToList();
        for (var i = 0; i < steps.Count; i++)
        {
            if (steps[i].State == StepState.Done) continue;
            // A step starts only while nothing is cancelled and every earlier step is Done.
            if (cancel.IsCancellationRequested || !steps.Take(i).All(s => s.State == StepState.Done)) break;
            steps[i] = steps[i] with { State = StepState.Now };
            tell?.Invoke(steps.ToList());
            // Cancellation checked again after tell: the step goes back to Waiting instead of
            // Failed.
            if (cancel.IsCancellationRequested)
            {
                steps[i] = steps[i] with { State = StepState.Waiting };
                break;
            }
            try
            {
                switch (steps[i].Kind)
                {
                    case StepKind.ServerStep serverStep:
                    {
                        var server = serverStep.Server;
                        // Set to 1 by the accepted callback. Interlocked and Volatile are used
                        // because the callback may run on another thread.
                        var taken = 0;
                        try
                        {
                            // The deletion is noted as soon as the provider accepts it, so it is
                            // remembered even if waiting for completion then fails.
                            var deletion = await work.DeleteServerAsync(server, () =>
                            {
                                Interlocked.Exchange(ref taken, 1);
                                work.NoteDeleted(server.Provider, server.ServerId);
                            }, cancel).ConfigureAwait(false);
                            if (deletion.Deleted)
                            {
                                steps[i] = steps[i] with { Deleted = true };
                                work.NoteDeleted(server.Provider, server.ServerId);
                            }
                            else if (server.Build is { } build && !work.DeletedBefore(server.Provider, server.ServerId))
                            {
                                var (pc, pcName) = await work.ThisPcAsync(cancel).ConfigureAwait(false);
                                IReadOnlyList<FleetDevice>? devices = null;
                                try
                                {
                                    devices = await work.DevicesAsync(cancel).ConfigureAwait(false);
                                }
                                catch (Exception e) when (e is not OperationCanceledException)
                                {
                                }
                                var running = devices != null
                                    && IsAlive(build, devices, await work.OnlineAsync(cancel).ConfigureAwait(false), pc, pcName, rivals);
                                if (running)
                                    throw deletion.NotThere ?? new CloudException(CloudFailure.NotUnderstood, server.Provider, null, null, null, null);
                            }
                        }
                        catch (Exception e) when (e is not Stop)
                        {
                            // The note made on acceptance is withdrawn when a later cloud error is
                            // anything but Unreachable. On Unreachable it stays.
                            if (Volatile.Read(ref taken) == 1 && e is CloudException { Failure: not CloudFailure.Unreachable })
                                work.ForgetDeleted(server.Provider, server.ServerId);
                            throw new Stop(server.Name + " is not deleted",
                                Words.Sentence(Words.Says(e, server.Provider)) + " " + Words.StillCosts);
                        }
                        break;
                    }
                    case StepKind.Firewalls firewalls:
                    {
                        var provider = firewalls.Provider;
                        // Servers at this provider marked Deleted in this run or an earlier one.
                        // If there are none, the step does nothing and becomes Done.
                        var deleted = steps
                            .Where(s => s is { Deleted: true, Kind: StepKind.ServerStep step } && step.Server.Provider == provider)
                            .Select(s => ((StepKind.ServerStep)s.Kind).Server)
                            .ToList();
                        var ids = deleted.Select(s => s.ServerId).ToHashSet(StringComparer.Ordinal);
                        Stop? failed = null;
                        // One call per distinct server name. Every name is tried, and only the
                        // first failure is kept.
                        foreach (var name in deleted.Select(s => s.Name).Distinct())
                        {
                            try
                            {
                                await work.DeleteFirewallsAsync(provider, name, ids, cancel).ConfigureAwait(false);
                            }
                            catch (Exception e) when (e is not OperationCanceledException)
                            {
                                failed ??= new Stop(
                                    firewalls.Servers.Count == 1 ? "The firewall is not deleted" : "The firewalls are not deleted",
                                    Words.Says(e, provider));
                            }
                        }
                        // The key is deleted only after at least one server is gone, and never for
                        // Akamai, matching the wording in Words.Firewalls.
                        if (provider != CloudProvider.Akamai && deleted.Count > 0)
                        {
                            try
                            {
                                await work.DeleteKeyAsync(provider, cancel).ConfigureAwait(false);
                            }
                            catch (Exception e) when (e is not OperationCanceledException)
                            {
                                failed ??= new Stop("The SSH key is not deleted", Words.Says(e, provider));
                            }
                        }
                        // Thrown only after every firewall and key call has been tried.
                        if (failed != null) throw failed;
                        break;
                    }
                    case StepKind.MachinesStep:
                    {
                        // Gives the error message a name if fetching devices fails before the loop
                        // starts.
                        var name = builds.FirstOrDefault()?.Name ?? "";
                        try
                        {
                            var devices = await work.DevicesAsync(cancel).ConfigureAwait(false);
                            var (pc, pcName) = await work.ThisPcAsync(cancel).ConfigureAwait(false);
                            var online = await work.OnlineAsync(cancel).ConfigureAwait(false);
                            // Holds Server.Id values (provider|serverId) so they can be compared
                            // with the key built below.
                            var deletedServers = steps
                                .Where(s => s is { Deleted: true, Kind: StepKind.ServerStep })
                                .Select(s => ((StepKind.ServerStep)s.Kind).Server.Id)
                                .ToHashSet(StringComparer.Ordinal);
                            var removed = new HashSet<string>(StringComparer.Ordinal);
                            foreach (var build in builds)
                            {
                                name = build.Name;
                                var device = Device(build, devices, pc, pcName, rivals);
                                // Skipped when the build has no single matched machine, or its
                                // machine was already removed for an earlier build.
                                if (device is null || !removed.Add(device.Id)) continue;
                                var serverId = build.ServerId ?? "";
                                var provider = CloudProviders.FromRaw(build.Provider);
                                var serverGone = provider is { } at
                                    && deletedServers.Contains(CloudProviders.Raw(at) + "|" + serverId);
                                // A machine whose server was neither deleted in this run nor noted
                                // earlier is kept while it may run, and the step stops. With
                                // unknown online status that always holds.
                                if (!serverGone && MayRun(device, online)
                                    && !(provider is { } before && work.DeletedBefore(before, serverId)))
                                    throw new Stop(name + " is not deleted", Words.StillCosts);
                                await work.DeleteDeviceAsync(device.Id, cancel).ConfigureAwait(false);
                            }
                        }
                        catch (Exception e) when (e is not Stop && e is not OperationCanceledException)
                        {
                            throw new Stop(name + " is not removed", Words.Says(e));
                        }
                        break;
                    }
                    default:
                    {
                        // True when a Done step deleted a hub server that has a build record.
                        var hubDeleted = steps.Any(s => s is
                        {
                            State: StepState.Done,
                            Deleted: true,
                            Kind: StepKind.ServerStep { Server: { Use: CloudServerUse.Hub, Build: not null } }
                        });
                        await work.ClearAppAsync(hubDeleted, cancel).ConfigureAwait(false);
                        break;
                    }
                }
                steps[i] = steps[i] with { State = StepState.Done };
            }
            catch (Exception e)
            {
                // Any exception marks the step Failed and returns at once, so later steps stay
                // Waiting. A Stop supplies its own title and text.
                var stop = e as Stop;
                steps[i] = steps[i] with
                {
                    State = StepState.Failed,
                    Says = stop?.Says ?? Words.Says(e),
                    FailedTitle = stop?.Title,
                };
                tell?.Invoke(steps.ToList());
                return steps;
            }
            tell?.Invoke(steps.ToList());
        }
        // Reached when every step is Done or the loop broke on cancellation.
        return steps;
    }

    public static string HubText(string address) => $"http://{address}:{HubPort}/";

    /// <summary>
    /// Gives null unless ClaimCode accepts the address as private.
    /// </summary>
    public static string? HubAddress(string address) =>
        ClaimCode.IsPrivateAddress(address) ? HubText(address) : null;

    /// <summary>
    /// True only when every condition holds at once.
    /// </summary>
    public static bool Offers(bool givesManagerItsServer, bool runs, bool asksHub, int otherAgents, int serversWithAnAgent) =>
        givesManagerItsServer && !runs && !asksHub && otherAgents == 0 && serversWithAnAgent == 0;

    public static readonly TimeSpan DeviceSlack = TimeSpan.FromMinutes(5);
    /// <summary>
    /// With DeviceSlack this lets a machine appear up to 1 h 5 min after its server was made.
    /// </summary>
    public static readonly TimeSpan DeviceWindow = TimeSpan.FromHours(1) + DeviceSlack;

    public sealed record Server(CloudProvider Provider, string ServerId, string Name, CloudServerUse Use,
        string? Type = null, decimal? MonthlyPrice = null, string? Currency = null, BuildRecord? Build = null)
    {
        /// <summary>
        /// Same provider|id form used for de-duplication and for matching deleted servers.
        /// </summary>
        public string Id => CloudProviders.Raw(Provider) + "|" + ServerId;
    }

    public sealed record Proven(IReadOnlyList<Server> Servers, IReadOnlyList<BuildRecord> Gone, IReadOnlyList<BuildRecord> Rivals)
    {
        /// <summary>
        /// Gives builds of listed servers first, then builds whose servers are gone. Plan.Of
        /// filters these further.
        /// </summary>
        public IReadOnlyList<BuildRecord> Builds =>
            Servers.Where(s => s.Build is not null).Select(s => s.Build!).Concat(Gone).ToList();
    }

    public sealed record Section(string Id, string Title, IReadOnlyList<Row> Rows);

    /// <summary>
    /// Row ids are a Server.Id, provider|firewalls, "machines" or "app".
    /// </summary>
    public sealed record Row(string Id, string Title, string Symbol, string Detail);

    public sealed record Plan(string Hub, IReadOnlyList<Server> Servers, IReadOnlyList<BuildRecord> Builds,
        IReadOnlyList<BuildRecord> Rivals, IReadOnlyList<string> Machines)
    {
        /// <summary>
        /// When devices is null, every build is kept. Otherwise only builds with exactly one
        /// matched machine remain. Machine names are kept once each, in first-seen order, compared
        /// case-sensitively.
        /// </summary>
        public static Plan Of(string hub, Proven proven, IReadOnlyList<FleetDevice>? devices,
            IReadOnlySet<string>? thisPc = null, string? thisPcName = null)
        {
            var builds = new List<BuildRecord>();
            var machines = new List<string>();
            foreach (var build in proven.Builds)
            {
                if (devices != null && Device(build, devices, thisPc, thisPcName, proven.Rivals) is null) continue;
                builds.Add(build);
                if (!machines.Contains(build.Name)) machines.Add(build.Name);
            }
            return new Plan(hub, proven.Servers, builds, proven.Rivals, machines);
        }

        /// <summary>
        /// Providers appear in the order of their first server.
        /// </summary>
        public IReadOnlyList<CloudProvider> Providers => Servers.Select(s => s.Provider).Distinct().ToList();

        public IReadOnlyList<Server> ServersAt(CloudProvider provider) =>
            Servers.Where(s => s.Provider == provider).ToList();

        /// <summary>
        /// Gives one section per provider, holding its server rows plus one firewall row. The
        /// Tailscale section appears only when there are machines, and the app section always comes
        /// last.
        /// </summary>
        public IReadOnlyList<Section> Sections(CultureInfo? culture = null)
        {
            var sections = Providers.Select(provider =>
            {
                var servers = ServersAt(provider);
                var rows = new List<Row>();
                rows.AddRange(servers.Select(s => new Row(s.Id, s.Name, "server", Words.Detail(s, culture))));
                rows.Add(new Row(CloudProviders.Raw(provider) + "|firewalls", Words.Firewalls(servers.Count, provider),
                    "shield", Words.MadeFor(servers.Count, provider)));
                return new Section(CloudProviders.Raw(provider), Words.DeletedAt(provider), [.. rows]);
            }).ToList();
            if (Machines.Count > 0)
            {
                sections.Add(new Section("tailscale", "Removed from your Tailscale network",
                    [new Row("machines", Words.MachinesOf(Machines), "network", "This PC and your other devices stay in the network.")]));
            }
            sections.Add(new Section("app", "Removed from the Valberix app",
                [new Row("app", "What the app keeps of this fleet", "tray", "Its address, its keys and its copies. Nothing else on this PC changes.")]));
            return sections;
        }

        /// <summary>
        /// Server steps come first, then one firewall step per provider, then machines if any, then
        /// the app step. Ids are list positions, and RunAsync relies on this order.
        /// </summary>
        public IReadOnlyList<Step> Steps()
        {
            var kinds = new List<StepKind>();
            kinds.AddRange(Servers.Select(s => new StepKind.ServerStep(s)));
            kinds.AddRange(Providers.Select(p => new StepKind.Firewalls(p, ServersAt(p))));
            if (Machines.Count > 0) kinds.Add(new StepKind.MachinesStep(Machines.Count));
            kinds.Add(new StepKind.App());
            return kinds.Select((kind, i) => new Step(i, kind)).ToList();
        }
    }

    public static class Words
    {
        public const string Start = "Start again";
        public const string Starting = "Starting again";
        public const string Press = "Delete and start again";
        public const string StillCosts = "The server is still there and still costs money.";

        public static string DeletedAt(CloudProvider provider) => "Deleted at " + CloudProviders.Name(provider);

        /// <summary>
        /// Example: a hub server at Hetzner of type "ab1" with a price and currency reads "Your
        /// fleet's server · AB1 · " followed by the monthly text. Price is left out when the
        /// currency is empty.
        /// </summary>
        public static string Detail(Server server, CultureInfo? culture = null)
        {
            var parts = new List<string> { server.Use == CloudServerUse.Hub ? "Your fleet's server" : "The manager's server" };
            if (server.Type is { Length: > 0 } type)
                parts.Add(server.Provider == CloudProvider.Hetzner ? type.ToUpperInvariant() : type);
            if (server.MonthlyPrice is { } price && server.Currency is { Length: > 0 } currency)
                parts.Add(Monthly(price, currency, culture));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Formats through CloudOffer.Monthly. Only the price and currency given here vary.
        /// </summary>
        public static string Monthly(decimal price, string currency, CultureInfo? culture = null) =>
            new CloudOffer(CloudProvider.Hetzner, "", "", null, null, null, price, currency, false).Monthly(culture);

        /// <summary>
        /// Example: count 3 at a provider other than Akamai gives the plural text with the count
        /// and mentions the key. Akamai texts never mention a key.
        /// </summary>
        public static string Firewalls(int count, CloudProvider provider) =>
            (count == 1, provider == CloudProvider.Akamai) switch
            {
                (true, false) => "Its firewall and Valberix's SSH key",
                (false, false) => $"Their {count} firewalls and Valberix's SSH key",
                (true, true) => "Its firewall",
                _ => $"Their {count} firewalls",
            };

        public static string MadeFor(int count, CloudProvider provider)
        {
            // Counts of 0 also take the plural text.
            if (count != 1) return "Valberix made them for these servers.";
            return provider == CloudProvider.Akamai
                ? "Valberix made it for this server."
                : "Valberix made them for this server.";
        }

        /// <summary>
        /// Example: ["a","b","c"] gives "The machines a, b and c". An empty list gives "The machine
        /// " with no name.
        /// </summary>
        public static string MachinesOf(IReadOnlyList<string> names)
        {
            if (names.Count <= 1) return "The machine " + names.FirstOrDefault();
            return "The machines " + string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }

        /// <summary>
        /// Uses the same singular, plural and Akamai split as Firewalls, so each step title matches
        /// its section row.
        /// </summary>
        public static string Title(StepKind kind) => kind switch
        {
            StepKind.ServerStep step =>
                "Delete " + step.Server.Name + " at " + CloudProviders.Name(step.Server.Provider),
            StepKind.Firewalls firewalls => (firewalls.Servers.Count == 1, firewalls.Provider == CloudProvider.Akamai) switch
            {
                (true, false) => "Delete its firewall and SSH key at " + CloudProviders.Name(firewalls.Provider),
                (false, false) => "Delete their firewalls and SSH key at " + CloudProviders.Name(firewalls.Provider),
                (true, true) => "Delete its firewall at " + CloudProviders.Name(firewalls.Provider),
                _ => "Delete their firewalls at " + CloudProviders.Name(firewalls.Provider),
            },
            StepKind.MachinesStep machines => machines.Count switch
            {
                1 => "Remove the machine from Tailscale",
                2 => "Remove both machines from Tailscale",
                _ => $"Remove the {machines.Count} machines from Tailscale",
            },
            _ => "Clear what the app keeps of this fleet",
        };

        /// <summary>
        /// Any state not listed reads "Failed".
        /// </summary>
        public static string Word(StepState state) => state switch
        {
            StepState.Waiting => "Waiting",
            StepState.Now => "Now",
            StepState.Done => "Done",
            _ => "Failed",
        };

        /// <summary>
        /// A refused or read-only token is named as refused. Other cloud and fleet-key errors show
        /// their own message. Anything else reads as the provider being unreachable, or the fleet
        /// key's unreachable text when no provider is given.
        /// </summary>
        public static string Says(Exception error, CloudProvider? provider = null) => error switch
        {
            CloudException { Failure: CloudFailure.TokenNotAccepted or CloudFailure.ReadOnlyToken } cloud =>
                CloudProviders.Name(cloud.Provider) + " refused the token.",
            CloudException cloud => cloud.Message,
            FleetKeyException key => key.Message,
            _ => provider is { } at
                ? CloudException.Words(CloudFailure.Unreachable, at, null, Array.Empty<string>(), null, null)
                : new FleetKeyException(FleetKeyFailure.Unreachable, null).Message,
        };

        /// <summary>
        /// Example: "Gone" gives "Gone.", "Gone?" stays as it is, and whitespace gives "".
        /// </summary>
        public static string Sentence(string words)
        {
            var trimmed = words.Trim();
            return trimmed.Length != 0 && !".!?".Contains(trimmed[^1]) ? trimmed + "." : trimmed;
        }
    }

    /// <summary>
    /// RunAsync's default branch handles App and any other kind.
    /// </summary>
    public abstract record StepKind
    {
        public sealed record ServerStep(Server Server) : StepKind;

        public sealed record Firewalls(CloudProvider Provider, IReadOnlyList<Server> Servers) : StepKind;

        public sealed record MachinesStep(int Count) : StepKind;

        public sealed record App : StepKind;
    }

    /// <summary>
    /// Deleted is set only on server steps and survives resets in RunAsync.
    /// </summary>
    public sealed record Step(int Id, StepKind Kind, StepState State = StepState.Waiting, string? Says = null,
        string? FailedTitle = null, bool Deleted = false)
    {
        public string Title => Words.Title(Kind);
    }

    /// <summary>
    /// Lets RunAsync carry a failure title past its wrapping catches to the outer catch.
    /// </summary>
    private sealed class Stop : Exception
    {
        public Stop(string title, string says) : base(says)
        {
            Title = title;
            Says = says;
        }

        public string Title { get; }

        public string Says { get; }
    }

    public interface IWork
    {
        /// <summary>
        /// accepted is called once the provider has taken the delete request, possibly before the
        /// returned task completes.
        /// </summary>
        Task<CloudDeletion> DeleteServerAsync(Server server, Action accepted, CancellationToken cancel);
        Task DeleteFirewallsAsync(CloudProvider provider, string name, IReadOnlySet<string> deleted, CancellationToken cancel);
        Task DeleteKeyAsync(CloudProvider provider, CancellationToken cancel);
        Task<IReadOnlyList<FleetDevice>> DevicesAsync(CancellationToken cancel);
        Task DeleteDeviceAsync(string id, CancellationToken cancel);
        Task<(IReadOnlySet<string>, string)> ThisPcAsync(CancellationToken cancel);
        Task<IReadOnlySet<string>> OnlineAsync(CancellationToken cancel);
        /// <summary>
        /// NoteDeleted, ForgetDeleted and DeletedBefore share one memory keyed by provider and
        /// server id, which lets later runs trust deletions accepted earlier.
        /// </summary>
        void NoteDeleted(CloudProvider provider, string id);
        void ForgetDeleted(CloudProvider provider, string id);
        bool DeletedBefore(CloudProvider provider, string id);
        /// <summary>
        /// The flag says whether a hub server with a build record was deleted.
        /// </summary>
        Task ClearAppAsync(bool hubServerDeleted, CancellationToken cancel);
    }

    /// <summary>
    /// A step moves from Waiting to Now, then to Done or Failed. RunAsync puts Now back to Waiting
    /// when cancelled before work starts.
    /// </summary>
    public enum StepState
    {
        Waiting = 0,
        Now = 1,
        Done = 2,
        Failed = 3,
    }
}
