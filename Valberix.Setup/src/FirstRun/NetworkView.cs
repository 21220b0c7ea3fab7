namespace Valberix.Setup.FirstRun;

/// <summary>
/// Where the network key step is up to: asked for and showed, or pressed and not
/// accepted. Grading the key itself stays with the remote program, so this holds
/// nothing but what was last said about it.
/// </summary>
public sealed record NetworkView(bool Pressed, string? Failure)
{
    /// <summary>Nothing pressed yet.</summary>
    public static NetworkView Start { get; } = new(false, null);
}
