namespace Valberix.Setup.Cloud;

/// <summary>The provider wants its credentials again before it lists anything: the token held is asked for anew.</summary>
public sealed class CloudNeedsAuth : Exception
{
    public CloudNeedsAuth(CloudProvider provider)
        : base($"{provider.Name()} wants its token again. Make a new one and paste it.")
    {
        Provider = provider;
    }

    public CloudProvider Provider { get; }
}
