using Microsoft.UI.Xaml;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// A step's field for a pasted key or token: Return sends the trimmed words when
/// <c>accept</c> takes them, and marks the field wrong when it doesn't. While <c>open</c> says no,
/// Return is left to the page.
/// </summary>
internal sealed class PasteField
{
    readonly StepField field;
    readonly Func<string, bool> accept;
    readonly Action<string> send;
    readonly Func<bool> open;

    public PasteField(string words, string id, Func<string, bool> accept, Action<string> send,
        Func<bool>? open = null)
    {
        field = new StepField(words, id);
        this.accept = accept;
        this.send = send;
        this.open = open ?? (() => true);
        // Typing again takes the wrong mark away.
        field.Box.TextChanged += (_, _) => field.Wrong = false;
    }

    /// <summary>The field as it is placed on the page.</summary>
    public FrameworkElement Field => field;

    /// <summary>Return in the field: true when it was taken (sent, or refused and marked).</summary>
    public bool Enter()
    {
        if (!open()) return false;
        var text = field.Box.Text.Trim();
        if (text.Length == 0) return false;
        if (!accept(text))
        {
            field.Wrong = true;
            return true;
        }
        send(text);
        return true;
    }
}
