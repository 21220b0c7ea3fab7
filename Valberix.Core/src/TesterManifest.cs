using System.Buffers;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Valberix.Core;

/// <summary>
/// What a tester's own Valberix checks for on Windows, on its own channel.
/// The reading is the same as the public one: one fetch, the body checked
/// against the signature before anything is believed, with this channel's own
/// signed schema line and its own verification key.
/// </summary>
public static class TesterManifest
{
    /// <summary>
    /// The signed text's schema line. A body signed under any other line is
    /// not taken.
    /// </summary>
    public const string SignedPrefix = "valberix-windows-tester-1";

    /// <summary>
    /// Where the channel publishes the tester manifests.
    /// </summary>
    public const string Folder = "downloads/tester/";

    /// <summary>
    /// The tester channel's verification key, in the line shape
    /// `ReleaseKeys.Parse` reads.
    /// </summary>
    public const string KeyLine =
        "/y8H+LBdDoN2XUtBHm3+OLl2RJxfcel8lBUdmfvjTg8=";

    /// <summary>
    /// Each read of this property parses the key line again and hands back the result of that
    /// parse.
    /// </summary>
    public static IReadOnlyList<byte[]> Keys => ReleaseKeys.Parse(KeyLine);

    /// <summary>
    /// The address this build's reading reads: the channel base, the tester
    /// folder, and one manifest per machine architecture.
    /// </summary>
    public static Uri ChannelAddress(string channel, string arch) =>
        new(channel.TrimEnd('/') + "/" + Folder + "windows-" + Uri.EscapeDataString(arch) + ".json");

    /// <summary>
    /// The exact bytes a signature over this manifest covers, under this
    /// channel's own schema line.
    /// </summary>
    public static byte[] SignedText(WindowsManifest manifest) =>
        manifest.SignedText(SignedPrefix);

    /// <summary>
    /// The manifest checked against this channel's own line: the JSON
    /// reading, the per-channel build checks, then the signature over the
    /// bytes the response carried.
    /// </summary>
    public static WindowsManifest Check(ReadOnlySpan<byte> data,
                                        IReadOnlyList<byte[]> keys,
                                        string? channel, string? arch)
    {
        // The JSON reading and build checks run before the key check. A body that fails them is
        // refused on that ground even in a build that carries no key.
        var m = WindowsManifest.Read(data, channel, arch);
        // An app with no key cannot check a signature, and an app that cannot
        // check a signature takes none.
        if (keys.Count == 0)
        {
            throw new ReleaseUntrusted("This tester build of Valberix carries no tester key, so it refuses every build. That is the safe state: an app that cannot check a build takes none.");
        }
        // An Ed25519 signature is exactly 64 bytes. Anything that does not decode, or decodes to
        // another length, is refused before any verification runs.
        if (!Base64Strict.TryDecode(m.Signature, out var signature) || signature.Length != 64)
        {
            throw new ReleaseUntrusted("The channel's signature is not a signature.");
        }
        // The signature is checked against the text rebuilt under this channel's schema line. A
        // signature made under any other line does not verify here. A match by any one carried key
        // is enough.
        if (!Ed25519Check.SignedByAny(keys, SignedText(m), signature))
        {
            throw new ReleaseUntrusted("This build is not signed by the tester key that this tester build carries, so it is not taken.");
        }
        return m;
    }

    /// <summary>
    /// One reading of this tester build's own channel line, with the same
    /// rules as `WindowsUpdate.ReadAsync`.
    /// </summary>
    public static async Task<UpdateReading> ReadAsync(
        HttpMessageInvoker http,
        string channel,
        string arch,
        IReadOnlyList<byte[]> keys,
        InstalledBuild? installed,
        Version? system,
        CancellationToken cancel = default)
    {
        // The channel is only validated here. The request address is built from the string again.
        // Status stays 0, so the reading says the channel was never reached.
        if (!Uri.TryCreate(channel, UriKind.Absolute, out var config) ||
            config.Scheme != Uri.UriSchemeHttps || config.Host.Length == 0)
        {
            return new UpdateReading
            {
                Says = "This build of Valberix names a release channel that is not an https address.",
            };
        }
        // A build without keys stops before any request, so it sends nothing to the channel.
        if (keys.Count == 0)
        {
            return new UpdateReading
            {
                Says = "This tester build of Valberix carries no tester key, so it refuses every update. That is the safe state: an app that cannot check an update takes none.",
            };
        }
        // No fleet is passed, so tester requests never send the fleet header. A 401 or 402 then
        // gets the wording for a team that is not yet linked.
        return await WindowsUpdate.ReadAtAsync(
            http,
            ChannelAddress(channel, arch),
            body => Check(body, keys, channel, arch),
            installed,
            system,
            null,
            cancel);
    }
}

/// <summary>
/// A list that can be tested for equality. Record equality uses a collection's
/// reference, so a persisted snapshot and the copy decoded from it could differ
/// even when they contain the same history.
/// </summary>
public sealed class ValueList<T>(IEnumerable<T> items) : IReadOnlyList<T>, IEquatable<ValueList<T>>
{
    /// <summary>
    /// One shared empty instance. It is never changed, because the items cannot change after
    /// construction.
    /// </summary>
    public static readonly ValueList<T> Empty = new([]);
    /// <summary>
    /// The source is enumerated once and copied. Later changes to the source never show in this
    /// list.
    /// </summary>
    private readonly T[] items = [..items];

    public T this[int index] => items[index];
    public int Count => items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    /// <summary>
    /// Equal means the same items in the same order, each compared with the default equality for T.
    /// </summary>
    public bool Equals(ValueList<T>? other) =>
        other is not null && (ReferenceEquals(this, other) || items.AsSpan().SequenceEqual(other.items));
    public override bool Equals(object? obj) => obj is ValueList<T> list && Equals(list);
    /// <summary>
    /// The hash is built in item order, so lists that are Equal always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in items) hash.Add(item);
        return hash.ToHashCode();
    }
    public override string ToString() => "[" + string.Join(", ", items) + "]";
}

public static class ValueList
{
    public static ValueList<T> Of<T>(IEnumerable<T> items) => new(items);
}

/// <summary>
/// Value equality for the shell records: two records of the same type are
/// equal when they serialize to the same JSON, and chat items also compare
/// their `Key`.
/// </summary>
internal static class RecordValues
{
    public static bool Equal(object? a, object? b)
    {
        // A null first argument, or a second argument of another type, is never equal. This
        // includes null against null.
        return a switch
        {
            (MobileAgent your) => b is MobileAgent their && Same(your, their, CoreJson.Default.MobileAgent),
            (OwnerNeed your) => b is OwnerNeed their && Same(your, their, CoreJson.Default.OwnerNeed),
            (MobileTaskHead your) => b is MobileTaskHead their && Same(your, their, CoreJson.Default.MobileTaskHead),
            (MobileChatItem your) => b is MobileChatItem their && your.Key == their.Key && Same(your, their, CoreJson.Default.MobileChatItem),
            _ => false,
        };
    }

    /// <summary>
    /// Both records are serialized with the same type metadata and compared byte for byte. Two
    /// records that serialize to identical JSON are equal even if their references differ.
    /// </summary>
    private static bool Same<T>(T a, T b, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) =>
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(a, type).AsSpan()
            .SequenceEqual(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(b, type));
}

/// <summary>
/// Which build a client is installed as.
/// </summary>
/// <param name="Name">a display name (`Valberix 20260717-4`)</param>
/// <param name="Build">a number the build carries</param>
public sealed record InstalledBuild(string Name, long Build)
{
    /// <summary>The bounded sentence an update prompt says.</summary>
    public string Line => $"{Name} (build {Build})";
}

/// <summary>
/// What an app should say about one reading of the channel. Every failure
/// is a sentence a person can act on.
/// </summary>
public sealed record UpdateReading
{
    /// <summary>The channel's answer; 0 means it was never reached.</summary>
    public int Status { get; init; }
    public required string Says { get; init; }
    public WindowsManifest? Manifest { get; init; }

    /// <summary>A reachable newer build this client has not started fetching.</summary>
    public bool Offered { get; init; }

    /// <summary>The channel publishes nothing newer than what is installed.</summary>
    public bool Current { get; init; }

    /// <summary>The channel could not be reached or answered badly; worth asking again.</summary>
    public bool Unreachable { get; init; }
}

/// <summary>
/// `WindowsManifest`, read and checked: the JSON body, the per-channel
/// build checks, then the Ed25519 signature over the bytes the response
/// carried. Installing is a second decision, which this reading never makes.
/// </summary>
public static class WindowsUpdate
{
    /// <summary>
    /// The channel every released client names.
    /// </summary>
    public const string DefaultChannel = "https://releases.example";
    public const string Path = "releases/windows";

    /// <summary>The header a request names its fleet in.</summary>
    public const string FleetHeader = "Valberix-Fleet";

    /// <summary>
    /// The exact address a reading reads. `&track=early` is the only way an
    /// early adopter's Windows client departs from a stable one.
    /// </summary>
    public static Uri Address(string channel, string arch, bool early) =>
        new(channel.TrimEnd('/') + "/" + Path + "?arch=" + Uri.EscapeDataString(arch)
            + (early ? "&track=early" : ""));

    /// <summary>
    /// One reading of the public channel. A body that does not verify is
    /// said as the reason, with the channel's status beside it.
    /// </summary>
    public static async Task<UpdateReading> ReadAsync(
        HttpMessageInvoker http,
        string channel,
        string arch,
        bool early,
        IReadOnlyList<byte[]> keys,
        InstalledBuild? installed,
        Version? system,
        string? fleet = null,
        CancellationToken cancel = default)
    {
        if (!Uri.TryCreate(channel, UriKind.Absolute, out var config) ||
            config.Scheme != Uri.UriSchemeHttps || config.Host.Length == 0)
        {
            return new UpdateReading { Says = "This build of Valberix names a release channel that is not an https address." };
        }
        if (keys.Count == 0)
        {
            return new UpdateReading { Says = "This build of Valberix carries no release key, so it refuses every update. That is the safe state: an app that cannot check an update takes none." };
        }
        return await ReadAtAsync(http, Address(channel, arch, early),
            body => WindowsManifest.Check(body, keys, channel, arch),
            installed, system, fleet, cancel);
    }

    /// <summary>
    /// One signed read of one address on one request.
    /// </summary>
    internal static async Task<UpdateReading> ReadAtAsync(
        HttpMessageInvoker http, Uri address,
        Func<byte[], WindowsManifest> check,
        InstalledBuild? installed, Version? system,
        string? fleet, CancellationToken cancel)
    {
        // The request is disposed when the method returns, on every path.
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (fleet is not null)
        {
            // The fleet value goes out without header-format validation.
            request.Headers.TryAddWithoutValidation(FleetHeader, fleet);
        }

        int status;
        byte[] body;
        try
        {
            // The 30-second limit is linked to the caller's token. Either one ends the read, but
            // only the caller's own cancellation is allowed to propagate.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            // With an HttpClient, the body is streamed after the headers arrive, so the size cap
            // below applies while reading. Other invokers are sent the request as they handle it.
            using var answer = http is HttpClient client
                ? await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                : await http.SendAsync(request, timeout.Token);
            status = (int)answer.StatusCode;
            // A response past the size a manifest can have is not held.
            await using var stream = await answer.Content.ReadAsStreamAsync(timeout.Token);
            using var held = new MemoryStream();
            byte[] buffer = new byte[8192];
            int read;
            // The cap is tested before each write, so the buffer can hold at most 65536 + 8192 =
            // 73728 bytes. A body of exactly 65536 bytes is kept. At 65537 bytes the loop still
            // writes the last byte, and the check below refuses the body.
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0 && held.Length <= 65536)
            {
                held.Write(buffer, 0, read);
            }
            if (held.Length > 65536)
            {
                // An oversized body keeps the real status but is not marked unreachable. Asking
                // again would return the same body.
                return new UpdateReading { Status = status, Says = "The channel did not answer with a build this app could read." };
            }
            body = held.ToArray();
        }
        catch (Exception cannot) when (cannot is HttpRequestException or IOException or OperationCanceledException
            && !cancel.IsCancellationRequested)
        {
            // Reached only for network, I/O or timeout failures while the caller has not
            // cancelled. Status stays 0.
            return new UpdateReading
            {
                Says = "Valberix could not reach our channel. Nothing changed on this PC, and it asks again by itself.",
                Unreachable = true,
            };
        }

        // The status is judged only after the body was read in full. A non-200 body is never
        // checked or shown.
        if (status != 200)
        {
            return Refusal(status, fleet is not null);
        }

        WindowsManifest m;
        try
        {
            // Only ReleaseUntrusted becomes a sentence here. Any other exception from the check
            // reaches the caller.
            m = check(body);
        }
        catch (ReleaseUntrusted why)
        {
            return new UpdateReading { Status = status, Says = why.Message };
        }
        return Reading(m, status, installed, system);
    }

    /// <summary>
    /// What to say about a verified manifest, in the order a person needs to
    /// hear it: a hold stops every client, a build that does not beat what is
    /// installed is current, and a system this manifest says it needs is said
    /// so before the build is offered.
    /// </summary>
    public static UpdateReading Reading(WindowsManifest manifest, int status, InstalledBuild? installed, Version? system)
    {
        // A hold comes first. A held manifest is never offered and never reported as current,
        // whatever is installed.
        if (manifest.Hold)
        {
            return new UpdateReading
            {
                Status = status,
                Manifest = manifest,
                Says = $"Valberix {manifest.Version} is held by us. No PC takes a held build.",
            };
        }
        // Without a known installed build there is nothing to compare against, so nothing is
        // offered.
        if (installed is null)
        {
            return new UpdateReading
            {
                Status = status,
                Manifest = manifest,
                Says = "Valberix cannot tell which build it is, so it offers none. Download the app again from our download page.",
            };
        }
        // An equal build number counts as current, not as an update.
        if (manifest.Build <= installed.Build)
        {
            return new UpdateReading
            {
                Status = status,
                Manifest = manifest,
                Current = true,
                Says = $"Valberix {installed.Name} is the newest build. Nothing to install.",
            };
        }
        // The system requirement is only judged for a build that is newer.
        if (manifest.MinimumSystem is { } need && (system is null || !Meets(need, system)))
        {
            return new UpdateReading
            {
                Status = status,
                Manifest = manifest,
                Says = $"Valberix {manifest.Version} needs Windows {need}, and this PC runs {system?.Major}.{system?.Minor}.{system?.Build}. Update Windows first.",
            };
        }
        return new UpdateReading
        {
            Status = status,
            Manifest = manifest,
            Offered = true,
            Says = $"Valberix {manifest.Version} is ready to install. This PC runs {installed.Name}.",
        };
    }

    /// <summary>Dotted-version comparison, missing parts as zero.</summary>
    public static bool Meets(string needed, Version? system)
    {
        // Only as many parts as both sides have are compared: major, minor and build. For example,
        // "10.0.22631" against 10.0.22000 is false, and "10" against 10.0.19045 is true.
        var wanted = needed.Split('.');
        // A Version with no build part reports -1 there, and that is read as 0.
        var have = new[] { (long)system!.Major, system.Minor, Math.Max(0, system.Build) };
        for (var i = 0; i < wanted.Length && i < have.Length; i++)
        {
            // NumberStyles.None takes digits only. A sign, spaces or an empty part make the
            // requirement unmet.
            if (!long.TryParse(wanted[i], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var part))
            {
                return false;
            }
            if (have[i] != part)
            {
                // The first part that differs decides the result.
                return have[i] > part;
            }
        }
        // All compared parts equal, or a requirement with extra parts beyond the three compared:
        // the system meets it.
        return true;
    }

    /// <summary>
    /// The answers the channel itself gives: 404 means nothing is published,
    /// 401 and 402 are refusals worded by whether this request named a fleet,
    /// 503 means the channel could not sign honestly, any other 5xx is
    /// transient, and anything else is a refusal of this PC.
    /// </summary>
    private static UpdateReading Refusal(int status, bool knowsFleet) => status switch
    {
        404 => new UpdateReading { Status = status, Says = "No build of Valberix is published yet." },
        401 or 402 when knowsFleet =>
            new UpdateReading { Status = status, Says = $"Our channel refused your team ({status}). Nothing changed on this PC." },
        401 or 402 =>
            new UpdateReading { Status = status, Says = "Valberix does not know your team yet, so our channel has nothing to answer about. Link your team, or take the newest build from our download page." },
        503 => new UpdateReading
        {
            Status = status,
            Unreachable = true,
            Says = "Our channel could not answer with a build it had checked itself, so it sent none. Nothing was downloaded.",
        },
        >= 500 and <= 599 => new UpdateReading
        {
            Status = status,
            Unreachable = true,
            Says = $"Our channel had an error ({status}). Nothing changed on this PC, and it asks again by itself.",
        },
        _ => new UpdateReading { Status = status, Says = $"Our channel refused this PC ({status}). Nothing changed here." },
    };
}

/// <summary>
/// Thrown when an update could not go on, carrying the reason it says.
/// </summary>
public sealed class UpdateFailure(string says) : Exception(says);
