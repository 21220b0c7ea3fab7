namespace Valberix.Core;

// The presses made on a question page: the hub, the database, and the indexes
// of the options pressed.
public sealed record QuestionPresses(Uri Hub, string Database, ValueList<int> Pressed);
