namespace Valberix.Owner.Vault;

/// <summary>An action pill: the step it means, the words, whether it does anything now, whether it
/// is the primary one, and an optional text shown on hover. The model says WHAT a button
/// means; the view paints it.</summary>
public sealed record KeyFormButton(KeyButton Is, string Words, bool Enabled,
    bool Primary = false, string? Hover = null);
