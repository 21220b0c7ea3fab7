/*
 * Holds one entry of a reporting-lines body: an agent, the agent it reports to, and its role, each
 * a required JSON string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record HubWireSetReportingLinesBodyLinesItem
    {
        [JsonPropertyName("agent")]
        public required string Agent { get; init; }

        [JsonPropertyName("reports_to")]
        public required string ReportsTo { get; init; }

        [JsonPropertyName("role")]
        public required string Role { get; init; }
    }
}
