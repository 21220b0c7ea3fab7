using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Valberix.Owner.Vault;

namespace Valberix.Setup.RootJobs;

// Which tailnet nodes a host names, read from `tailscale status --json`.
public static class TailnetNodes
{
	// The one peer a host names (Self or any Peer), with the systems its matching rows report.
	public static TailnetPeer? Peer(string host, string json)
	{
		var matching = Matching(host, json).ToList();
		var names = matching.Select(n => n.Name).Distinct(System.StringComparer.Ordinal).ToList();
		// Rows sharing one label count as one peer and their OS values are merged. Different
		// labels make the host ambiguous.
		if (names.Count != 1) return null;
		return new TailnetPeer(names[0], matching.Where(n => n.Os != null).Select(n => n.Os!).ToHashSet(System.StringComparer.Ordinal));
	}

	// The DNS label of the one peer a host names.
	public static string? DeviceOf(string host, string json) => Peer(host, json)?.Name;

	// The one row a host names, its ID when the row has one (the DNS label can be ambiguous; the ID never is).
	public static string? Node(string host, string json)
	{
		// Prefixes keep an ID from ever equalling a DNS name. No match, or several, gives null.
		var ids = Matching(host, json).Select(n => n.Id is { Length: > 0 } id ? "id:" + id : "name:" + n.Full).ToList();
		return ids.Count == 1 ? ids[0] : null;
	}

	private sealed record Found(string Name, string Full, string? Os, string? Id);

	private static IEnumerable<Found> Matching(string host, string json)
	{
		if (json is null) yield break;

		JsonElement root;
		// The element is cloned because RootElement becomes unusable once the document is
		// disposed. The parse sits apart from the yields because an iterator cannot yield inside a
		// try that has a catch.
		try { using var document = JsonDocument.Parse(json); root = document.RootElement.Clone(); }
		catch (JsonException) { yield break; }

		if (root.ValueKind != JsonValueKind.Object) yield break;

		// Brackets are trimmed so an IPv6 Uri.Host such as "[fd7a::1]" matches the bare address.
		// The host is lowercased to match the lowercased IPs and DNS names.
		var wanted = host.ToLowerInvariant().Trim('[', ']');
		var nodes = new List<JsonElement>();
		if (root.TryGetProperty("Self", out var self) && self.ValueKind == JsonValueKind.Object) nodes.Add(self);
		if (root.TryGetProperty("Peer", out var peers) && peers.ValueKind == JsonValueKind.Object)
			nodes.AddRange(peers.EnumerateObject().Select(p => p.Value).Where(v => v.ValueKind == JsonValueKind.Object));

		foreach (var node in nodes)
		{
			var dns = (Text(node, "DNSName") ?? "").ToLowerInvariant().Trim('.');
			var name = dns.Split('.', System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
			if (string.IsNullOrEmpty(name)) continue;

			// If any entry is not a string, all of this row's IPs are dropped, but the row can
			// still match by name.
			var ips = node.TryGetProperty("TailscaleIPs", out var arr) && arr.ValueKind == JsonValueKind.Array
				&& arr.EnumerateArray().All(a => a.ValueKind == JsonValueKind.String)
					? arr.EnumerateArray().Select(a => a.GetString()!.ToLowerInvariant()).ToList()
					: new List<string>();

			if (ips.Contains(wanted) || wanted == dns || wanted == name)
				yield return new Found(name, dns, Text(node, "OS"), Text(node, "ID"));
		}
	}

	private static string? Text(JsonElement node, string name) =>
		node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

// What the vault installer reported from a machine.
public abstract record VaultInstalled
{
	/// <summary>
	/// The private constructor limits subclasses to the three nested records.
	/// </summary>
	private VaultInstalled() { }

	public sealed record Ready(string Recipient, string Fleet) : VaultInstalled;

	public sealed record Refused(string Says) : VaultInstalled;

	public sealed record OtherOwner : VaultInstalled;
}

// The root-side script that installs the central vault, and how its answer is read.
public static class VaultInstall
{
	public const string RootKit = "/usr/local/lib/valberix-kit";
	public const string BrokerConfig = "/etc/fleet-vault/vault.json";

	// What a refusal is reported as when it gave nothing to report.
	internal const string GaveNoReason = "It gave no reason.";

	// What an answer is reported as when it names no readable vault key or fleet.
	internal const string NoKeyToRead = "It printed no vault key and no fleet that Valberix can read.";

	// The root script for this owner key, or null when the key isn't a 65-byte uncompressed point.
	public static string? Program(string ownerKey, bool keepOwner, string releaseKeys)
	{
		var key = Base64(ownerKey);
		// 0x04 followed by 64 bytes is an uncompressed elliptic-curve point.
		if (key is not { Length: 65 } || key[0] != 4) return null;

		return $"{Bridge(releaseKeys)}; python3 {RootKit}/hubsetup.py kit-clone && python3 {RootKit}/hubsetup.py central-vault --owner-key {Install.InstallPlan.Quote(ownerKey)}{(keepOwner ? " --keep-owner" : "")}";
	}

	// Clones the kit from the local tree when it isn't installed yet, first writing the release keys into a
	// git checkout of the kit that has none.
	internal static string Bridge(string releaseKeys, string kit = RootKit, string tree = "/root/fleet-kit")
	{
		var keys = releaseKeys.Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
			.Select(RootJob.Trimmed).Where(k => Base64(k) is { Length: 32 }).ToList();
		// A failed clone ends the whole script with exit 1, so central-vault never runs on a
		// half-cloned kit.
		var run = $"if ! test -e {kit}/hubsetup.py && test -e {tree}/hubsetup.py; then python3 {tree}/hubsetup.py kit-clone || exit 1; fi";

		if (keys.Count == 0) return run;

		// Base64 holds no single quote, so each key can go inside single quotes as it is.
		var lands = $"if test -d {kit}/.git && ! test -e {kit}/early-key.pub; then printf '%s\\n' " +
			string.Join(" ", keys.Select(k => $"'{k}'")) + $" > {kit}/release-key.pub || exit 1; fi";
		return $"{lands}; {run}";
	}

	// The decoded bytes of base64 text without whitespace, or null when it isn't base64.
	private static byte[]? Base64(string text)
	{
		// Whitespace is rejected because TryFromBase64String would otherwise skip it.
		if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return null;

		// Decoded bytes never outnumber the characters, so this buffer always fits.
		var buffer = new byte[text.Length];
		return System.Convert.TryFromBase64String(text, buffer, out var written) ? buffer[..written] : null;
	}

	// The installer's own last JSON line. A machine's stdout may carry prompts or stray text around it: the line
	// itself must parse on its own rather than being cut up afterwards.
	public static VaultInstalled? Installed(string output)
	{
		// Lines are walked from the end so the last JSON line wins.
		foreach (var line in output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Reverse())
		{
			var text = RootJob.Trimmed(line);
			if (!text.StartsWith('{')) continue;

			JsonElement found;
			try { using var document = JsonDocument.Parse(text); found = document.RootElement.Clone(); }
			catch (JsonException) { continue; }

			// Objects without a boolean "ok" are skipped, and earlier lines are tried.
			if (found.ValueKind != JsonValueKind.Object || !found.TryGetProperty("ok", out var ok)
				|| ok.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) continue;

			if (ok.ValueKind == JsonValueKind.False)
			{
				if (Text(found, "owner") == "other") return new VaultInstalled.OtherOwner();
				var refused = Text(found, "error");
				return new VaultInstalled.Refused(refused is not null ? RootJob.Prefix(refused, 300) : GaveNoReason);
			}

			var recipient = Text(found, "recipient");
			var fleet = Text(found, "fleet");
			return recipient is not null && AgeRecipient.IsValid(recipient) && fleet is not null && IsFleet(fleet)
				? new VaultInstalled.Ready(recipient, fleet) : new VaultInstalled.Refused(NoKeyToRead);
		}

		return null;
	}

	// The central vault pin's refusal of the printed key against the one held, if any.
	public static string? PinRefusal(string printed, string held, bool setUp) =>
		CentralVaultPin.Refusal(printed, held, setUp);

	// A refusal unless the tailnet (`tailscale status --json`) names the target host as the same node as the hub.
	public static string? HubMachineStop(string targetHost, System.Uri hub, string machine, string tailscaleStatus)
	{
		var hubHost = hub.Host;
		var hubNode = TailnetNodes.Node(hubHost, tailscaleStatus);
		// If the hub host names no single node, the refusal names the hub, not the target.
		if (hubNode is null) return VaultPins.TailscaleSaysOther(hubHost, machine);

		return TailnetNodes.Node(targetHost, tailscaleStatus) == hubNode ? null :
			VaultPins.TailscaleSaysOther(targetHost, machine);
	}

	/// <summary>
	/// Sixteen lowercase hex digits; uppercase letters fail.
	/// </summary>
	internal static bool IsFleet(string text) => text.Length == 16 && text.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');

	private static string? Text(JsonElement found, string name) =>
		found.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

// Checks an age recipient: bech32 with the "age" prefix and a 32-byte key.
internal static class AgeRecipient
{
	private const string Alphabet = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";

	// bech32: 32-byte key and 6-character checksum after the prefix, lowercase, and the checksum running over the prefix too.
	public static bool IsValid(string recipient)
	{
		if (recipient.Length != 62 || !recipient.StartsWith("age1", System.StringComparison.Ordinal)) return false;

		var data = recipient[4..].Select(c => Alphabet.IndexOf(c)).ToList();
		if (data.Contains(-1)) return false;

		const string prefix = "age";
		// Bech32 expands the prefix before the checksum: each character's high bits, a 0
		// separator, then each character's low 5 bits. A residue of 1 is the bech32 constant.
		var values = prefix.Select(c => c >> 5).Append(0).Concat(prefix.Select(c => c & 31)).Concat(data);
		if (Polymod(values) != 1) return false;

		var acc = 0;
		var bits = 0;
		var n = 0;
		foreach (var v in data.Take(data.Count - 6))
		{
			acc = (acc << 5) | v;
			bits += 5;
			while (bits >= 8) { bits -= 8; n++; }
			acc &= (1 << bits) - 1;
		}

		// 58 characters follow "age1": 52 data characters and a 6-character checksum. 52 × 5 = 260
		// bits gives exactly 32 bytes, plus 4 leftover bits that must all be zero.
		return bits < 5 && acc == 0 && n == 32;
	}

	internal static uint Polymod(IEnumerable<int> values)
	{
		uint[] generator = [0x3b6a57b2, 0x26508e6d, 0x1ea119fa, 0x3d4233dd, 0x2a1462b3];
		uint chk = 1;
		foreach (var value in values)
		{
			// The top 5 bits are taken before the shift drops them; each set bit folds in its
			// generator value.
			var top = chk >> 25;
			chk = ((chk & 0x1ffffff) << 5) ^ (uint)value;
			for (var i = 0; i < 5; i++) if (((top >> i) & 1) == 1) chk ^= generator[i];
		}

		return chk;
	}
}
