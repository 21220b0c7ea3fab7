/*
 * Plain value sets for agent code: which agent setting is edited, what news a memory has, what a
 * move press does, how a profile rebase ended, how saves ended, and vault access and action.
 */
namespace Valberix.Owner.Agents;

public enum AgentSettingField
{
    Role,
    ReportsTo,
    Model,
    Capabilities,
    Screen,
}

public enum MemoryNews
{
    DeadEnd,
    Stale,
    Contradicted,
}

public enum MovePress
{
    Nothing,
    Confirm,
    RootStepFirst,
    Move,
}

public enum ProfileRebase
{
    Unchanged,
    SectionChanged,
    Gone,
}

public enum ProfileSaveOutcomeKind
{
    Saved,
    ChangedMeanwhile,
    ChangedElsewhere,
    Gone,
    Refused,
    Waiting,
    GenerationChanged,
}

public enum SettingSaveOutcomeKind
{
    Saved,
    ChangedElsewhere,
    Refused,
    GenerationChanged,
}

public enum VaultAccess
{
    Broker,
    None,
}

public enum VaultAction
{
    Grant,
    Revoke,
}
