namespace Valberix.Setup.FirstRun;

/// <summary>
/// What the first run hands over to when it ends: keeping the chosen provider, signing in with it, or nothing.
/// </summary>
public abstract record FirstRunHandover
{
    /// <summary>
    /// The constructor is protected so only the nested records below derive from it.
    /// </summary>
    protected FirstRunHandover() { }

    public sealed record Keep(string Provider) : FirstRunHandover;
    public sealed record SignIn(string Provider) : FirstRunHandover;
    public sealed record None : FirstRunHandover;

    /// <summary>
    /// Sign-in needs a placed, one-server install that writes, runs the chosen provider and hasn't
    /// asked.
    /// </summary>
    public static FirstRunHandover Of(string? chosen, bool? placed, string? runtime, bool installedOneServer, bool writes, bool asked) =>
        chosen is null || placed is not { } a ? new None() :
        !a ? new Keep(chosen) :
        installedOneServer && runtime == chosen && writes && !asked ? new SignIn(chosen) :
        new None();
}
