/*
 * Runs the Digital Ocean side of the shared CloudServers flow. It checks the account, finds or
 * uploads the SSH key, and turns the sizes listing into ranked offers. It then creates a droplet
 * from the first offer not refused as unavailable, attaches a new outbound-only firewall to it,
 * and polls until a public IPv4 address shows. CreateAsync stores the droplet id and then the
 * firewall id on the Made record as each one appears, so the UndoAsync call in its catch can see
 * what already exists. The listing calls each read one page of at most 200 items.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Valberix.Core;
using Valberix.Setup.Network;

namespace Valberix.Setup.Cloud;

/// <summary>
/// Digital Ocean: snake_case JSON, every id a JSON number, and `price_monthly` read through Price. A droplet carries the
/// use's tag and the firewall's name as tags; the firewall is made after the droplet and attached by the droplet's id,
/// with outbound rules only. GPU sizes are left out, and prices are USD from the sizes call.
/// </summary>
internal sealed class DigitalOcean : CloudServers
{
    /// <summary>
    /// Passes every argument straight to the base class, fixing the provider as Digital Ocean.
    /// </summary>
    public DigitalOcean(HttpMessageHandler? handler, ISecretBox box, TimeSpan? zone,
        Func<TimeSpan, CancellationToken, Task>? pause, Action<Func<Task>>? follow)
        : base(CloudProvider.DigitalOcean, handler, box, zone, pause, follow)
    {
    }

    /// <summary>
    /// Only a "locked" account status stops setup. Any other status, or a missing one, lets the
    /// check pass.
    /// </summary>
    private protected override async Task ReadCheckAsync(CloudCall call, CancellationToken cancel)
    {
        var account = (await call.SendAsync("GET", "account", null, null, cancel).ConfigureAwait(false)).At("account")!;
        if (account.At("status").String() == "locked")
        {
            // A missing or blank status message falls back to the fixed text.
            var message = account.At("status_message").String()?.Trim() ?? "";
            throw new CloudException(CloudFailure.Refused, Provider,
                message.Length == 0 ? "the account is locked." : message);
        }
    }

    private protected override async Task<CloudServer> CreateAsync(Made made, CloudOrder order,
        SshPublicKey key, string userData, CloudCall call, CancellationToken cancel)
    {
        // The key is found or uploaded before the try block, so a key uploaded here is not part of
        // the undo that follows.
        var keyId = await KeyAsync(key, call, cancel).ConfigureAwait(false);
        var candidates = CloudServers.Only(order.Offer, await OffersAsync(order.Use, call, cancel).ConfigureAwait(false));
        // With no candidates this throws before the try, so there is nothing to undo.
        if (candidates.Count == 0) throw None(order.Offer);
        try
        {
            (long Id, Offer Size)? taken = null;
            // Holds the most recent "size not available" answer, used to report the failure if no
            // candidate can be created.
            CloudAnswer? refusal = null;
            foreach (var offer in candidates)
            {
                var body = new JsonObject
                {
                    ["image"] = CloudProviders.Image(Provider),
                    ["name"] = made.Name,
                    ["region"] = offer.Location,
                    ["size"] = offer.Type,
                    ["ssh_keys"] = new JsonArray((JsonNode)keyId),
                    ["tags"] = new JsonArray(CloudServers.Tag(order.Use), made.FirewallName),
                    ["user_data"] = userData,
                };
                var answer = await CreateCallAsync("droplets", body, made, call, cancel).ConfigureAwait(false);
                // Only an unavailable-size refusal moves on to the next candidate. Any other
                // failed answer ends creation at once through FailedAsync.
                if (SaysUnavailable(answer)) { refusal = answer; continue; }
                if (!answer.Ok) throw await FailedAsync(answer, made, call).ConfigureAwait(false);
                var droplet = answer.Object.At("droplet");
                // A successful answer without a readable numeric id is reported through
                // UnreadAsync rather than guessed at.
                var id = droplet.At("id").Long() ?? throw await UnreadAsync(made, call).ConfigureAwait(false);
                taken = (id, offer);
                break;
            }
            // Reaching here without a choice means every candidate was skipped as unavailable. A
            // pinned offer then surfaces as Taken, otherwise the provider's own refusal is
            // reported.
            if (taken is not { } chosen)
            {
                if (order.Offer is not null && refusal is not null && SaysUnavailable(refusal))
                    throw new CloudException(CloudFailure.Taken, Provider);
                throw refusal is not null ? call.Failure(refusal) : None(order.Offer);
            }
            // The droplet id is stored before the firewall call so that, if that call or the wait
            // fails, the undo in the catch still knows the droplet exists.
            made.Server = chosen.Id.ToString(CultureInfo.InvariantCulture);
            // The firewall is bound by the numeric droplet id and carries only the outbound rules
            // from Outbound.
            var answer_ = await call.SendAsync("POST", "firewalls", null,
                new JsonObject { ["droplet_ids"] = new JsonArray((JsonNode)chosen.Id), ["name"] = made.FirewallName, ["outbound_rules"] = Outbound() },
                cancel).ConfigureAwait(false);
            // The firewall id is read as a string. A missing or empty one throws inside the try,
            // so the droplet is undone.
            var firewallId = answer_.At("firewall").At("id").String();
            if (string.IsNullOrEmpty(firewallId)) throw new CloudException(CloudFailure.NotUnderstood, Provider);
            made.Firewall = firewallId;
            // Size, region, price and currency come from the chosen offer, not from the droplet
            // answer.
            var address = await WaitAsync(chosen.Id, call, cancel).ConfigureAwait(false);
            return new CloudServer(Provider, made.Server, made.Name, address, chosen.Size.Type, chosen.Size.Location,
                chosen.Size.Price, chosen.Size.Currency, firewallId);
        }
        catch (Exception failure) { throw await UndoAsync(made, failure, call).ConfigureAwait(false); }
    }

    /// <summary>
    /// TCP and UDP straight out, both address families, and ICMP. No inbound rules.
    /// </summary>
    private static JsonArray Outbound()
    {
        // Each call builds a fresh object because a System.Text.Json node can belong to only one
        // parent, and sharing one across the three rules would throw.
        JsonObject Everywhere() => new() { ["addresses"] = new JsonArray("0.0.0.0/0", "::/0") };
        return new JsonArray(
            new JsonObject { ["destinations"] = Everywhere(), ["ports"] = "0", ["protocol"] = "tcp" },
            new JsonObject { ["destinations"] = Everywhere(), ["ports"] = "0", ["protocol"] = "udp" },
            new JsonObject { ["destinations"] = Everywhere(), ["protocol"] = "icmp" });
    }

    /// <summary>Tag search, then checked again by name.</summary>
    private protected override async Task<IReadOnlyList<string>> MadeBehindAsync(Made made, CloudCall call, CancellationToken cancel)
    {
        // Droplets carry the firewall name as a tag, so the tag search finds candidates. The name
        // match then narrows them, and ids that cannot be read as numbers are dropped.
        var page = await call.SendAsync("GET", "droplets",
            new[] { ("tag_name", made.FirewallName), ("per_page", "200") }, null, cancel).ConfigureAwait(false);
        var ours = CloudServers.AllObjects(page.At("droplets")) ?? [];
        return ours.Where(droplet => droplet.At("name").String() == made.Name)
            .Select(droplet => droplet.At("id").Long()).OfType<long>()
            .Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList();
    }

    /// <summary>
    /// Looks the key up by fingerprint and uploads it only on a 404. An ok answer with no readable
    /// id counts as NotUnderstood.
    /// </summary>
    private async Task<long> KeyAsync(SshPublicKey key, CloudCall call, CancellationToken cancel)
    {
        var answer = await call.AnswerAsync("GET", "account/keys/" + key.Fingerprint, null, null, cancel).ConfigureAwait(false);
        if (answer.Ok && KeyId(answer) is { } found) return found;
        // Any failure other than 404 is reported as it stands, with no upload tried.
        if (answer.Status != 404)
            throw answer.Ok ? new CloudException(CloudFailure.NotUnderstood, Provider) : call.Failure(answer);
        answer = await call.AnswerAsync("POST", "account/keys",
            null, new JsonObject { ["name"] = key.Name, ["public_key"] = key.Line }, cancel).ConfigureAwait(false);
        if (answer.Ok && KeyId(answer) is { } added) return added;
        // A 422 on upload is followed by one more lookup by fingerprint, in case the key appeared
        // meanwhile. If that lookup fails, its error is swallowed and the upload's 422 is what
        // gets thrown.
        if (answer.Status == 422)
        {
            try
            {
                var raced = await call.AnswerAsync("GET", "account/keys/" + key.Fingerprint, null, null, cancel).ConfigureAwait(false);
                if (raced.Ok && KeyId(raced) is { } racedId) return racedId;
            }
            catch (CloudException) { }
        }
        throw answer.Ok ? new CloudException(CloudFailure.NotUnderstood, Provider) : call.Failure(answer);
    }

    /// <summary>
    /// Inventory, every droplet in the account. The project label is a second pass only when the project list can be
    /// read and holds more than one project. The per-project resources walk keeps the `do:droplet:` prefix and takes
    /// the rest of the urn as the droplet id.
    /// </summary>
    private protected override async Task<IReadOnlyList<CloudExisting>> ListAsync(CloudCall call, CancellationToken cancel)
    {
        // Only the first page of up to 200 droplets is read.
        var page = await call.SendAsync("GET", "droplets", new[] { ("per_page", "200") }, null, cancel).ConfigureAwait(false);
        var names = await ProjectsAsync(call, cancel).ConfigureAwait(false);
        var list = new List<CloudExisting>();
        foreach (var droplet in CloudServers.AllObjects(page.At("droplets")) ?? [])
        {
            // Droplets without a numeric id or a name are left out of the inventory.
            if (droplet.At("id").Long() is not { } number) continue;
            if (droplet.At("name").String() is not { } name) continue;
            var image = droplet.At("image");
            var address = CloudServers.AllObjects(droplet.At("networks").At("v4"))?
                .FirstOrDefault(a => a.At("type").String() == "public")?.At("ip_address").String();
            // The family is the first word of the image name.
            var named = image.At("name").String();
            // For example, an image name of "Debian 12 x64" gives "Debian". A missing image name
            // gives null.
            var os = named is null ? null : named.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            var id = number.ToString(CultureInfo.InvariantCulture);
            // The address is kept only if it passes the IPv4 check. Memory is passed as the raw
            // field, the distribution is lowercased, and "active" is the only status counted as
            // running.
            list.Add(new CloudExisting(id, name, address is not null && CloudServers.IsIpv4(address) ? address : null,
                droplet.At("size_slug").String() ?? "", droplet.At("memory").Int(), image.At("distribution").String()?.ToLowerInvariant(),
                os, droplet.At("region").At("name").String(), droplet.At("status").String() == "active",
                names.GetValueOrDefault(id), CloudServers.MadeFor(droplet.At("tags").AllStrings())));
        }
        return list;
    }

    /// <summary>
    /// Builds a map from droplet id string to project name. Failing reads return what was gathered,
    /// or skip that one project, so labels never block the inventory.
    /// </summary>
    private static async Task<Dictionary<string, string>> ProjectsAsync(CloudCall call, CancellationToken cancel)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        List<JsonObject>? projects;
        try
        {
            var page = await call.SendAsync("GET", "projects", new[] { ("per_page", "200") }, null, cancel).ConfigureAwait(false);
            projects = CloudServers.AllObjects(page.At("projects"));
        }
        catch (CloudException) { return names; }
        // With zero or one project the map stays empty, so every droplet's project label is null.
        if (projects is null || projects.Count <= 1) return names;
        foreach (var project in projects)
        {
            if (project.At("id").String() is not { } projectId || project.At("name").String() is not { } projectName) continue;
            JsonObject answer;
            try { answer = await call.SendAsync("GET", "projects/" + projectId + "/resources", new[] { ("per_page", "200") }, null, cancel).ConfigureAwait(false); }
            catch (CloudException) { continue; }
            foreach (var resource in CloudServers.AllObjects(answer.At("resources")) ?? [])
            {
                if (resource.At("urn").String() is not { } urn || !urn.StartsWith("do:droplet:", StringComparison.Ordinal)) continue;
                // For example, "do:droplet:123" gives key "123", matching the invariant id string
                // built in ListAsync. If a droplet shows up under two projects, the later project
                // wins.
                names[urn.Substring("do:droplet:".Length)] = projectName;
            }
        }
        return names;
    }

    /// <summary>
    /// Every firewall carrying our name, with the droplets it's attached to and whether it holds more than those: a
    /// missing droplet list, an id that can't be read, or any tags.
    /// </summary>
    private protected override async Task<IReadOnlyList<CloudFirewall>> FirewallListAsync(string name, CloudCall call, CancellationToken cancel)
    {
        var page = await call.SendAsync("GET", "firewalls", new[] { ("per_page", "200") }, null, cancel).ConfigureAwait(false);
        var list = new List<CloudFirewall>();
        foreach (var firewall in CloudServers.AllObjects(page.At("firewalls")) ?? [])
        {
            if (firewall.At("name").String() is not { } own || !CloudServers.IsFirewallName(own, name, Provider)) continue;
            if (firewall.At("id").String() is not { } id) continue;
            // A firewall with no droplet_ids array is listed with no droplets and flagged as
            // holding more.
            if (firewall.At("droplet_ids") is not JsonArray drawn) { list.Add(new CloudFirewall(id, [], true)); continue; }
            var ours = drawn.Select(d => d.Long()).OfType<long>().Select(d => d.ToString(CultureInfo.InvariantCulture)).ToList();
            var tags = firewall.At("tags") as JsonArray;
            // For example, droplet_ids [5, "x"] yields ["5"], and the count of 1 against 2 sets
            // the flag. Any tag on the firewall also sets it.
            list.Add(new CloudFirewall(id, ours, ours.Count != drawn.Count || (tags is not null && tags.Count > 0)));
        }
        return list;
    }

    /// <summary>
    /// Returns the delete path by the key's numeric id, or null when the fingerprint lookup gives
    /// 404. Other failures, or an ok answer without an id, throw.
    /// </summary>
    private protected override async Task<string?> KeyPathAsync(SshPublicKey key, CloudCall call, CancellationToken cancel)
    {
        var answer = await call.AnswerAsync("GET", "account/keys/" + key.Fingerprint, null, null, cancel).ConfigureAwait(false);
        if (answer.Status == 404) return null;
        if (!answer.Ok || answer.Object.At("ssh_key").At("id").Long() is not { } found)
            throw answer.Ok ? new CloudException(CloudFailure.NotUnderstood, Provider) : call.Failure(answer);
        return "account/keys/" + found.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The id inside the ssh_key wrapper of an account/keys answer.</summary>
    internal static long? KeyId(CloudAnswer answer) => answer.Object.At("ssh_key").At("id").Long();

    /// <summary>
    /// Every fitting size in every nearby region it's sold in, USD from the sizes call: cheapest first, then the pinned
    /// size, then the nearer region, then the order the sizes were listed in.
    /// </summary>
    private protected override async Task<List<Offer>?> OffersAsync(CloudServerUse use, CloudCall call, CancellationToken cancel)
    {
        // Sizes are read from a single page of up to 200.
        var page = await call.SendAsync("GET", "sizes", new[] { ("per_page", "200") }, null, cancel).ConfigureAwait(false);
        var pinned = CloudProviders.DigitalOceanSize(use);
        // A region's index in this list is its nearness rank, so a lower index sorts first when
        // prices and pinning tie.
        var near = CloudProviders.Near(Provider, Zone);
        var byPrice = new List<(Offer Offer, bool Pinned, int Zone, int Listed)>();
        var sizes = CloudServers.AllObjects(page.At("sizes")) ?? [];
        for (var listed = 0; listed < sizes.Count; listed++)
        {
            var size = sizes[listed];
            if (!Fits(size, use) || size.At("slug").String() is not { } slug) continue;
            // The price is per size, not per region.
            if (CloudServers.Price(size.At("price_monthly")) is not { } monthly) continue;
            // A size with no readable region list gets an empty set and so adds no offers.
            var regions = size.At("regions").AllStrings() is { } slugs ? new HashSet<string>(slugs) : [];
            for (var index = 0; index < near.Count; index++)
            {
                if (!regions.Contains(near[index])) continue;
                // `memory` lands MB here and `Offer` takes GB.
                byPrice.Add((new Offer(slug, near[index], monthly, "USD", size.At("vcpus").Int(),
                    size.At("memory").Double() is { } mb ? mb / 1024 : null, size.At("disk").Int()), slug == pinned, index, listed));
            }
        }
        // For example, two sizes at the same price in the same region put the pinned slug first.
        // One size sold in two near regions puts the lower-index region first.
        return byPrice.OrderBy(o => o.Offer.Price).ThenBy(o => o.Pinned ? 0 : 1).ThenBy(o => o.Zone).ThenBy(o => o.Listed).Select(o => o.Offer).ToList();
    }

    /// <summary>
    /// Available, not a GPU size, enough memory for the use, at least 20 GB of disk and a price above zero.
    /// </summary>
    private static bool Fits(JsonObject size, CloudServerUse use) =>
        size.At("available").Bool() != false
        && size.At("slug").String() is { } slug && !slug.StartsWith("gpu-", StringComparison.Ordinal)
        && size.At("memory").Int() is { } mb && mb >= Need(use)
        && size.At("disk").Int() is >= 20
        && size.At("price_monthly").Double() is > 0;

    /// <summary>
    /// A 422 whose message says the size is not available.
    /// </summary>
    private static bool SaysUnavailable(CloudAnswer answer)
    {
        // For example, a 422 saying "Size is not available in this region" matches. The same text
        // with any other status does not.
        var says = answer.Says.ToLowerInvariant();
        return answer.Status == 422 && says.Contains("size", StringComparison.Ordinal)
            && (says.Contains("not available", StringComparison.Ordinal) || says.Contains("unavailable", StringComparison.Ordinal));
    }

    private async Task<string> WaitAsync(long id, CloudCall call, CancellationToken cancel)
    {
        // Reads the droplet up to 100 times, pausing WaitStep after each read that does not yet
        // show an active droplet with a public IPv4 address. After the last pause it throws
        // NotReady.
        for (var read = 0; read < 100; read++)
        {
            var droplet = (await ReadAsync("droplets/" + id.ToString(CultureInfo.InvariantCulture), call, cancel).ConfigureAwait(false)).At("droplet");
            var networks = CloudServers.AllObjects(droplet.At("networks").At("v4")) ?? [];
            if (droplet.At("status").String() == "active" && networks.FirstOrDefault(a => a.At("type").String() == "public") is { } found
                && found.At("ip_address").String() is { } address && CloudServers.IsIpv4(address)) return address;
            await Pause(CloudServers.WaitStep, cancel).ConfigureAwait(false);
        }
        throw new CloudException(CloudFailure.NotReady, Provider);
    }
}
