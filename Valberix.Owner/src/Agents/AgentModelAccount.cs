/*
 * Links one agent to one model account, carrying its label, limits and command-line descriptor
 * under explicit snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents
{
    public sealed record AgentModelAccount
    {
        [JsonPropertyName("agent_id")]
        public required string AgentID { get; init; }

        [JsonPropertyName("model_account_id")]
        public required string ModelAccountID { get; init; }

        [JsonPropertyName("label")]
        public required string Label { get; init; }

        [JsonPropertyName("limits")]
        public required AccountLimits Limits { get; init; }

        /// <summary>
        /// Required means it must be set when the object is created, though null is still an
        /// accepted value.
        /// </summary>
        [JsonPropertyName("cli")]
        public required CLIDescriptor? CLI { get; init; }

        /// <summary>
        /// Problem and Shares are optional and are left out of written JSON whenever they are null.
        /// </summary>
        [JsonPropertyName("account_problem")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AccountProblem? Problem { get; init; }

        [JsonPropertyName("account_shares")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AccountShares? Shares { get; init; }
    }
}
