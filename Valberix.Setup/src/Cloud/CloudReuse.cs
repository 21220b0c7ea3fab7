namespace Valberix.Setup.Cloud;

/// <summary>
/// A pick a reuse run is replayed with: either a server to place on, or an installation to reuse.
/// </summary>
public abstract record CloudReuse
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so every pick is Place or
    /// Install.
    /// </summary>
    private CloudReuse()
    {
    }

    /// <summary>
    /// A server to place on.
    /// </summary>
    public sealed record Place(string Server) : CloudReuse;

    /// <summary>
    /// An installation to reuse, by its address.
    /// </summary>
    public sealed record Install(string Address) : CloudReuse;
}
