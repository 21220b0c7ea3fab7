using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Request body for <c>POST /v1/agents/chatapp/provision/link-chatapp</c>
/// (App §39.5.3d.1). Re-issues a provision nonce over a stored <c>server_assigned_id</c>
/// — the recovery flow for the planned interrupt window between "DB registered" and
/// "DB attached" (kill-mid-flow test). The Hub looks up its <c>server_pubkey_hex</c>
/// from the row, gzips and re-emits the <c>hub_db.add_db_command</c> template, and
/// the App can then run the AddToDB worker as if the original issuance had succeeded.
/// </summary>
public sealed record HubWireLinkChatAppBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// The body carries only db and request_id. The Hub fills in the key and template from its
    /// stored row.
    /// </summary>
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
