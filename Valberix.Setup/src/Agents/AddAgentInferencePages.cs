namespace Valberix.Setup.Agents;

using Valberix.Owner.Reads;

/// <summary>
/// The step the provider picker stands on: Choices is the
/// provider grid for a new agent, Sellers the provider grid for
/// another account, Address the bring-your-own-runtime address
/// form, Key the pasted key, and Model the pick of a model
/// against a key. Key and Model name the provider they stand in.
/// </summary>
public enum OtherModelsPageKind
{
    Choices = 0,
    Sellers = 1,
    Address = 2,
    Key = 3,
    Model = 4
}

/// <summary>
/// Which provider step, and for which provider where there is
/// one: Key and Model carry one, the other steps don't.
/// </summary>
public sealed record OtherModelsPage(
    OtherModelsPageKind Kind,
    ModelProvider? Provider = default)
{
    public static readonly OtherModelsPage Choices =
        new(OtherModelsPageKind.Choices);

    public static readonly OtherModelsPage Sellers =
        new(OtherModelsPageKind.Sellers);

    public static readonly OtherModelsPage Address =
        new(OtherModelsPageKind.Address);

    /// <summary>
    /// Key and Model pages should be built through these factories so they carry a provider. The
    /// record constructor itself accepts a null one.
    /// </summary>
    public static OtherModelsPage Key(ModelProvider provider)
        => new(OtherModelsPageKind.Key, provider);

    public static OtherModelsPage Model(ModelProvider provider)
        => new(OtherModelsPageKind.Model, provider);
}

/// <summary>
/// What the Add Account flow turns into: a well-known provider's
/// account, or a bring-your-own runtime named by its runtime.
/// </summary>
public abstract record AddAgentChoice
{
    /// <summary>
    /// The private constructor means only records nested in this type can derive from it, so a
    /// choice is a Plan or an Account.
    /// </summary>
    private AddAgentChoice()
    {
    }

    public sealed record Plan(string Runtime) : AddAgentChoice;

    public sealed record Account(ModelProvider Provider) : AddAgentChoice;

    /// <summary>
    /// A Plan is never an account, even when its runtime matches a provider's.
    /// </summary>
    public bool IsAccount => this is Account;

    /// <summary>
    /// The runtime named at the end, which the picker's model
    /// turn is phrased against.
    /// </summary>
    public string RuntimeName =>
        this switch
        {
            Plan plan => plan.Runtime,
            Account account => ModelProviders.Runtime(account.Provider),
            _ => "codex"
        };
}

/// <summary>
/// What one press of enter did: nothing, adding (which may or
/// may not hand off), or handed off.
/// </summary>
public enum AddAgentPressKind
{
    None = 0,
    Adding = 1,
    HandedOff = 2
}

public sealed record AddAgentPress(
    AddAgentPressKind Kind,
    bool HandsOff = false)
{
    public static readonly AddAgentPress None =
        new(AddAgentPressKind.None);

    /// <summary>
    /// HandsOff is set here so that reading the flag directly agrees with IsHandingOff.
    /// </summary>
    public static readonly AddAgentPress HandedOff =
        new(AddAgentPressKind.HandedOff, HandsOff: true);

    public static AddAgentPress Adding(bool handsOff)
        => new(AddAgentPressKind.Adding, handsOff);

    /// <summary>
    /// Only Adding defers to the HandsOff flag. None reports false even if it was constructed with
    /// HandsOff true.
    /// </summary>
    public bool IsHandingOff =>
        Kind switch
        {
            AddAgentPressKind.HandedOff => true,
            AddAgentPressKind.Adding => HandsOff,
            _ => false
        };
}

/// <summary>
/// How the Add Account flow stood down: the account added, a
/// refusal shown on the page with its line, a refusal here, or
/// the live generation changing under it.
/// </summary>
public enum AddAccountOutcomeKind
{
    Added = 0,
    RefusedOnPage = 1,
    RefusedHere = 2,
    GenerationChanged = 3
}

public sealed record AddAccountOutcome(
    AddAccountOutcomeKind Kind,
    string? Line = null)
{
    public static readonly AddAccountOutcome Added =
        new(AddAccountOutcomeKind.Added);

    /// <summary>
    /// This is the only outcome that carries a Line. Every other one leaves it null.
    /// </summary>
    public static AddAccountOutcome RefusedOnPage(string line)
        => new(AddAccountOutcomeKind.RefusedOnPage, line);

    public static readonly AddAccountOutcome RefusedHere =
        new(AddAccountOutcomeKind.RefusedHere);

    public static readonly AddAccountOutcome GenerationChanged =
        new(AddAccountOutcomeKind.GenerationChanged);
}
