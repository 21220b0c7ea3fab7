using System.Collections.Generic;
using Valberix.Setup.Install;

namespace Valberix.Setup.Servers;

/// <summary>
/// A machine's last known re-check — the verify checks as the agent observed them, and when
/// the read was taken on that machine's own clock.
/// </summary>
public sealed record KeptChecklist(List<VerifyCheck> Checks, double ReadAt);
