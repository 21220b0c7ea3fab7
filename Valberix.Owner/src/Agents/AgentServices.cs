/*
 * Records for team account details and for a server preparation request and its receipt.
 * TeamAccount has no access modifier, so it is internal to the assembly.
 */
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Agents;

sealed record TeamAccount(string? Handle, string? Origin);
public sealed record ServerPrepareAsk(string Machine, string Provider, string TryCode, bool RepeatTry, bool AcceptRender, bool Commit);
public sealed record ServerPrepareReceipt(bool Ok, string Code, string Text, string Reason, string MachineName, string? NextCode, string? Repair, bool CanCommit);
