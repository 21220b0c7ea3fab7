using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Valberix.Core;

/// <summary>
/// The pairing code (specs/PairingCode.md) and the hub's place on the network. Pure
/// logic, so the shape of a code is tested here and never spelled again as a new
/// constant. The Mac shows eight characters in two halves; the whole code is thirteen.
///
/// The whole code puts five letters ahead of the eight: twenty-two bits of the hub's
/// place and a three-bit check over that place and the code.
/// </summary>
public static class PairingCode
{
	/// <summary>Thirty-two letters and digits, without I, O, 0 and 1.</summary>
	public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

	/// <summary>The port a hub listens on.</summary>
	public const int Port = 8765;

	/// <summary>The 100.64.0.0/10 range hubs are placed in; a place is the twenty-two bits
	/// of an address below this prefix.</summary>
	const uint Network = 0x64400000;

	/// <summary>What the English said about a code too short to say anything.</summary>
	public const string CodeWords = "A code is eight characters, as the Mac app shows it (XXXX-XXXX).";

	/// <summary>The word to a code carrying another hub; the known one is never displaced.</summary>
	public const string OtherHubWords = CodeWords;

	/// <summary>The word to Find a code before anyone told us where the hub is.</summary>
	public const string NoHubWords = "Give your hub's address in Settings first.";

	/// <summary>The word to a refusal, and to a code never heard back.</summary>
	public const string NotReachedWords = "The code did not reach the hub. Paste it again.";

	/// <summary>The word to a hub we cannot reach.</summary>
	public const string NotOnNetworkWords = "This PC is not on your private network. Open Tailscale, then press again.";

	/// <summary>
	/// The thirteen-character code for an eight-character one and the hub it belongs to:
	/// five letters of place and check, a hyphen, then the code. A code not in the
	/// XXXX-XXXX form, or a hub with no place on the network, keeps the code as handed in.
	/// </summary>
	public static string Shown(string hub, string code)
	{
		// The pattern is upper-case only and anchored, so "abcd-efgh" or a code with spaces keeps
		// its text as handed in.
		if (!Regex.IsMatch(code, "^[" + Alphabet + "]{4}-[" + Alphabet + "]{4}$") || Place(hub) is not { } place)
		{
			return code;
		}

		// The code's eight values.
		var indices = code.Where(c => c != '-').Select(c => Alphabet.IndexOf(c)).ToList();

		// The place, then three bits of check over the place and the code.
		var head = place << 3 | Check(place, indices);
		// The head is twenty-five bits, five letters of five bits each, so the shifts run 20, 15,
		// 10, 5, 0. Place 5 with check 2 gives 5 << 3 | 2 = 42, the letters AAABL.
		return new string(Enumerable.Range(0, 5)
			.Select(i => Alphabet[(int)((head >> (20 - (5 * i))) & 31)]).ToArray()) + "-" + code;
	}

	/// <summary>
	/// The typed text upper-cased and without its gaps, or null if any other character is
	/// not in the alphabet.
	/// </summary>
	public static string? Letters(string typed)
	{
		var letters = new StringBuilder();
		// Only ASCII a to z are upper-cased. Any other letter fails the alphabet test below.
		foreach (var c in typed.Select(c => c is >= 'a' and <= 'z' ? (char)(c - 'a' + 'A') : c))
		{
			// Spaces, tabs, and hyphens are gaps, wherever they fall.
			if (Gap(c))
			{
				continue;
			}

			if (Alphabet.IndexOf(c) < 0)
			{
				return null;
			}

			letters.Append(c);
		}
		return letters.ToString();
	}

	/// <summary>What the paste box made of what was typed (specs/PairingCode.md).</summary>
	public sealed record Reading(Uri? Hub, string Code);

	/// <summary>
	/// The eight characters, reading the thirteen-character form as one together with the
	/// hub its place names, or null if the text is neither or its check fails.
	/// </summary>
	public static Reading? Read(string typed)
	{
		if (Letters(typed) is not { } letters)
		{
			return null;
		}

		var indices = letters.Select(c => Alphabet.IndexOf(c)).ToList();
		switch (indices.Count)
		{
			case 8:
				// No place spoken: the caller keeps whatever it had.
				return new Reading(null, CodeOf(indices));

			case 13:
				// The head's last three bits are the check over its place and the rest of
				// the code.
				var head = indices.Take(5).Aggregate(0u, (sum, value) => (sum << 5) | (uint)value);
				var tail = indices.Skip(5).ToList();
				// The low three bits are the check, and the twenty-two above them are the place. A
				// wrong letter in either the head or the tail usually changes the check.
				if ((head & 7) != Check(head >> 3, tail))
				{
					return null;
				}

				return new Reading(HubAt(head >> 3), CodeOf(tail));

			default:
				return null;
		}
	}

	/// <summary>
	/// The letters of a code, for text that is one. Thirteen letters stand as they are.
	/// Eight stand when the hub has a place that their first five letters do not spell,
	/// or, with no place known, when they are typed as two groups with a first of four.
	/// Anything else stands for nobody.
	/// </summary>
	public static string? Whole(string typed, Uri? hub)
	{
		if (Letters(typed) is not { } letters)
		{
			return null;
		}

		if (letters.Length == 13)
		{
			return letters;
		}

		if (letters.Length != 8)
		{
			return null;
		}

		// Upper-casing keeps the length, so these groups split the same characters that Letters
		// kept.
		var groups = new string(typed.Select(c => Gap(c) ? ' ' : c).ToArray())
			.Split(' ', StringSplitOptions.RemoveEmptyEntries);

		// A first group of five or more letters is no code's.
		if (groups.Length > 1 && groups[0].Length >= 5)
		{
			return null;
		}

		// The hub's place, when it is on the network.
		var place = hub is not null && Place(hub.AbsoluteUri) is { } identify ? identify : (uint?)null;
		if (place is null)
		{
			// With no place to compare, only "ABCD EFGH" or "ABCD-EFGH" stands. "ABCDEFGH" typed
			// as one group does not.
			return groups.Length == 2 && groups[0].Length == 4 ? letters : null;
		}

		var sum = letters.Take(5).Aggregate(0u, (total, letter) => (total << 5) | (uint)Alphabet.IndexOf(letter));
		// Eight letters whose first five spell this hub's place read as the head of a
		// thirteen-letter code cut short, so they stand for nobody.
		return sum >> 3 != place ? letters : null;
	}

	/// <summary>
	/// Where a reading points, whether the reading named that hub itself, and the words
	/// when it goes nowhere. A named hub stands when none is known; a known hub stands
	/// otherwise, unless it is on the network and its place differs from the named one.
	/// </summary>
	public static (Uri Filed, bool Named, string? Error) Target(Reading reading, Uri? known)
	{
		if (reading.Hub is { } named)
		{
			if (known is null)
			{
				return (named, true, null);
			}

			// A known hub off the network is kept as it is.
			return Place(known.AbsoluteUri) is not { } place || place == Place(named.AbsoluteUri)
				? (known, false, null)
				: (null, false, "A code is eight characters, as the Mac app shows it (XXXX-XXXX).");
		}

		return known is not null
			? (known, false, null)
			: (null, false, NoHubWords);
	}

	/// <summary>
	/// The twenty-two bits an address at Port has below the network's prefix, as a place.
	/// Null when an octet is padded - a leading zero reads octal in some parsers - or past
	/// 255, or when the address is not in the network.
	/// </summary>
	public static uint? Place(string hub)
	{
		var match = Regex.Match(
			hub,
			@"^http://([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3}):" + Port + @"/?$");
		if (!match.Success)
		{
			return null;
		}

		uint acc = 0;
		for (var i = 1; i <= 4; i++)
		{
			var group = match.Groups[i].Value;
			// A lone "0" passes. "01" is refused.
			if (group.Length > 1 && group[0] == '0')
			{
				return null;
			}

			// The regex allows up to 999, so 256 to 999 still have to be turned away here.
			if (!uint.TryParse(
				group,
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out var octet) || octet > 255)
			{
				return null;
			}

			acc = (acc << 8) | octet;
		}

		// The twenty-two bits the network's prefix drops: only hubs placed in it.
		return acc >> 22 != Network >> 22 ? null : acc & 0x3FFFFF;
	}

	// Spaces, tabs, and hyphens are the same gap.
	static bool Gap(char c) => char.IsWhiteSpace(c) || c == '-';

	// The hub address for a place inside the network.
	static Uri HubAt(uint place)
	{
		var a = Network | place;
		return new Uri(
			$"http://{Dotted(a)}:{Port}");
	}

	// Four bare octets, high byte first.
	static string Dotted(uint value) =>
		string.Join(
			".",
			new[] { 24, 16, 8, 0 }.Select(shift =>
				((value >> shift) & 255).ToString(CultureInfo.InvariantCulture)));

	// The letters for the values, with a hyphen after the fourth.
	static string CodeOf(IReadOnlyList<int> values)
	{
		var letters = new string(values.Select(v => Alphabet[v]).ToArray());
		// This takes at least five values. Both callers pass exactly eight.
		return letters[..4] + "-" + letters[4..];
	}

	// A three-bit CRC (polynomial x^3 + x + 1) over the place's twenty-two bits and five
	// bits of each value, with three zero bits appended.
	static uint Check(uint place, IReadOnlyList<int> values)
	{
		var bits = new List<uint>();
		for (var i = 0; i < 22; i++)
		{
			bits.Add((place >> (21 - i)) & 1);
		}

		foreach (var value in values)
		{
			for (var i = 0; i < 5; i++)
			{
				bits.Add((uint)((value >> (4 - i)) & 1));
			}
		}

		// The three zero bits make the result the remainder of the message times x^3.
		bits.AddRange(new uint[3]);

		uint guess = 0;
		// Eight values make 22 + 40 + 3 = 65 bits.
		foreach (var bit in bits)
		{
			guess = (guess << 1) | bit;
			// Bit 3 is set, so subtracting the polynomial (11, binary 1011) keeps the remainder
			// within 0 to 7.
			if ((guess & 8) != 0)
			{
				guess ^= 11;
			}
		}

		return guess;
	}
}
