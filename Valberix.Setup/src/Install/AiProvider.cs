namespace Valberix.Setup.Install;

/// <summary>The AI provider the first run starts on, as ISetupChoices keeps it.</summary>
public static class AiProvider
{
    public const string CLAUDE = "claude";
}
