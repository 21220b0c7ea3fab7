/*
 * Carry the account save and delete requests posted to the team accounts route, and the receipt
 * that comes back, which ModelAccountsClient matches against its request id, account and deletion
 * flag.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record SaveAccountAsk(
    string BaseSha256,
    string Account,
    string Provider,
    string Title,
    string? Kind = null,
    string? Secret = null,
    string? Address = null,
    string? Model = null);

public sealed record DeleteAccountAsk(
    string BaseSha256,
    string Account,
    bool Delete = true);

public sealed record ModelAccountReceipt(
    bool Ok,
    string RequestId,
    string Account,
    string? Sha256 = null,
    string? Revision = null,
    bool Changed = false,
    bool Deleted = false);
