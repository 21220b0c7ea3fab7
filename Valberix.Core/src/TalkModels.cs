namespace Valberix.Core;

/// <summary>
/// One line of the conversation, carrying its mood rather than
/// baking it into a string: the renderer picks the tinted row and the
/// transcript stays language the tests can read.
/// </summary>
public sealed record TalkLine(bool Own, string Text, string Agent,
	string AgentLabel, MarkLook Mark)
{
	/// <summary>
	/// What this line comes to in the audible transcript: a
	/// person's own words as the Hand speaks them, the agent's
	/// prefixed by who is speaking - "Label: the text" - because a
	/// screen reader reads only the line.
	/// </summary>
	public string Spoken {
		// Agent lines use AgentLabel, not Agent. An empty label still yields ": text".
		get {
			// For example, label "Helper" and text "Done" are spoken as "Helper: Done". Own lines
			// take their spoken form from Hand instead.
			return Own ? Hand.Spoken(Text) : AgentLabel + ": " + Text;
		}
	}

	/// <summary>
	/// How this line's Hand is posed.
	/// </summary>
	public HandLook Hand { get; init; } = HandLook.His;
}

/// <summary>
/// What the clarify strip shows and which of its actions stand: the
/// strip takes each action as straight data rather than re-deriving
/// the rule from a request.
/// </summary>
public sealed record ClarifyModel
{
	/// <summary>The link's own words.</summary>
	public string LinkWords => "Needs clarification";

	/// <summary>Shown while the question stands.</summary>
	public bool Stands { get; init; }

	/// <summary>What the person typed, as it stands again.</summary>
	public string Draft { get; init; } = "";

	/// <summary>The length that went back with the draft.</summary>
	public int Given { get; init; }

	/// <summary>The caption in the field while it is empty.</summary>
	public string Placeholder { get; init; } = "";

	/// <summary>How a send is asked.</summary>
	public KeyHoldModel KeyHold { get; init; }

	/// <summary>On while there is something to send.</summary>
	public bool CanSend { get; init; }

	/// <summary>What the send button's hover says, in human words.</summary>
	public string SendHover => "Send this message";
}
