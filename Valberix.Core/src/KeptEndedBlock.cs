/*
 * Pairs a Hub string with one EndedBlock in a positional record.
 */
namespace Valberix.Core;

internal sealed record KeptEndedBlock(string Hub, EndedBlock Block);
