/*
 * Pairs a Context string with a map from string keys to double values.
 */
using System.Collections.Generic;

namespace Valberix.Core;

internal sealed record KeptSeen(string Context, Dictionary<string, double> Seen);
