namespace Valberix.Core;

/// <summary>A place in the app the user can be shown.</summary>
public sealed record Page(PageKind Kind, string? Agent = null, long? Task = null)
{
    /// <summary>
    /// Shared instances. Pages are records, so new(PageKind.Needs) compares equal to Needs by
    /// value.
    /// </summary>
    public static readonly Page Needs = new(PageKind.Needs);
    public static readonly Page Tasks = new(PageKind.Tasks);
    public static readonly Page Settings = new(PageKind.Settings);
    public static readonly Page AddThisPc = new(PageKind.AddThisPc);
    public static readonly Page Welcome = new(PageKind.Welcome);

    /// <summary>The chat with one agent.</summary>
    public static Page Chat(string agent)
        => new(PageKind.Chat, agent);

    /// <summary>One task, by its id.</summary>
    public static Page OfTask(long id)
        => new(PageKind.Task, null, id);
}
