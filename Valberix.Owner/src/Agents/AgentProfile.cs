/*
 * Holds an agent's stored profile: its path, its Sha256 string, the parsed sections and the full
 * text. Id and Entries are derived on each read, with Id echoing Agent and Entries built from
 * Sections, and both are kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record AgentProfile
{
	public AgentProfile(string Agent, string Path, string Sha256, IReadOnlyList<ProfileSection> Sections, string Text)
	{
		this.Agent = Agent;
		this.Path = Path;
		this.Sha256 = Sha256;
		this.Sections = Sections;
		this.Text = Text;
	}

	public string Agent { get; init; }

	public string Path { get; init; }

	public string Sha256 { get; init; }

	public IReadOnlyList<ProfileSection> Sections { get; init; }

	public string Text { get; init; }

	[JsonIgnore]
	public string Id => this.Agent;

	[JsonIgnore]
	public IReadOnlyList<ProfileSectionEntry> Entries => ProfileSectionEntry.Entries(this.Sections);

	public void Deconstruct(out string Agent, out string Path, out string Sha256, out IReadOnlyList<ProfileSection> Sections, out string Text)
	{
		Agent = this.Agent;
		Path = this.Path;
		Sha256 = this.Sha256;
		Sections = this.Sections;
		Text = this.Text;
	}
}
