using System.Collections.Generic;

namespace Valberix.Core;

/// <summary>
/// How the clarify field keeps its draft and its caret while every
/// model publish rebuilds it.
/// </summary>
/// <remarks>
/// The local echo needs no count of scheduled re-assertions: it knows
/// which texts it sent down, so each report is matched against them.
/// </remarks>
public sealed class ClarifyField
{
	/// <summary>
	/// These three hold what the last Show saw, so the next Show can tell whether anything changed.
	/// </summary>
	long? need;
	bool stands;
	int given;
	// The text last set into the field from here.
	string? set;
	// The clarify id whose field was just opened.
	long? cursorFor;

	// Which texts were ours: a report matching one of them is the
	// field catching up with a set, not a person's edit.
	const int EchoesHeld = 8;
	readonly List<string> echoes = new List<string>();

	/// <summary>Marks the field of this clarify id as just opened.</summary>
	public void Opened(long id)
	{
		cursorFor = id;
	}

	/// <summary>
	/// <c>At</c> is what to set into the field: the model's draft when
	/// a question starts standing, changes id or its given length
	/// changes, <c>""</c> when the reply has come, and null when
	/// nothing is to be set or the field already holds that text.
	/// <c>Pull</c> is on when the question stands for the field that
	/// was just opened.
	/// </summary>
	public (string? At, bool Pull) Show(long id, ClarifyModel? model,
		string text)
	{
		bool asked = model?.Stands ?? false;
		string? at = null;
		bool needless;
		// The draft is set again only when the question starts, its id changes or Given changes.
		// Otherwise the field is left alone, keeping the caret.
		if (asked && (!stands || need != id || model!.Given != given)) {
			at = model!.Draft;
		} else if (!asked && stands) {
			// The reply has come.
			at = "";
		}
		// Nothing is set or recorded as an echo when the field already holds it.
		if (at == text) {
			at = null;
		}
		if (at != null) {
			// At most eight echoes are kept, and a ninth evicts the oldest.
			if (echoes.Count == EchoesHeld) {
				echoes.RemoveAt(0);
			}
			echoes.Add(at);
			set = at;
		}
		need = id;
		stands = asked;
		given = model?.Given ?? 0;
		needless = asked && cursorFor == id;
		// The opened mark pulls at most once. It is also dropped once Show runs for another id.
		if (needless || cursorFor != id) {
			cursorFor = null;
		}
		return (at, needless);
	}

	/// <summary>
	/// The clarify id a report of this text belongs to: null for an
	/// echo of a set from here or when no question stands, otherwise
	/// the id of the standing question.
	/// </summary>
	public long? Typed(string text)
	{
		// Reports arrive in order, so a match also consumes older echoes: [a, b, c] with b leaves
		// [c].
		int first = echoes.IndexOf(text);
		if (first >= 0) {
			// An echo of a send: everything back to and including it
			// is consumed.
			echoes.RemoveRange(0, first + 1);
			return null;
		}
		if (set != null && text == set) {
			// The field holds the text last set from here.
			return null;
		}
		// A real edit forgets earlier sets, so later identical text isn't taken for an echo.
		echoes.Clear();
		set = null;
		return stands ? need : null;
	}
}

/// <summary>
/// One question and its answer: <c>Blocks</c> are the message's own
/// render model, <c>Values</c> the cards the answer was built of.
/// </summary>
public sealed record RequestAskedQuestion(string Label, string Text,
	ValueList<MessageBlock> Blocks, ValueList<ValueList<CardValue>> Values);
