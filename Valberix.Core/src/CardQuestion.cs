namespace Valberix.Core;

// One question in a card's round of questions: its label, the options it
// offers, the question text, the recommended option, and its ends.
public sealed record CardQuestion(string Label, ValueList<string> Options, string Question, string Recommended, ValueList<string> Ends);
