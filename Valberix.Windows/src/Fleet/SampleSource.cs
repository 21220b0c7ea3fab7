/*
 * Valberix for Windows — sample answers for the key screens.
 *
 * WHAT
 *   A vault that answers from canned JSON instead of a server, so the
 *   key screens can be shown without one. The scenario picks the
 *   outcome: "key-fits" lists one stored key, "key-saving" never
 *   finishes an intake, "key-failed" refuses a grant.
 */

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Valberix.Core;
using Valberix.Owner.Vault;

namespace Valberix.Windows.Fleet;

public sealed partial class SampleSource : IKeyForms, IFleetSource, IAsyncDisposable
{
    /// <summary>
    /// Stands in for the vault's server by building canned JSON per route. Hub, Database, Features,
    /// Needs and Holders are read from the owning SampleSource's State on every access, so a change
    /// there shows on the next read. The scenario string picks which calls stall or fail.
    /// </summary>
    private sealed class SampleVault : IVaultCalls
    {
        private readonly SampleSource source;
        private readonly string scenario;

        public SampleVault(SampleSource source, string state)
        {
            this.source = source;
            scenario = state;
        }

        public Uri Hub => source.State.Hub;

        public string? Database => source.State.Fleet?.Db;

        public bool WritesNow => true;

        public IReadOnlyList<string> Features =>
            source.State.Fleet?.UiFeatures ?? Array.Empty<string>();

        public IReadOnlyList<OwnerNeed> Needs =>
            source.State.Fleet?.Needs ?? Array.Empty<OwnerNeed>();

        /// <summary>
        /// Only agents whose role is "worker" or "lead", by name; for agents manager (manager) and
        /// wren (worker) this gives ["wren"]. With no fleet it is an empty list.
        /// </summary>
        public IReadOnlyList<string> Holders =>
            source.State.Fleet?.Agents
                .Where(a => a.Role is "worker" or "lead")
                .Select(a => a.Name)
                .ToList()
            ?? new List<string>();

        public DateTimeOffset Now => DateTimeOffset.UtcNow;

        /// <summary>
        /// Ignores limit and cancel. Four routes have answers and any other route throws NoAnswer;
        /// the query is read only for the salts route.
        /// </summary>
        public Task<OwnerAnswer<JsonDocument>> GetAsync(string route, IReadOnlyList<(string, string)>? query, int limit, CancellationToken cancel)
        {
            var db = Quote(Database ?? "");
            // Only the "key-fits" scenario lists one login, whose title and env are both
            // KeyVariable; other scenarios send an empty object.
            var logins = scenario == "key-fits"
                ? "{\"bws://00000003-0000-4000-8000-000000000003\": {\"title\": " + Quote(KeyVariable)
                    + ", \"kind\": \"api_key\", \"env\": " + Quote(KeyVariable) + "}}"
                : "{}";
            var workers = string.Join(", ", new[] { "wren", "theo", "pax", "orla" }.Select(name =>
                "{\"agent\": " + Quote(name)
                + ", \"role\": \"worker\", \"reports_to\": \"manager\", \"placement\": {\"machine\": \"worker-1\"}}"));
            // The salts route echoes the "login" query value, or "" when it is absent, beside
            // fixed 32-character salts.
            string json = route switch
            {
                "ui/vault" => "{\"db\": " + db + ", \"fleet\": " + Quote(SampleFleetId)
                    + ", \"machines\": [], \"held\": {}, \"central\": {\"ok\": true, \"recipient\": "
                    + Quote(SampleVaultKey) + "}}",
                "ui/secrets/salts" => "{\"login\": "
                    + Quote(query?.FirstOrDefault(q => q.Item1 == "login").Item2 ?? "")
                    + ", \"password\": " + Quote(new string('a', 32))
                    + ", \"totp\": " + Quote(new string('b', 32)) + "}",
                "ui/state" => "{\"db\": " + db + ", \"time\": "
                    + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ", \"head\": true}",
                "ui/team" => "{\"db\": " + db + ", \"revision\": " + Quote(new string('a', 40))
                    + ", \"sha256\": " + Quote(new string('b', 64))
                    + ", \"open_tasks\": {}, \"logins\": " + logins
                    + ", \"lines\": [{\"agent\": \"manager\", \"role\": \"manager\"}, " + workers + "]}",
                _ => throw HubException.NoAnswer(null),
            };
            return Task.FromResult(new OwnerAnswer<JsonDocument>(JsonDocument.Parse(json)));
        }

        public Task<OwnerAnswer<JsonDocument>> PostAsync<TBody>(string route, TBody body, JsonTypeInfo<TBody> type, Guid requestId, CancellationToken cancel)
        {
            // The TaskCompletionSource is never set and cancel is not watched, so a "key-saving"
            // intake waits forever.
            if (scenario == "key-saving" && route == "ui/vault/intake")
                return new TaskCompletionSource<OwnerAnswer<JsonDocument>>().Task;
            // The method is not async, so this throws at the call itself rather than on await.
            if (scenario == "key-failed" && route == "ui/secrets/grant")
                throw HubException.Refusal(503, null, "the agent's server does not answer now", null);

            // Serialises the body through its type info and parses it back, so Raw can echo any
            // field's JSON text, or null when the field is missing.
            using var sent = JsonDocument.Parse(JsonSerializer.Serialize(body, type));
            string Raw(string name) =>
                sent.RootElement.TryGetProperty(name, out var value) ? value.GetRawText() : "null";

            // For "ui/needs/42/..." the third segment, 42, goes into the answer unquoted as the
            // need; other routes send 0.
            var need = route.StartsWith("ui/needs/", StringComparison.Ordinal) ? route.Split('/')[2] : "0";
            // Counts the body's "fingerprints" array, so three fingerprints answer "stored": 3.
            var stored = sent.RootElement.TryGetProperty("fingerprints", out var prints) ? prints.GetArrayLength() : 0;
            return Task.FromResult(new OwnerAnswer<JsonDocument>(JsonDocument.Parse(
                "{\"ok\": true, \"request_id\": \"" + requestId.ToString("D")
                + "\", \"client\": \"sample\", \"login\": " + Raw("login")
                + ", \"agent\": " + Raw("agent")
                + ", \"grant\": " + Raw("grant")
                + ", \"changed\": true, \"stored\": " + stored
                + ", \"known\": 0, \"need\": " + need
                + ", \"answer\": \"x\", \"saved\": \"new\"}")));
        }

        public Task RefreshAsync() => Task.CompletedTask;

        /// <summary>
        /// Escapes through JsonEncodedText before quoting, so a name such as a"b still gives valid
        /// JSON.
        /// </summary>
        internal static string Quote(string value) =>
            "\"" + JsonEncodedText.Encode(value).ToString() + "\"";
    }
}
