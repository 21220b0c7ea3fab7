namespace Valberix.Core.Members;

/// <summary>
/// One task's non-terminal activity as the shared cell holds it: who runs it, its title, how the
/// task is standing, the line it last said and when it last moved — the numbered rows of the
/// cell for the apps to page.
/// </summary>
public sealed record SharedJob(long N, string Agent, string Title, SharedJobState State, string Line,
    long At);
