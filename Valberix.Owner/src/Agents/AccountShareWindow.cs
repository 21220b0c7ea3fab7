/*
 * A labelled account window; Main set to true marks the window that AccountShare.MainLabel
 * reports.
 */
namespace Valberix.Owner.Agents;

public sealed record AccountShareWindow
{
	public AccountShareWindow(string Label, bool? Main = null)
	{
		this.Label = Label;
		this.Main = Main;
	}

	public string Label { get; init; }

	public bool? Main { get; init; }

	public void Deconstruct(out string Label, out bool? Main)
	{
		Label = this.Label;
		Main = this.Main;
	}
}
