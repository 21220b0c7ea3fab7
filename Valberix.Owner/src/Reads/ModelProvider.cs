namespace Valberix.Owner.Reads;

/// <summary>
/// The account catalogue's providers, in the scope that builds and reads the editor, before a
/// feature asks to name one.
/// </summary>
public enum ModelProvider
{
    /// <summary>
    /// Declaration order sets the values 0 to 5, so inserting a member renumbers later ones.
    /// </summary>
    Gemini,
    Grok,
    OpenCodeGo,
    OpenRouter,
    OllamaCloud,
    Own,
}
