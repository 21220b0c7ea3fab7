/*
 * Record of two strings and a list; equality compares the list reference, not its items.
 */
using System.Collections.Generic;

namespace Valberix.Core;

internal sealed record HeldComputer(string Kind, string Label, List<string> Can);
