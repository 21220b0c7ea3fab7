using System.Globalization;
using System.Text.RegularExpressions;

namespace Valberix.Setup.Cloud;

/// <summary>
/// One server a provider will sell.
/// </summary>
/// <remarks>
/// Prices are the provider's own, in their currency, per month.
/// </remarks>
public sealed record CloudOffer(
    CloudProvider Provider,
    string Type,
    string Location,
    int? Cores,
    double? MemoryGb,
    int? DiskGb,
    decimal MonthlyPrice,
    string Currency,
    bool Dedicated = false)
{
    /// <summary>What the server has: cores, memory, disk.</summary>
    public string Size
    {
        get
        {
            // Only Hetzner's type name is shown, upper-cased. Missing figures are left out, so an
            // offer that has none of them gives an empty string.
            var parts = new List<string>();
            if (Provider is CloudProvider.Hetzner) parts.Add(Type.ToUpperInvariant());
            if (Cores is { } cores) parts.Add(cores.ToString(CultureInfo.InvariantCulture) + " vCPU");
            if (MemoryGb is { } memory) parts.Add(CloudExisting.Size(CloudServers.Megabytes(memory)));
            if (DiskGb is { } disk) parts.Add(disk.ToString(CultureInfo.InvariantCulture) + " GB");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// The name as someone speaks it: <c>1 core · 2 GB · Falkenstein</c>.
    /// </summary>
    /// <remarks>
    /// The technical type name does not tell a person what they are buying, and it
    /// says nothing about where the machine is.
    /// </remarks>
    public string Choice
    {
        get
        {
            // The city is always added, so this is never empty.
            var parts = new List<string>();
            if (Provider is CloudProvider.Hetzner) parts.Add(Type.ToUpperInvariant());
            if (Cores is { } cores) parts.Add(CoresWords(cores, Dedicated));
            if (MemoryGb is { } memory) parts.Add(CloudExisting.Size(CloudServers.Megabytes(memory)));
            parts.Add(City);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// This is the text before the first comma. "Singapore" has no comma and stays whole, and an
    /// unknown code passes through unchanged.
    /// </summary>
    string City => Place.Split(',')[0];

    /// <summary>
    /// The cores in words: "1 core", "2 own cores".
    /// </summary>
    internal static string CoresWords(int count, bool dedicated) =>
        (count, dedicated) switch
        {
            (1, false) => "1 core",
            (1, true)  => "1 own core",
            (_, false) => count.ToString(CultureInfo.InvariantCulture) + " cores",
            (_, true)  => count.ToString(CultureInfo.InvariantCulture) + " own cores",
        };

    /// <summary>The price as the provider states it: €3,48 a month</summary>
    public string Monthly(CultureInfo? culture = null) => Amount(culture) + " a month";

    /// <summary>Just the price: €3,32</summary>
    public string Amount(CultureInfo? culture = null)
    {
        // The clone gives a writable copy, so the culture's own number format is never changed.
        // The symbol's position and the decimal separator still come from the culture.
        var format = (NumberFormatInfo)(culture ?? CultureInfo.CurrentCulture).NumberFormat.Clone();
        // A currency code without a symbol here is printed as the code itself.
        format.CurrencySymbol = Currency switch { "EUR" => "€", "USD" => "$", "GBP" => "£", _ => Currency };
        // Always two decimals whatever the culture says, so 3.5 prints as 3,50 or 3.50.
        format.CurrencyDecimalDigits = 2;
        return MonthlyPrice.ToString("C", format);
    }

    /// <summary>
    /// What it is right now: "1 GB · Newark · $5,00 a month".
    /// </summary>
    /// <remarks>
    /// For a pick list, and for naming a server that exists. The cores are left out;
    /// what the machine has is <see cref="Choice"/>.
    /// </remarks>
    public string Row(CultureInfo? culture = null)
    {
        // The cores are never added here; memory, city and price are enough to tell rows apart in
        // a list.
        var parts = new List<string>();
        if (Provider is CloudProvider.Hetzner) parts.Add(Type.ToUpperInvariant());
        if (MemoryGb is { } memory) parts.Add(CloudExisting.Size(CloudServers.Megabytes(memory)));
        parts.Add(City);
        parts.Add(Monthly(culture));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// What it costs and what is in it: "2 GB · €4,96 a month", or "DEV · €15,00 a
    /// month" where the machine is judged by its plan name alone.
    /// </summary>
    public string Brief(CultureInfo? culture = null)
    {
        var parts = new List<string>();
        // Hetzner offers carry their plan name instead of the memory, never both.
        if (Provider is CloudProvider.Hetzner) parts.Add(Type.ToUpperInvariant());
        else if (MemoryGb is { } memory) parts.Add(CloudExisting.Size(CloudServers.Megabytes(memory)));
        parts.Add(Monthly(culture));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// "Vultr · 1 GB · €8,48 a month" for what is shown before anything is committed
    /// to.
    /// </summary>
    /// <remarks>
    /// The place is left out: a row can be longer than the window it is chosen in.
    /// </remarks>
    public string Pick(CultureInfo? culture = null) =>
        $"{Provider.Name()} · {Brief(culture)}";

    /// <summary>
    /// The type and the place, which is the identity the code works with: the same
    /// type rents in several places at the same price.
    /// </summary>
    public string Key => CloudServers.Key(Type, Location);

    /// <summary>One word for the kind in the bill.</summary>
    public string Kind => CloudServers.Kind(Provider, Type, Cores, MemoryGb, Dedicated);

    /// <summary>Where the machine is, as a person would say it.</summary>
    public string Place => CloudProviders.Place(Provider, Location);
}

/// <summary>
/// A machine the wizard is to rent.
/// </summary>
/// <remarks>
/// Printed without its keys.
/// </remarks>
public sealed record CloudOrder(
    string Name,
    CloudServerUse Use,
    string PublicKey,
    string AuthKey,
    CloudOffer? Offer = null)
{
    /// <summary>
    /// The record's generated ToString would print every member. This override leaves out both keys
    /// and the offer.
    /// </summary>
    public override string ToString() => $"CloudOrder {{ Name = {Name}, Use = {Use} }}";
}

/// <summary>
/// The providers the wizard can rent from, and what differs between them.
/// </summary>
public static partial class CloudProviders
{
    /// <summary>Four sellers, not one: no provider stocks everywhere, and spreading the servers over two halves what an outage can do to the people using them.</summary>
    public static readonly IReadOnlyList<CloudProvider> All =
        [CloudProvider.Hetzner, CloudProvider.DigitalOcean, CloudProvider.Vultr, CloudProvider.Akamai];

    /// <summary>Lower case, which <c>JsonStringEnumConverter</c> will not produce</summary>
    public static string Raw(this CloudProvider provider) => provider switch
    {
        CloudProvider.Hetzner      => "hetzner",
        CloudProvider.DigitalOcean => "digitalocean",
        CloudProvider.Vultr        => "vultr",
        _                          => "akamai",
    };

    /// <summary>The name, or <c>null</c> on what this setup has not heard of</summary>
    public static CloudProvider? FromRaw(string raw) =>
        All.Cast<CloudProvider?>().FirstOrDefault(p => p!.Value.Raw() == raw);

    /// <summary>
    /// Any value not listed, including one outside the enum, reads as Akamai, the same as in Raw.
    /// </summary>
    public static string Name(this CloudProvider provider) => provider switch
    {
        CloudProvider.Hetzner      => "Hetzner",
        CloudProvider.DigitalOcean => "DigitalOcean",
        CloudProvider.Vultr        => "Vultr",
        _                          => "Akamai",
    };

    /// <summary>The box that holds this provider's API token</summary>
    public static string BoxName(this CloudProvider provider) => "cloud-tokens/" + provider.Raw();

    /// <summary>Where a person makes a read/write token</summary>
    public static Uri TokenPage(this CloudProvider provider) => provider switch
    {
        CloudProvider.Hetzner      => new("https://console.hetzner.cloud/projects"),
        CloudProvider.DigitalOcean => new("https://cloud.digitalocean.com/account/api/tokens"),
        CloudProvider.Vultr        => new("https://my.vultr.com/settings/#settingsapi"),
        _                          => new("https://cloud.linode.com/profile/tokens"),
    };

    /// <summary>The provider's instructions: how to make the token and what each permission is for</summary>
    /// <remarks>
    /// On the website rather than in the wizard.
    /// </remarks>
    public static Uri Guide(this CloudProvider provider, bool spanish = false) =>
        new($"https://setup-guides.example{(spanish ? "/es" : "")}/guides/{provider.Raw()}");

    /// <summary>
    /// The paths from WriteProbes, ServerPath and FirewallPath are relative to these bases. Each
    /// provider's API version is part of its base.
    /// </summary>
    internal static string Api(this CloudProvider provider) => provider switch
    {
        CloudProvider.Hetzner      => "https://api.hetzner.cloud/v1",
        CloudProvider.DigitalOcean => "https://api.digitalocean.com/v2",
        CloudProvider.Vultr        => "https://api.vultr.com/v2",
        _                          => "https://api.linode.com/v4",
    };

    /// <summary>
    /// The image name for Ubuntu 24.04.
    /// </summary>
    internal static string Image(this CloudProvider provider) => provider switch
    {
        CloudProvider.Hetzner      => "ubuntu-24.04",
        CloudProvider.DigitalOcean => "ubuntu-" + Version.Replace('.', '-') + "-x64",
        CloudProvider.Vultr        => "Ubuntu " + Version,
        _                          => "linode/ubuntu" + Version,
    };

    /// <summary>
    /// Only DigitalOcean, Vultr and Akamai build their image names from this, e.g.
    /// "ubuntu-24-04-x64". The Hetzner name is written out separately, so changing this leaves
    /// Hetzner unchanged.
    /// </summary>
    internal const string Version = "24.04";

    /// <summary>The paths the write token is probed on</summary>
    internal static IReadOnlyList<string> WriteProbes(this CloudProvider provider) => provider switch
    {
        CloudProvider.Hetzner      => ["ssh_keys"],
        CloudProvider.DigitalOcean => ["account/keys"],
        CloudProvider.Vultr        => ["ssh-keys"],
        _                          => ["linode/instances", "networking/firewalls"],
    };

    /// <summary>The resource in the provider's vocabulary</summary>
    internal static string ServerPath(this CloudProvider provider, string id) => provider switch
    {
        CloudProvider.Hetzner      => "servers/" + id,
        CloudProvider.DigitalOcean => "droplets/" + id,
        CloudProvider.Vultr        => "instances/" + id,
        _                          => "linode/instances/" + id,
    };

    /// <summary>
    /// Only Akamai nests firewalls under "networking/"; every other provider uses the top level.
    /// </summary>
    internal static string FirewallPath(this CloudProvider provider, string id) => provider switch
    {
        CloudProvider.Akamai => "networking/firewalls/" + id,
        _                    => "firewalls/" + id,
    };

    /// <summary>The smallest size in the always-on machine class</summary>
    public static string DigitalOceanSize(CloudServerUse use) => "s-1vcpu-2gb";

    /// <summary>
    /// The cloud's standard regions as longitude in hours, for ranking by sun.
    /// </summary>
    internal static IReadOnlyList<(string Location, double Hours)> Locations(this CloudProvider provider) =>
        provider switch
        {
            CloudProvider.Hetzner      => [("fsn1", 1), ("nbg1", 1), ("hel1", 2), ("ash", -5), ("hil", -8), ("sin", 8)],
            CloudProvider.DigitalOcean => [("fra1", 1), ("ams3", 1), ("lon1", 0), ("nyc3", -5), ("sfo3", -8), ("sgp1", 8)],
            CloudProvider.Vultr        => [("fra", 1), ("ams", 1), ("lhr", 0), ("ewr", -5), ("sjc", -8), ("sgp", 8)],
            _                          => [("eu-central", 1), ("nl-ams", 1), ("eu-west", 0), ("us-east", -5), ("us-west", -8), ("ap-south", 8)],
        };

    /// <summary>
    /// The place and the country.
    /// </summary>
    /// <remarks>
    /// "Frankfurt, Germany" is what a person can put on a map. A place that is
    /// missing from the table falls back to the code, which is still right, if opaque.
    /// </remarks>
    public static string Place(this CloudProvider provider, string location) =>
        Places.GetValueOrDefault(location, location);

    /// <summary>
    /// Codes match exactly and by case. Several codes share one place, and "fra" and "eu-central"
    /// both give Frankfurt.
    /// </summary>
    static readonly Dictionary<string, string> Places = new(StringComparer.Ordinal)
    {
        ["fsn1"] = "Falkenstein, Germany",
        ["nbg1"] = "Nuremberg, Germany",
        ["hel1"] = "Helsinki, Finland",
        ["ash"]  = "Ashburn, USA",
        ["hil"]  = "Hillsboro, USA",
        ["sin"]  = "Singapore",

        ["fra1"] = "Frankfurt, Germany",
        ["ams3"] = "Amsterdam, Netherlands",
        ["lon1"] = "London, UK",
        ["nyc3"] = "New York, USA",
        ["sfo3"] = "San Francisco, USA",
        ["sgp1"] = "Singapore",

        ["fra"]  = "Frankfurt, Germany",
        ["ams"]  = "Amsterdam, Netherlands",
        ["lhr"]  = "London, UK",
        ["ewr"]  = "New Jersey, USA",
        ["sjc"]  = "Silicon Valley, USA",
        ["sgp"]  = "Singapore",

        ["eu-central"] = "Frankfurt, Germany",
        ["nl-ams"]     = "Amsterdam, Netherlands",
        ["eu-west"]    = "London, UK",
        ["us-east"]    = "Newark, USA",
        ["us-west"]    = "Fremont, USA",
        ["ap-south"]   = "Singapore",
    };

    /// <summary>
    /// The candidates nearest to a UTC offset, nearest first.
    /// </summary>
    /// <remarks>
    /// The measure is the time, not the distance.
    /// </remarks>
    public static IReadOnlyList<string> Near(this CloudProvider provider, TimeSpan standardOffset)
    {
        // Fractional offsets stay as they are: +5:30 gives 5.5, which falls between the whole-hour
        // regions.
        var here = standardOffset.TotalHours;
        return provider.Locations()
            // Ties keep the provider's own order.
            .Select((l, i) => (Where: l, At: i))
            .OrderBy(x => ApartByDay(x.Where.Hours))
            .ThenBy(x => x.At)
            .Select(x => x.Where.Location)
            .ToList();

        // Hours apart around the clock: eleven hours west is thirteen hours east.
        double ApartByDay(double hours)
        {
            // Distance around a 24-hour clock: with here = 9 and a region at -8, the gap is 17, so
            // this gives min(17, 7) = 7. The modulo keeps gaps of a full day or more inside 0 to
            // 24.
            var round = Math.Abs(here - hours) % 24;
            return Math.Min(round, 24 - round);
        }
    }

    /// <summary>A read/write token as pasted, with the space around it taken off</summary>
    /// <remarks>
    /// Rejecting anything else, and a Tailscale key in particular, stops the wrong
    /// credential being saved in its place.
    /// </remarks>
    public static string Token(this CloudProvider provider, string given)
    {
        var trimmed = given.Trim();
        // Length is counted after trimming, 20 to 256 inclusive, so an empty or all-space paste
        // fails here.
        if (trimmed is not { Length: >= 20 and <= 256 })
            throw new CloudException(CloudFailure.NotAToken, provider);

        // The Tailscale key is the known wrong one, said plainly.
        if (trimmed.StartsWith("tskey-", StringComparison.Ordinal))
            throw new CloudException(CloudFailure.NotAToken, provider);

        // The pattern allows hyphens, so the "tskey-" prefix itself fits it; only the check above
        // rejects such a key.
        if (!TokenShape().IsMatch(trimmed))
            throw new CloudException(CloudFailure.NotAToken, provider);

        return trimmed;
    }

    /// <summary>
    /// Letters, digits, underscore and hyphen from start to end. \A and \z anchor the whole string,
    /// and unlike $, \z does not let a trailing newline through.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9_-]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex TokenShape();
}
