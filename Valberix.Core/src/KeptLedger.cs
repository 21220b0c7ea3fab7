/*
 * Holds long values and string warnings, each in a dictionary keyed by string.
 */
using System.Collections.Generic;

namespace Valberix.Core;

internal sealed record KeptLedger(Dictionary<string, long> Seen, Dictionary<string, string> Warnings);
