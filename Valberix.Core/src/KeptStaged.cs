/*
 * Maps each string key to its own list of KeptFile entries.
 */
using System.Collections.Generic;

namespace Valberix.Core;

internal sealed record KeptStaged(Dictionary<string, List<KeptFile>> Composers);
