namespace Valberix.Core;

// One mark of a question's answer: its label, whether it is done, and whether
// it is at hand. A done mark is enabled and takes the value "Done".
public sealed record QuestionMark(string Label, bool Done, bool AtHand)
{
    public const string DoneWords = "Done";

    public bool Enabled => Done;
    /// <summary>
    /// A mark not done takes the empty string, never null.
    /// </summary>
    public string Value => Done ? DoneWords : "";
}
