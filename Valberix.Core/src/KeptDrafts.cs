/*
 * Bundles two string-to-string dictionaries; record equality checks dictionary references, not
 * entries.
 */
using System.Collections.Generic;

namespace Valberix.Core;

internal sealed record KeptDrafts(Dictionary<string, string> Agents, Dictionary<string, string> Answers);
