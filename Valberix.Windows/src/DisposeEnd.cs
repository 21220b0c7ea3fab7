namespace Valberix.Windows;

/// <summary>The end of a dispose that nothing awaits: a failure goes to the handler given.</summary>
internal static class DisposeEnd
{
    public static async void Ended(ValueTask end, Action<Exception> failed)
    {
        try { await end; }
        catch (Exception e) { failed(e); }
    }
}
