/*
 * Value sets for vault key forms: buttons, where a form shows, row value kinds, replace plans,
 * seal key states and secret form phases.
 */
namespace Valberix.Owner.Vault;

public enum KeyButton
{
    Clarify,
    Decline,
    Cancel,
    Save,
    TryAgain,
    Done,
}

public enum KeyFormAt
{
    Card,
    Step,
    Sheet,
}

public enum KeyRowValue
{
    Code,
    Text,
    CodeText,
    Secret,
    Kind,
    AddSeed,
}

public enum ReplacePlan
{
    Replace,
    Gone,
    NotYet,
    InStore,
}

public enum SealKeyState
{
    Key,
    NoVault,
    NoPin,
    OtherKey,
    NoRecovery,
}

public enum SecretFormPhase
{
    Form,
    NoVault,
    Saved,
}
