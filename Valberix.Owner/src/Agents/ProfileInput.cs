/*
 * Checks the sections an owner submits against the hub's rules and serializes them; Payload throws
 * for any input that IsValid rejects.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Agents;

public sealed record ProfileInput
{
	public ProfileInput(IReadOnlyList<ProfileSection> Sections)
	{
		this.Sections = Sections;
	}

	/// <summary>The UTF-8 bytes of the payload, which stay under the hub's 32 KB wire limit.</summary>
	public const int WireLimit = 32000;

	public IReadOnlyList<ProfileSection> Sections { get; init; }

	/// <summary>
	/// Counts the UTF-8 bytes of each title and text plus 12 per non-null section: title "Role"
	/// with text "Hi" counts 4 + 2 + 12 = 18.
	/// </summary>
	[JsonIgnore]
	public int WireSize => this.Sections.Sum(s => s == null ? 0 : Encoding.UTF8.GetByteCount(s.Title) + Encoding.UTF8.GetByteCount(s.Text) + 12);

	/// <summary>
	/// Accepts 1–16 sections, with each Required key exactly once, each Optional key at most once,
	/// and any other key only as "other". Titles need 1–80 runes without '*' or line breaks, and
	/// texts must be non-blank with at most 8000 runes. WireSize runs last, after Sections is known
	/// to be non-null.
	/// </summary>
	[JsonIgnore]
	public bool IsValid => this.Sections != null && this.Sections.Count is >= 1 and <= 16 && this.Sections.All(s => s != null) && ProfileGuide.Required.All(key => this.Sections.Count(s => s.Key == key) == 1) && ProfileGuide.Optional.All(key => this.Sections.Count(s => s.Key == key) <= 1) && this.Sections.All(s => (ProfileGuide.Required.Contains(s.Key) || ProfileGuide.Optional.Contains(s.Key) || s.Key == "other") && s.Title.Length > 0 && TextRunes.RuneCount(s.Title) <= 80 && !s.Title.Contains('*') && !s.Title.Contains('\n') && !s.Title.Contains('\r') && !string.IsNullOrWhiteSpace(s.Text) && TextRunes.RuneCount(s.Text) <= 8000) && this.WireSize <= WireLimit;

	public string Payload()
	{
		if(!this.IsValid) throw HubException.InvalidResponse("POST /ui/profiles", "profile input breaks a hub rule");
		return JsonSerializer.Serialize(this, ProfilesJson.Default.ProfileInput);
	}

	public void Deconstruct(out IReadOnlyList<ProfileSection> Sections)
	{
		Sections = this.Sections;
	}
}
