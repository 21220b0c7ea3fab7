/*
 * Pairs a HeldComputer with a Changed flag; record equality compares both values.
 */
namespace Valberix.Core;

internal sealed record ComputerAnswer(HeldComputer OwnerComputer, bool Changed);
