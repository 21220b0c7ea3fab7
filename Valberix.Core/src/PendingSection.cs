/*
 * Groups a pending item's title, detail, value, warning flag, text, action and footer.
 */
namespace Valberix.Core;

public sealed record PendingSection(string Title, string Detail, string Value, bool Warning, string Text, WriteAction Action, string Footer);
