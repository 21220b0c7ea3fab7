using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Valberix.Core;
using Valberix.Setup.Network;

namespace Valberix.Setup.Cloud;

/// <summary>
/// Akamai (Linode) cloud server provider behind <see cref="CloudProvider.Akamai"/>.
/// </summary>
internal sealed class Akamai : CloudServers
{
    /// <summary>
    /// Akamai behind <paramref name="handler"/> and <paramref name="box"/>, with the
    /// base <paramref name="zone"/> and the test seams.
    /// </summary>
    public Akamai(
        HttpMessageHandler handler,
        ISecretBox box,
        TimeSpan? zone,
        Func<TimeSpan, CancellationToken, Task> pause,
        Action<Func<Task>> follow)
        : base(CloudProvider.Akamai, handler, box, zone, pause, follow)
    {
    }

    /// <summary>
    /// The read only has to succeed; its body is not examined.
    /// </summary>
    private protected override Task ReadCheckAsync(CloudCall call, CancellationToken cancel)
        => call.SendAsync("GET", "profile", query: null, body: null, cancel);

    private protected override async Task<CloudServer> CreateAsync(
        Made made,
        CloudOrder order,
        SshPublicKey key,
        string userData,
        CloudCall call,
        CancellationToken cancel)
    {
        var offers = await OffersAsync(order.Use, call, cancel).ConfigureAwait(false);
        // The offers arrive cheapest first, so the first one that order.Offer admits is taken.
        // None admitted fails before anything is created.
        var chosen = CloudServers.Only(order.Offer, offers).FirstOrDefault()
            ?? throw None(order.Offer);

        // The firewall first: the server is created with it attached, so there is no
        // moment the machine is up without it. Nothing inbound is let through, all
        // outbound is.
        var firewall = await call.SendAsync(
            "POST",
            "networking/firewalls",
            query: null,
            body: new JsonObject
            {
                ["label"] = made.FirewallName,
                ["rules"] = new JsonObject
                {
                    ["inbound"] = new JsonArray(),
                    ["inbound_policy"] = "DROP",
                    ["outbound"] = new JsonArray(),
                    ["outbound_policy"] = "ACCEPT",
                },
                ["tags"] = new JsonArray(Tag(order.Use)),
            },
            cancel: cancel).ConfigureAwait(false);

        // An unreadable firewall id stops the create as a response that was not understood.
        var id = Json.Long(Json.At(firewall, "id"))
            ?? throw new CloudException(CloudFailure.NotUnderstood, Provider);
        // Recorded before the try so the cleanup, and MadeBehindAsync through made.Firewall, can
        // find the firewall even when the server create fails.
        made.Firewall = id.ToString(CultureInfo.InvariantCulture);

        try
        {
            // The startup script goes as base64 of its UTF-8 bytes. The root password is generated
            // for the call and kept nowhere.
            var answer = await CreateCallAsync(
                "linode/instances",
                new JsonObject
                {
                    ["authorized_keys"] = new JsonArray(key.Line),
                    ["backups_enabled"] = false,
                    ["booted"] = true,
                    ["firewall_id"] = id,
                    ["image"] = CloudProviders.Image(Provider),
                    ["interface_generation"] = "legacy_config",
                    ["label"] = made.Name,
                    ["metadata"] = new JsonObject
                    {
                        ["user_data"] = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(userData)),
                    },
                    ["private_ip"] = false,
                    ["region"] = chosen.Location,
                    ["root_pass"] = RootPassword(),
                    ["tags"] = new JsonArray(Tag(order.Use)),
                    ["type"] = chosen.Type,
                },
                made,
                call,
                cancel).ConfigureAwait(false);
            if (!answer.Ok)
            {
                throw await FailedAsync(answer, made, call).ConfigureAwait(false);
            }

            // A successful answer without a readable server id is reported through UnreadAsync
            // with what has been made so far.
            var server = Json.Long(Json.At(answer.Object, "id"))
                ?? throw await UnreadAsync(made, call).ConfigureAwait(false);
            // Recorded before the wait, so a server that never reaches running with a public
            // address is still known to the cleanup.
            made.Server = server.ToString(CultureInfo.InvariantCulture);

            var public4 = await WaitAsync(server, call, cancel).ConfigureAwait(false);
            return new CloudServer(
                Provider,
                made.Server,
                made.Name,
                public4,
                chosen.Type,
                chosen.Location,
                chosen.Price,
                chosen.Currency,
                made.Firewall);
        }
        catch (Exception next)
        {
            // Every failure in the server steps is routed through UndoAsync, cancellation
            // included, and the exception it returns is the one thrown.
            throw await UndoAsync(made, next, call).ConfigureAwait(false);
        }
    }

    private protected override async Task<IReadOnlyList<string>> MadeBehindAsync(
        Made made,
        CloudCall call,
        CancellationToken cancel)
    {
        // An empty list here means nothing is left behind under the name.
        if (made.Firewall is not { } firewall)
        {
            // The create stopped before the firewall existed, so no server can have been
            // made under the name and there is nothing to read.
            return [];
        }

        var read = await call.SendAsync(
            "GET",
            CloudProviders.FirewallPath(Provider, firewall) + "/devices",
            [("page_size", "500")],
            body: null,
            cancel).ConfigureAwait(false);
        // An unreadable device list counts as no devices, so no server ids are reported.
        var devices = CloudServers.AllObjects(Json.At(read, "data")) ?? [];

        return devices
            .Select(d => Json.At(d, "entity") as JsonObject)
            .Where(e => e is not null
                && Json.String(Json.At(e, "type")) == "linode"
                && Json.String(Json.At(e, "label")) == made.Name)
            .Select(e => Json.Long(Json.At(e!, "id")))
            .OfType<long>()
            .Select(id => id.ToString(CultureInfo.InvariantCulture))
            .ToList();
    }

    /// <summary>
    /// A random thirty-two character root password, which the create call requires but
    /// never returns.
    /// </summary>
    /// <remarks>
    /// The alphabet mixes lower and upper case letters, digits and specials, without
    /// look-alike characters; every character comes from the cryptographic generator.
    /// </remarks>
    /// <returns>The password.</returns>
    internal static string RootPassword()
        => System.Security.Cryptography.RandomNumberGenerator.GetString(
            "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!#%+-.:=@^_~",
            32);

    private protected override async Task<List<Offer>> OffersAsync(
        CloudServerUse use,
        CloudCall call,
        CancellationToken cancel)
    {
        // The type list first: a use the catalogue has nothing for never spends a
        // regions question.
        var listed = await call.SendAsync(
                "GET",
                "linode/types",
                [("page_size", "500")],
                body: null,
                cancel)
            .ConfigureAwait(false);
        var types = (AllObjects(Json.At(listed, "data")) ?? [])
            .Where(t => Fits(t, use))
            .ToList();
        if (types.Count == 0)
        {
            return [];
        }

        // Nearest region first; availability is per region, so one question each.
        var offers = new List<(Offer Offer, int Place, int Rank)>();
        // The index in this list becomes the nearness tie-break, with 0 the nearest.
        var near = CloudProviders.Near(Provider, Zone);
        for (var place = 0; place < near.Count; place++)
        {
            var region = near[place];
            var answer = await call.AnswerAsync(
                    "GET",
                    "regions/" + region + "/availability",
                    query: null,
                    body: null,
                    cancel)
                .ConfigureAwait(false);
            // One failed region aborts the whole offer search instead of skipping that region.
            if (!answer.Ok)
            {
                throw call.Failure(answer);
            }

            // The plans the region currently has available.
            var within = answer.Items
                .Where(i => Json.Bool(Json.At(i, "available")) == true)
                .Select(i => Json.String(Json.At(i, "plan")))
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal);
            // Rank is the position among the fitting types, which keeps catalogue order as the
            // last tie-break.
            for (var rank = 0; rank < types.Count; rank++)
            {
                var type = types[rank];
                // A type is skipped when it has no id, is not available in this region, or has no
                // monthly price there.
                if (Json.String(Json.At(type, "id")) is not { } id || !within.Contains(id)
                    || Monthly(type, region) is not { } price)
                {
                    continue;
                }

                // Memory and disk are divided by 1024 for the offer. Memory divides as a double,
                // so 1536 gives 1.5. Disk divides as an int and truncates, so 81920 gives 80 and
                // 1500 gives 1.
                offers.Add((
                    new Offer(
                        id,
                        region,
                        price,
                        "USD",
                        Json.Int(Json.At(type, "vcpus")),
                        Json.Double(Json.At(type, "memory")) is { } memory ? memory / 1024 : null,
                        Json.Int(Json.At(type, "disk")) is { } disk ? disk / 1024 : null,
                        false),
                    place,
                    rank));
            }
        }

        // Cheapest first; region nearness then catalogue order break the ties.
        return offers
            .OrderBy(o => o.Offer.Price)
            .ThenBy(o => o.Place)
            .ThenBy(o => o.Rank)
            .Select(o => o.Offer)
            .ToList();
    }

    /// <summary>
    /// Whether a Linode type carries the make: not a GPU type, at least Need(use) of memory (megabytes), at least
    /// 20 GB of disk (given in megabytes) and a monthly price above zero.
    /// </summary>
    private static bool Fits(JsonObject type, CloudServerUse use) =>
        Json.String(Json.At(type, "class")) is { } kind && kind != "gpu"
        && Json.Int(Json.At(type, "memory")) is { } memory && memory >= Need(use)
        && Json.Int(Json.At(type, "disk")) is { } disk && disk >= 20 * 1024
        && Json.Double(Json.At(Json.At(type, "price"), "monthly")) is > 0;

    /// <summary>
    /// The monthly price <paramref name="type"/> charges in <paramref name="region"/>,
    /// falling back to the type's base price when the region price list has none for
    /// the region.
    /// </summary>
    /// <param name="type">The type object.</param>
    /// <param name="region">The region code.</param>
    /// <returns>The monthly decimal, or <see langword="null"/> when neither read is
    /// one.</returns>
    private static decimal? Monthly(JsonObject type, string region)
    {
        var matching = (AllObjects(Json.At(type, "region_prices")) ?? [])
            .FirstOrDefault(p => Json.String(Json.At(p, "id")) == region);
        // The region's own price wins. The base price is read only when the region has no entry or
        // no monthly value.
        return Price(Json.At(matching, "monthly"))
            ?? Price(Json.At(Json.At(type, "price"), "monthly"));
    }

    /// <summary>
    /// Watches the box until it is running and has a public IPv4, and answers that
    /// address.
    /// </summary>
    /// <returns>The routable IPv4.</returns>
    private async Task<string> WaitAsync(long id, CloudCall call, CancellationToken cancel)
    {
        var key = id.ToString(CultureInfo.InvariantCulture);
        // At most 100 reads with a WaitStep pause after each miss. Both a running status and a
        // public IPv4 are needed; either alone keeps waiting.
        for (var read = 0; read < 100; read++)
        {
            var instance = await ReadAsync("linode/instances/" + key, call, cancel).ConfigureAwait(false);
            if (Json.String(Json.At(instance, "status")) == "running"
                && CloudServers.PublicIpv4(Json.AllStrings(Json.At(instance, "ipv4"))) is { } ip)
            {
                return ip;
            }

            await Pause(CloudServers.WaitStep, cancel).ConfigureAwait(false);
        }

        throw new CloudException(CloudFailure.NotReady, Provider);
    }

    private protected override async Task<IReadOnlyList<CloudExisting>> ListAsync(CloudCall call, CancellationToken cancel)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var regions = await call.SendAsync(
                    "GET",
                    "regions",
                    [("page_size", "500")],
                    body: null,
                    cancel)
                .ConfigureAwait(false);
            // On a duplicate region id the first label is kept.
            foreach (var item in AllObjects(Json.At(regions, "data")) ?? [])
            {
                if (Json.String(Json.At(item, "id")) is { } id && Json.String(Json.At(item, "label")) is { } label)
                {
                    names.TryAdd(id, label);
                }
            }
        }
        catch (CloudException)
        {
            // The region list fails soft: the region code is already on the row, the
            // name is decoration the listing can live without.
        }

        var found = new List<CloudExisting>();
        long page = 1;
        // At most 20 pages of 100, so a listing stops at 2000 servers.
        for (var read = 0; read < 20; read++)
        {
            var answer = await call.SendAsync(
                    "GET",
                    "linode/instances",
                    [("page_size", "100"), ("page", page.ToString(CultureInfo.InvariantCulture))],
                    body: null,
                    cancel)
                .ConfigureAwait(false);

            foreach (var item in AllObjects(Json.At(answer, "data")) ?? [])
            {
                if (Json.Long(Json.At(item, "id")) is not { } id
                    || Json.String(Json.At(item, "label")) is not { } label)
                {
                    continue;
                }

                var image = Json.String(Json.At(item, "image"));
                // Only images under "linode/" are split. The letters lead the family and the rest
                // is the version, so "linode/ubuntu24.04" gives "ubuntu" and "24.04". Other images
                // leave both null.
                var tail = image?.StartsWith("linode/", StringComparison.Ordinal) == true ? image[7..] : null;
                var family = tail is null ? null : new string(tail.TakeWhile(char.IsLetter).ToArray());
                var version = tail is null ? null : new string(tail.SkipWhile(char.IsLetter).ToArray());
                var region = Json.String(Json.At(item, "region"));
                // The region label replaces the code when one was read, and otherwise the code
                // itself is shown. A missing type becomes an empty string.
                found.Add(new CloudExisting(
                    id.ToString(CultureInfo.InvariantCulture),
                    label,
                    CloudServers.PublicIpv4(Json.AllStrings(Json.At(item, "ipv4"))),
                    Json.String(Json.At(item, "type")) ?? "",
                    Json.Int(Json.At(Json.At(item, "specs"), "memory")),
                    string.IsNullOrEmpty(family) ? null : family,
                    string.IsNullOrEmpty(version) ? null : version,
                    region is null ? null : (names.GetValueOrDefault(region, region)),
                    Json.String(Json.At(item, "status")) == "running",
                    null,
                    CloudServers.MadeFor(Json.AllStrings(Json.At(item, "tags")))));
            }

            // Post-increment: the current page is compared with the reported page count, then
            // advanced. A missing "pages" ends the loop after the first page. With 12 pages, the
            // twelfth read stops it.
            if (Json.Long(Json.At(answer, "pages")) is not { } last || page++ >= last)
            {
                break;
            }
        }

        return found;
    }

    private protected override async Task<IReadOnlyList<CloudFirewall>> FirewallListAsync(string name, CloudCall call, CancellationToken cancel)
    {
        var found = new List<CloudFirewall>();
        long page = 1;
        // At most 20 pages of 100 firewalls, with one extra device read for each firewall whose
        // label matches.
        for (var read = 0; read < 20; read++)
        {
            var listed = await call.SendAsync(
                    "GET",
                    "networking/firewalls",
                    [("page_size", "100"), ("page", page.ToString(CultureInfo.InvariantCulture))],
                    body: null,
                    cancel)
                .ConfigureAwait(false);

            foreach (var item in AllObjects(Json.At(listed, "data")) ?? [])
            {
                if (Json.Long(Json.At(item, "id")) is not { } id
                    || Json.String(Json.At(item, "label")) is not { } label
                    || !CloudServers.IsFirewallName(label, name, Provider))
                {
                    continue;
                }

                // Devices only, not the rule list. A device list that cannot be read is
                // reported with no servers and marked unverified.
                var key = id.ToString(CultureInfo.InvariantCulture);
                var devices = AllObjects(Json.At(await call.SendAsync(
                        "GET",
                        "networking/firewalls/" + key + "/devices",
                        [("page_size", "500")],
                        body: null,
                        cancel)
                    .ConfigureAwait(false), "data"));
                if (devices is null)
                {
                    found.Add(new CloudFirewall(key, [], Unverified: true));
                    continue;
                }

                var attached = devices
                    .Select(d => Json.At(d, "entity"))
                    .Where(e => Json.String(Json.At(e, "type")) == "linode")
                    .Select(e => Json.Long(Json.At(e, "id")))
                    .OfType<long>()
                    .Select(l => l.ToString(CultureInfo.InvariantCulture))
                    .ToList();
                // Unverified when any device is not a linode entity or carries no readable id. A
                // list of 3 devices yielding 2 server ids is flagged.
                found.Add(new CloudFirewall(key, attached, attached.Count != devices.Count));
            }

            // Same paging rule as the server listing: the current page is compared with "pages",
            // then advanced. A missing count stops after one page.
            if (Json.Long(Json.At(listed, "pages")) is not { } last || page++ >= last)
            {
                break;
            }
        }

        return found;
    }
}
