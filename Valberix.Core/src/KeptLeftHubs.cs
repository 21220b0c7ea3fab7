/*
 * Wraps one list of strings; the property is init-only but the list stays mutable.
 */
using System.Collections.Generic;

namespace Valberix.Core;

internal sealed record KeptLeftHubs(List<string> Hubs);
