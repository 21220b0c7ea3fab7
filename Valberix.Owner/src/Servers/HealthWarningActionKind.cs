namespace Valberix.Owner.Servers;

/// <summary>
/// One of the things an orange mark can say. The store holds the settled data these are
/// computed from, so the hub and the disks need not be read again to move off one.
/// </summary>
public enum HealthWarningActionKind
{
    /// <summary>Write the key down somewhere that is not this hub's disk.</summary>
    SaveCopy,
    /// <summary>The fleet is behind what this page was built for, for these machines.</summary>
    Update,
    /// <summary>The head agent's machine is gone, which may be this machine.</summary>
    OpenAgent,
    /// <summary>Another way onto this machine, then reading again.</summary>
    OpenMachine,
    /// <summary>The name this page has no words for: report it, nothing to install.</summary>
    TellUs,
    /// <summary>Update this machine's fleet from the hub's offers.</summary>
    UpdateFleet,
    /// <summary>Open the reports this machine has shipped and not received.</summary>
    OpenReports,
}
