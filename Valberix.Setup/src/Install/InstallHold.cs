namespace Valberix.Setup.Install;

/// <summary>
/// The most an install's bars have been shown as, and the last line it said, so the bars
/// only move on and a heading with no words of its own keeps the line said before it.
/// </summary>
/// <param name="Parts">How far each phase has been shown as done, or null before anything
/// is held: until then the install's own shares stand.</param>
/// <param name="LineStep">The step a remembered line is held against.</param>
/// <param name="LineWords">The remembered line, shown again while that step prints a
/// heading that has no words of its own.</param>
public sealed record InstallHold(
    IReadOnlyList<double>? Parts = null,
    string? LineStep = null,
    string? LineWords = null)
{
    /// <summary>Nothing held yet: the install's own estimate, and what it said before.</summary>
    public static InstallHold None { get; } = new();

    /// <summary>
    /// What is held once <paramref name="phases"/> is shown: no share lower than it was, and
    /// the step's words remembered when its heading is a known one.
    /// </summary>
    public InstallHold Keep(InstallPhases phases)
    {
        // The first call takes the install's own shares as they are. Later calls keep the higher
        // of held and new, phase by phase.
        var parts = Parts is null ? phases.Parts
                  : Parts.Zip(phases.Parts, Math.Max).ToList();
        // An unknown heading, or a missing step or words, leaves the remembered line as it was.
        return !phases.HeadingUnknown && phases.Step is { } step && phases.Status is { } words
               ? new InstallHold(parts, step, words) : this with { Parts = parts };
    }

    /// <summary>
    /// The install as it is shown now: no share lower than held, the phase on screen no
    /// earlier than the first one not full, and the held line while the same step prints a
    /// heading that has no words of its own.
    /// </summary>
    public InstallPhases Applied(InstallPhases phases)
    {
        // Held words are used only for the same step, so a new step never shows the last step's
        // line.
        string? status = phases.HeadingUnknown && LineStep is { } step && step == phases.Step
                       ? LineWords : phases.Status;
        if (Parts?.Count != phases.Parts.Count)
            return status == phases.Status ? phases : phases.Held(phases.Parts, phases.Current, status);
        var parts = Parts.Zip(phases.Parts, Math.Max).ToList();
        int below = parts.FindIndex(p => p < 1);
        // Example: held [1, 1, 0.4, 0] with Current 1 shows phase 2. With every share full, the
        // install's own phase stands.
        return phases.Held(parts, Math.Max(phases.Current, below >= 0 ? below : phases.Current), status);
    }
}
