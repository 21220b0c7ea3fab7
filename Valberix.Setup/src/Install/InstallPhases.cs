namespace Valberix.Setup.Install;

/// <summary>
/// Where an install stands, in plain words, from the progress a command has printed so far.
/// <para>
/// The install prints one line as each step of it finishes. Each step is given a number of
/// seconds, so the steps not finished yet give the time left. Each phase's share of done
/// comes from its steps, and from the numbered heading lines of a step that prints them.
/// </para>
/// </summary>
public sealed partial record InstallPhases
{
    /// <summary>The phase on screen, an index into <see cref="Names"/>, or their count once all is done.</summary>
    public int Current { get; }

    /// <summary>The minutes left. Null once the running step has gone past its time or cannot be reached.</summary>
    public int? MinutesLeft { get; }

    /// <summary>The words for the step the install is on.</summary>
    public string? Status { get; }

    /// <summary>How far each phase is done, from 0 to 1.</summary>
    public IReadOnlyList<double> Parts { get; }

    /// <summary>The step the install is on, or null once all are done.</summary>
    public string? Step { get; }

    /// <summary>Whether the running step cannot reach the server.</summary>
    public bool Unreachable { get; }

    /// <summary>Whether the step the install is on last printed a heading that is not listed.</summary>
    internal bool HeadingUnknown { get; }

    private InstallPhases(int current, int? minutesLeft, string? status, IReadOnlyList<double> parts,
                          string? step, bool unreachable, bool headingUnknown)
    {
        Current = current;
        MinutesLeft = minutesLeft;
        Status = status;
        Parts = parts;
        Step = step;
        Unreachable = unreachable;
        HeadingUnknown = headingUnknown;
    }

    /// <summary>The same install with the shares, phase on screen, and words given.</summary>
    internal InstallPhases Held(IReadOnlyList<double> parts, int current, string? status) =>
        new(current, MinutesLeft, status, parts, Step, Unreachable, HeadingUnknown);

    // ---- Where an install stands, from what it has printed ----

    /// <summary>
    /// Turns what an install has printed into the phases, the time left, and the words for
    /// the current step. <paramref name="planned"/> is the steps the plan lists and
    /// <paramref name="runningFor"/> the seconds the running step has run for. Null until
    /// the network step is known.
    /// </summary>
    public static InstallPhases? Of(IReadOnlyList<InstallProgress> reported,
                                    IReadOnlyList<string>? planned = null, double runningFor = 0)
    {
        // Reported steps keep their printed order. Planned steps not reported yet follow as
        // waiting ones, in plan order, and a planned id already reported is not added twice.
        var known = reported.Select(r => r.Step).ToHashSet();
        List<InstallProgress> steps =
        [
            .. reported,
            .. (planned ?? []).Where(id => !known.Contains(id))
                   .Select(id => new InstallProgress(id, id, "", ProgressState.Waiting, null, null, false))
        ];
        // The network step splits the steps into phases, so without it no phase can be placed.
        int network = steps.FindIndex(s => s.Step == "network");
        if (network < 0) return null;

        // The phase each step works on: the VPS before the network, then the network, the
        // install, and the checks for the verify step.
        int PhaseOf(int index) =>
            index < network ? 0 : index == network ? 1 : steps[index].Step == "verify" ? 3 : 2;

        // The phase on screen: the one the first step that has not finished works on.
        List<int> unfinished = Enumerable.Range(0, steps.Count).Where(i => steps[i].State != ProgressState.Done).ToList();
        // A failed step counts as not finished, so it holds the phase on screen. With every step
        // done this is Names.Count, one past the last phase.
        int current = unfinished.Count > 0 ? PhaseOf(unfinished[0]) : Names.Count;

        // The seconds the steps not finished yet are given.
        int StepSeconds(int index) => Seconds.TryGetValue(steps[index].Step, out var s) ? s : OtherStep;
        int before = unfinished.Sum(StepSeconds);

        // How long the running step is given, and whether it cannot reach the server. Past
        // that time, or unreachable, no time left is shown.
        int? runningOverMax = unfinished.Count > 0 && steps[unfinished[0]].State == ProgressState.Running
                              ? StepSeconds(unfinished[0]) : null;
        bool longer = unfinished.Count > 0 && steps[unfinished[0]].State == ProgressState.Running
                      && steps[unfinished[0]].Unreachable;
        bool pastWhatIsPlanned = runningOverMax is int max && (runningFor > max || longer);

        // What the running step has used of its time, always leaving it the time of another step.
        int used = runningOverMax is int allowed
                   ? Math.Min(Math.Max(0, (int)runningFor), Math.Max(0, allowed - OtherStep)) : 0;
        // Example: wait_ready (650 s) running for 200 s, with verify (75 s) after it: used is 200,
        // so ceil(525 / 60) = 9 minutes. At 640 s, used stops at 620, so 2 minutes stay shown
        // until 650 s passes and this turns null.
        int? minutesLeft = pastWhatIsPlanned ? null : (int)Math.Ceiling((before - used) / 60d);

        // Any step named join marks a server that joins, which picks the join headings and words.
        bool joining = steps.Any(s => s.Step == "join");
        string? status = unfinished.Count > 0 ? StatusOf(steps[unfinished[0]], joining) : null;
        bool headingUnknown = unfinished.Count > 0 && HeadingOf(steps[unfinished[0]], joining) == HeadingLine.Unknown;

        // Of each phase, how many units there are for this install and how many are done.
        // A step with numbered heading lines counts each of them as one more unit; while it
        // runs, the headings before the last one it printed are done.
        int[] units = new int[Names.Count], ended = new int[Names.Count];
        for (int i = 0; i < steps.Count; i++)
        {
            int phase = PhaseOf(i);
            int count = InstallerHeadings.TryGetValue(steps[i].Step, out int n) ? n : 0;
            // Example: wait_ready is 1 + 19 = 20 units, its own finish plus one for each heading.
            units[phase] += 1 + count;
            switch (steps[i].State)
            {
                // A failed step adds to the units but counts none of them as done.
                case ProgressState.Waiting or ProgressState.Failed:
                    break;
                case ProgressState.Done:
                    ended[phase] += 1 + count;
                    break;
                case ProgressState.Running:
                    int? number = steps[i].Lines.Select(InstallerStepNumber).LastOrDefault(n => n is not null);
                    // A last printed heading of 5 gives 4 done. No heading gives 0, and a number
                    // past the count gives no more than the count. The step's own unit counts only
                    // once it is done.
                    ended[phase] += Math.Min(count, Math.Max(0, (number ?? 1) - 1));
                    break;
            }
        }

        // A phase without steps counts as done once it lies before the one on screen.
        List<double> parts = Enumerable.Range(0, Names.Count)
            .Select(p => units[p] > 0 ? (double)ended[p] / units[p] : p < current ? 1.0 : 0.0)
            .ToList();

        // Step and Unreachable describe the first unfinished step, and Unreachable is set only
        // while that step runs.
        return new InstallPhases(current, minutesLeft, status, parts,
                                 unfinished.Count > 0 ? steps[unfinished[0]].Step : null, longer, headingUnknown);
    }
}
