/*
 * Creates, finds and lists Vultr instances through its REST API as one provider under the shared
 * CloudServers flow. CreateAsync first resolves an SSH key id, reusing a listed key that matches,
 * then an Ubuntu x64 image id and the cheapest plan available in a nearby region. Only after that
 * does it make a firewall group, post the instance attached to it, and poll until the instance has
 * a public IPv4 address. The firewall and server ids are written onto Made as soon as each exists,
 * and MadeBehindAsync and UndoAsync work from those ids. The listing methods read instances,
 * regions, firewall groups and keys, asking for up to 500 per request.
 */
namespace Valberix.Setup.Cloud;

using System.Text;
using System.Text.Json.Nodes;
using Valberix.Setup.Network;

/// <summary>Vultr: the instance API and an Ubuntu image from the provider's list. A requested
/// cell is verified against the live availability of each place.</summary>
internal sealed class Vultr(HttpMessageHandler handler, Valberix.Core.ISecretBox box,
    TimeSpan? zone, Func<TimeSpan, CancellationToken, Task> pause, Action<Func<Task>> follow)
    : CloudServers(CloudProvider.Vultr, handler, box, zone, pause, follow)
{
    /// <summary>
    /// Vultr needs no read check, so this finishes at once without calling the API.
    /// </summary>
    private protected override Task ReadCheckAsync(CloudCall call, CancellationToken cancel) =>
        Task.CompletedTask;

    private protected override async Task<CloudServer> CreateAsync(Made made, CloudOrder order,
        SshPublicKey key, string userData, CloudCall call, CancellationToken cancel)
    {
        // The key, the image and the offer are all resolved before anything is created, so a
        // missing image or offer throws while no firewall or instance exists yet.
        string keyId = await KeyAsync(key, call, cancel).ConfigureAwait(false);
        long system = await SystemAsync(call, cancel).ConfigureAwait(false);
        CloudOffer requested = order.Offer;
        var offers = await OffersAsync(order.Use, call, cancel).ConfigureAwait(false);
        // OffersAsync returns offers cheapest first, and the first one that Only keeps is used;
        // when none are left, the exception from None is thrown.
        Offer chosen = Only(requested, offers).FirstOrDefault()
            ?? throw None(order.Offer);
        JsonObject firewall = await call.SendAsync("POST", "firewalls", null, new JsonObject
        {
            ["description"] = made.FirewallName,
        }, cancel).ConfigureAwait(false);
        // The id is read from firewall_group.id in the reply, and an empty or missing id is
        // treated as a reply that was not understood.
        string? firewallId = Json.String(Json.At(Json.At(firewall, "firewall_group"), "id"));
        if (string.IsNullOrEmpty(firewallId)) throw new CloudException(CloudFailure.NotUnderstood, Provider, null, null, null, null);
        // This is stored before the try, so the catch path that calls UndoAsync can already see
        // the firewall that now exists.
        made.Firewall = firewallId;
        try
        {
            // User data is sent as base64 of its UTF-8 bytes, and the key id goes in a one-element
            // array.
            JsonObject body = new()
            {
                ["activation_email"] = false,
                ["backups"] = "disabled",
                ["enable_ipv6"] = true,
                ["firewall_group_id"] = firewallId,
                ["hostname"] = made.Name,
                ["label"] = made.Name,
                ["os_id"] = system,
                ["plan"] = chosen.Type,
                ["region"] = chosen.Location,
                ["sshkey_id"] = new JsonArray(keyId),
                ["tags"] = new JsonArray(Tag(order.Use)),
                ["user_data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(userData)),
            };
            CloudAnswer answer = await CreateCallAsync("instances", body, made, call, cancel)
                .ConfigureAwait(false);
            if (!answer.Ok) throw await FailedAsync(answer, made, call).ConfigureAwait(false);
            string? id = Json.String(Json.At(Json.At(answer.Object, "instance"), "id"));
            if (string.IsNullOrEmpty(id)) throw await UnreadAsync(made, call).ConfigureAwait(false);
            // This is recorded before waiting, so a timeout in WaitAsync still leaves the instance
            // id on Made for UndoAsync.
            made.Server = id;
            string address = await WaitAsync(id, call, cancel).ConfigureAwait(false);
            return new CloudServer(CloudProvider.Vultr, id, made.Name, address,
                chosen.Type, chosen.Location, chosen.Price, chosen.Currency, firewallId);
        }
        catch (Exception first)
        {
            // Every failure after the firewall exists, including the NotReady from WaitAsync, goes
            // through UndoAsync with the original exception, and whatever that returns is thrown.
            throw await UndoAsync(made, first, call).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the ids of instances that carry both the made name as label and the recorded
    /// firewall id. With no firewall recorded the result is empty, because an instance is only
    /// posted after its firewall.
    /// </summary>
    private protected override async Task<IReadOnlyList<string>> MadeBehindAsync(Made made,
        CloudCall call, CancellationToken cancel)
    {
        string? firewall = made.Firewall;
        if (firewall is null) return [];
        JsonObject listed = await call.SendAsync("GET", "instances",
                [("label", made.Name), ("per_page", "500")], null, cancel)
            .ConfigureAwait(false);
        return (AllObjects(Json.At(listed, "instances")) ?? [])
            .Where(i => Json.String(Json.At(i, "firewall_group_id")) == firewall &&
                Json.String(Json.At(i, "label")) == made.Name)
            .Select(i => Json.String(Json.At(i, "id"))).OfType<string>().ToList();
    }

    /// <summary>
    /// A reply that succeeds but has no ssh_key.id throws NotUnderstood, and a failed reply throws
    /// call.Failure.
    /// </summary>
    private async Task<string> KeyAsync(SshPublicKey key, CloudCall call, CancellationToken cancel)
    {
        string? found = await FoundAsync(key, call, cancel).ConfigureAwait(false);
        if (found is not null) return found;
        CloudAnswer answer = await call.AnswerAsync("POST", "ssh-keys", null, new JsonObject
        {
            ["name"] = key.Name,
            ["ssh_key"] = key.Line,
        }, cancel).ConfigureAwait(false);
        if (answer.Ok)
        {
            string? id = Json.String(Json.At(Json.At(answer.Object, "ssh_key"), "id"));
            if (id is not null) return id;
        }
        throw answer.Ok ? new CloudException(CloudFailure.NotUnderstood, Provider, null, null, null, null) : call.Failure(answer);
    }

    /// <summary>
    /// Returns the id of the first listed key whose ssh_key text key.Same accepts, or null when
    /// none of the first 500 keys match.
    /// </summary>
    private static async Task<string?> FoundAsync(SshPublicKey key, CloudCall call, CancellationToken cancel) =>
        (AllObjects(Json.At(await call.SendAsync("GET", "ssh-keys",
            [("per_page", "500")], null, cancel).ConfigureAwait(false), "ssh_keys")) ?? [])
            .Where(k => key.Same(Json.String(Json.At(k, "ssh_key"))))
            .Select(k => Json.String(Json.At(k, "id"))).FirstOrDefault();

    /// <summary>
    /// Picks the first os entry with family ubuntu, arch x64 and a name that starts with the
    /// provider's image string plus a space. For example, with an image string "A", the name "A
    /// x64" matches but "AB x64" does not. No match throws NotUnderstood.
    /// </summary>
    private async Task<long> SystemAsync(CloudCall call, CancellationToken cancel)
    {
        JsonObject listed = await call.SendAsync("GET", "os",
            [("per_page", "500")], null, cancel).ConfigureAwait(false);
        long? id = Json.Long(Json.At((AllObjects(Json.At(listed, "os")) ?? [])
            .FirstOrDefault(s => Json.String(Json.At(s, "family")) == "ubuntu" &&
                Json.String(Json.At(s, "arch")) == "x64" &&
                (Json.String(Json.At(s, "name"))?.StartsWith(CloudProviders.Image(Provider) + " ",
                    StringComparison.Ordinal) ?? false)), "id"));
        if (id is null) throw new CloudException(CloudFailure.NotUnderstood, Provider, null, null, null, null);
        return id.Value;
    }

    private protected override async Task<List<Offer>> OffersAsync(CloudServerUse use,
        CloudCall call, CancellationToken cancel)
    {
        JsonObject listed = await call.SendAsync("GET", "plans",
            [("per_page", "500")], null, cancel).ConfigureAwait(false);
        var plans = (AllObjects(Json.At(listed, "plans")) ?? [])
            .Where(p => Fits(p, use)).ToList();
        // When no plan fits, no region availability is asked for.
        if (plans.Count == 0) return [];
        // The cells of every asked place, each with whether a cell is available, in the order
        // the provider was asked for and then the plan order, so that a tie is settled the same
        // way on every run.
        var offers = new List<(Offer Offer, int Place, int Rank)>();
        // Makes one availability call per near place, and the place index becomes the second sort
        // key.
        IReadOnlyList<string> near = CloudProviders.Near(Provider, Zone);
        for (int place = 0; place < near.Count; place++)
        {
            string location = near[place];
            JsonObject answer = await call.SendAsync("GET",
                "regions/" + location + "/availability", null, null, cancel).ConfigureAwait(false);
            // A reply without available_plans gives an empty set, so that place adds no offers.
            HashSet<string> available = Json.AllStrings(Json.At(answer, "available_plans")) is { } list
                ? [.. list] : [];
            for (int rank = 0; rank < plans.Count; rank++)
            {
                JsonObject plan = plans[rank];
                string? id = Json.String(Json.At(plan, "id"));
                if (id is null || !available.Contains(id)) continue;
                // A plan is kept only if the region lists it as available and the plan also lists
                // the region among its own locations.
                if (!(Json.AllStrings(Json.At(plan, "locations")) ?? []).Contains(location)) continue;
                // A cell the account has no price for is not an offer, so it is left out rather
                // than guessed.
                if (Monthly(plan, location) is not { } price) continue;
                // The price is always in USD. Memory is ram divided by 1024, so 2048 becomes 2.
                offers.Add((new Offer(id, location, price, "USD",
                    Json.Int(Json.At(plan, "vcpu_count")),
                    Json.Double(Json.At(plan, "ram")) / 1024,
                    Json.Int(Json.At(plan, "disk")), false), place, rank));
            }
        }
        // Offers are sorted by price, then place, then plan rank. For example, two offers at 5.00
        // in places 1 and 0 put place 0 first, and within one place the lower rank wins.
        return [.. offers.OrderBy(o => o.Offer.Price).ThenBy(o => o.Place).ThenBy(o => o.Rank).Select(o => o.Offer)];
    }

    private static bool Fits(JsonObject plan, CloudServerUse use)
    {
        string? id = Json.String(Json.At(plan, "id"));
        // Plans whose id ends in -v6 are never offered.
        if (id is null || id.EndsWith("-v6", StringComparison.Ordinal)) return false;
        string? kind = Json.String(Json.At(plan, "type"));
        if (kind is not ("vc2" or "vhf" or "vhp" or "voc")) return false;
        // Only an explicit false rejects the plan; a missing deploy_ondemand passes.
        if (Json.Bool(Json.At(plan, "deploy_ondemand")) is false) return false;
        // The plan also needs ram of at least Need(use), a disk of at least 20 and a monthly_cost
        // above zero; a missing value rejects it.
        return Json.Int(Json.At(plan, "ram")) is { } memory && memory >= Need(use) &&
            Json.Int(Json.At(plan, "disk")) is { } disk && disk >= 20 &&
            Json.Double(Json.At(plan, "monthly_cost")) is { } cost && cost > 0;
    }

    // The place's own price is used when the plan carries one, else the plan's general price.
    private static decimal? Monthly(JsonObject plan, string location) =>
        Price(Json.At(Json.At(Json.At(plan, "location_cost"), location), "monthly_cost")) ??
            Price(Json.At(plan, "monthly_cost"));

    private async Task<string> WaitAsync(string id, CloudCall call, CancellationToken cancel)
    {
        // Makes up to 100 reads, pausing WaitStep after each miss, including after the last one
        // before throwing NotReady.
        for (int read = 0; read < 100; read++)
        {
            JsonObject answer = await CloudServers.ReadAsync("instances/" + id, call, cancel).ConfigureAwait(false);
            JsonNode? instance = Json.At(answer, "instance");
            if (Json.String(Json.At(instance, "status")) == "active" &&
                Json.String(Json.At(instance, "main_ip")) is { } address && CloudServers.IsIpv4(address) &&
                address != "0.0.0.0") return address;
            await Pause(CloudServers.WaitStep, cancel).ConfigureAwait(false);
        }
        throw new CloudException(CloudFailure.NotReady, Provider, null, null, null, null);
    }

    private protected override async Task<IReadOnlyList<CloudExisting>> ListAsync(CloudCall call, CancellationToken cancel)
    {
        JsonObject listed = await call.SendAsync("GET", "instances",
            [("per_page", "500")], null, cancel).ConfigureAwait(false);
        // Region cities are optional: a CloudException while listing regions leaves the map empty,
        // and region ids are then shown as they are.
        Dictionary<string, string> cities = new(StringComparer.Ordinal);
        try
        {
            JsonObject regions = await call.SendAsync("GET", "regions",
                [("per_page", "500")], null, cancel).ConfigureAwait(false);
            foreach (JsonObject region in AllObjects(Json.At(regions, "regions")) ?? [])
                if (Json.String(Json.At(region, "id")) is { } id &&
                    Json.String(Json.At(region, "city")) is { } city) cities.TryAdd(id, city);
        }
        catch (CloudException)
        {
        }
        var servers = new List<CloudExisting>();
        foreach (JsonObject server in AllObjects(Json.At(listed, "instances")) ?? [])
        {
            if (Json.String(Json.At(server, "id")) is not { } id) continue;
            // Instances missing an id or label are skipped.
            if (Json.String(Json.At(server, "label")) is not { } name) continue; // this provider's own name
            // The os text is split on spaces; the first word, lowercased, is the name and the
            // second word is the version, so "Ubuntu 24.04 LTS" gives "ubuntu" and "24.04".
            string[] os = (Json.String(Json.At(server, "os")) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string? region = Json.String(Json.At(server, "region"));
            string? address = Json.String(Json.At(server, "main_ip"));
            // A server counts as running only when status is active and power_status is running;
            // an address that is not usable IPv4 becomes null.
            servers.Add(new CloudExisting(
                id,
                name,
                address is not null && IsIpv4(address) && address != "0.0.0.0" ? address : null,
                Json.String(Json.At(server, "plan")) ?? "",
                Json.Int(Json.At(server, "ram")),
                os.FirstOrDefault()?.ToLowerInvariant(),
                os.Length > 1 ? os[1] : null,
                region is null ? null : cities.GetValueOrDefault(region, region),
                Json.String(Json.At(server, "status")) == "active" &&
                    Json.String(Json.At(server, "power_status")) == "running",
                null,
                MadeFor(Json.AllStrings(Json.At(server, "tags")))));
        }
        return servers;
    }

    /// <summary>
    /// Keeps groups whose description IsFirewallName accepts for the name. A missing instance_count
    /// is not equal to 0, so such a group counts as in use.
    /// </summary>
    private protected override async Task<IReadOnlyList<CloudFirewall>> FirewallListAsync(string name,
        CloudCall call, CancellationToken cancel) =>
        [.. (AllObjects(Json.At(await call.SendAsync("GET", "firewalls",
                    [("per_page", "500")], null, cancel)
                .ConfigureAwait(false), "firewall_groups")) ?? [])
            .Where(g => Json.String(Json.At(g, "description")) is { } description &&
                IsFirewallName(description, name, CloudProvider.Vultr) && Json.String(Json.At(g, "id")) is not null)
            .Select(g => new CloudFirewall(Json.String(Json.At(g, "id"))!, [],
                Json.Int(Json.At(g, "instance_count")) != 0))
        ];

    /// <summary>
    /// A path is returned only when a matching key is found and its id passes IsId.
    /// </summary>
    private protected override async Task<string?> KeyPathAsync(SshPublicKey key, CloudCall call,
        CancellationToken cancel) =>
        await FoundAsync(key, call, cancel).ConfigureAwait(false) is { } id && IsId(id)
            ? "ssh-keys/" + id : null;
}
