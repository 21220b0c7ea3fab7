/*
 * Declares AgentBoxes, a record holding a flag, an optional machine name and a read-only list of
 * box names.
 */
using System.Text.Json;
using BouncyCastle=Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Valberix.Core;
using Valberix.Owner.Agents.Vault;
namespace Valberix.Owner.Agents;
sealed record AgentBoxes(bool InOne, string? Machine, IReadOnlyList<string> Boxes);
