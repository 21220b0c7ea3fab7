namespace Valberix.Core;

/// <summary>
/// The made-by credit, carried in one place so every surface that shows it says the same thing.
/// </summary>
public sealed record Credit(string Line, string Handle, Uri Profile)
{
    /// <summary>
    /// Ends with the separator so a handle or link can follow directly.
    /// </summary>
    public string Words => $"{Line} · ";

    public string OneLine => Words + Handle;

    public static readonly Credit Valberix =
        new("Made by Jane Doe", "@janedoe", new Uri("https://x.com/janedoe"));
}
