/*
 * One keyed, titled block of an agent profile; ProfileInput decides which Key values are accepted
 * and how long Title and Text may be.
 */
namespace Valberix.Owner.Agents;

public sealed record ProfileSection
{
	public ProfileSection(string Key, string Title, string Text)
	{
		this.Key = Key;
		this.Title = Title;
		this.Text = Text;
	}

	public string Key { get; init; }

	public string Title { get; init; }

	public string Text { get; init; }

	public void Deconstruct(out string Key, out string Title, out string Text)
	{
		Key = this.Key;
		Title = this.Title;
		Text = this.Text;
	}
}
