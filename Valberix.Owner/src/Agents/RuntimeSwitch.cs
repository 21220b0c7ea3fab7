/*
 * Holds one report on whether an agent can switch to another provider: the target, a ready flag,
 * the reason codes that block it and optional busy details. Reasons, RowReasons and Reason turn
 * those codes into sentences, and Shows picks the prepare job that belongs to the report.
 * RuntimeSwitchConverter reads the JSON loosely, so anything it does not recognise becomes a
 * report that is not ready, and it writes back the same shape it reads.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>
/// Every JSON read and write of this record goes through RuntimeSwitchConverter, in both
/// directions.
/// </summary>
[JsonConverter(typeof(RuntimeSwitchConverter))]
public sealed record RuntimeSwitch(
    string? To,
    bool Ready,
    IReadOnlyList<string> Missing,
    RuntimeSwitchBusy? Busy = null)
{
    /// <summary>
    /// The converter accepts only these values as the target; any other "to" string reads as null.
    /// </summary>
    public static readonly IReadOnlyList<string> Runtimes = new[] { "codex", "claude" };

    public const string Feature = "runtime_switch";
    public const string PrepareFeature = "server_prepare";
    public const string AutomaticChoice = "Automatic";

    /// <summary>
    /// Names not listed here fall back to AgentBook.Capitalized.
    /// </summary>
    public static string ProviderName(string runtime) => runtime switch
    {
        "claude" => "Claude Code",
        "codex" => "Codex",
        "grok" => "Grok Build",
        _ => AgentBook.Capitalized(runtime),
    };

    /// <summary>
    /// The empty case has to come before the default, because level[0] would throw on an empty
    /// string; "medium" becomes "Medium".
    /// </summary>
    public static string ReasoningName(string level) => level switch
    {
        "xhigh" => "Extra high",
        "" => "",
        _ => char.ToUpperInvariant(level[0]) + level[1..],
    };

    /// <summary>
    /// These are the codes NeedsSetup looks for, compared ordinally and so case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> SetupReasons = new HashSet<string>(StringComparer.Ordinal)
    {
        "runtime_not_installed", "runtime_not_signed_in", "runtime_sign_in_unknown",
    };

    /// <summary>True when the target provider is known, not ready, and at least one
    /// missing reason is about installing it or signing in to it.</summary>
    [JsonIgnore]
    public bool NeedsSetup => To != null && !Ready && Missing.Any(SetupReasons.Contains);

    /// <summary>
    /// A ready report returns nothing, even when Missing has entries. Otherwise each code maps
    /// through Reason in its own order, and duplicates are kept.
    /// </summary>
    public IReadOnlyList<string> Reasons(string current) =>
        Ready ? Array.Empty<string>()
        : Missing.Count == 0 ? new[] { "Valberix cannot tell yet." }
        : Missing.Select(code => Reason(code, To, current, Busy)).ToList();

    /// <summary>Phrases a row or a card can say about this agent only. `machine` is
    /// a display name; `agent` is labelled through the book.</summary>
    public IReadOnlyList<string> RowReasons(string current, string machine, string agent, AgentBook? book = null)
    {
        if (Ready)
        {
            return Array.Empty<string>();
        }
        if (Missing.Count == 0)
        {
            return new[] { "Valberix cannot tell yet." };
        }
        // The label is used only for access_not_equivalent; with no book given, AgentBook.Empty
        // supplies it.
        var label = (book ?? AgentBook.Empty).Label(agent);
        // Setup and access codes are phrased for this machine and this agent, and every other code
        // falls through to Reason so the wording stays shared.
        return Missing.Select(code => code switch
        {
            "runtime_not_installed" => "Not installed on " + machine + ".",
            "runtime_not_signed_in" => "Not signed in on " + machine + ".",
            "runtime_sign_in_unknown" => "Sign-in on " + machine + " is not known.",
            "access_not_equivalent" => (To == null ? "The other provider" : ProviderName(To)) + " cannot do everything " + label + " does.",
            _ => Reason(code, To, current, Busy),
        }).ToList();
    }

    /// <summary>
    /// Codes this method does not know become "Cannot switch now."
    /// </summary>
    public static string Reason(string code, string? to, string current, RuntimeSwitchBusy? busy)
    {
        // To is null when the converter did not recognise the provider, so the sentence names no
        // provider.
        var named = to != null ? ProviderName(to) : "The other provider";
        // For agent_busy, up to three parts are built and OfType drops the nulls. With two open
        // tasks, one waiting chat and no desktop the result is "Busy: 2 tasks open, 1 chat
        // waiting."; with none of these it is just "Busy.".
        return code switch
        {
            "manager_not_supported" => "Switching the manager is not supported yet.",
            "runtime_not_supported" => ProviderName(current) + " cannot switch.",
            "helper_without_runtime_switch" => "Update Valberix on its server first.",
            "helper_status_unknown" => "No recent status from Valberix on its server.",
            "runtime_not_installed" => named + " is not installed.",
            "runtime_not_signed_in" => named + " is not signed in.",
            "runtime_sign_in_unknown" => named + " sign-in is unknown.",
            "access_not_equivalent" => named + " cannot do everything this agent does.",
            "settings_pending" => "Waiting for its current settings.",
            "chat_not_bound" => "Link its existing chat first.",
            "wakeup_rules_depend" => "Pause its code wake-up rules or change their runner first.",
            "capability_not_supported" => named + " cannot give all its capabilities.",
            "agent_busy" => new List<string?>
                {
                    busy != null && busy.OpenTasks.Count > 0 ? busy.OpenTasks.Count == 1 ? "1 task open" : $"{busy.OpenTasks.Count} tasks open" : null,
                    busy != null && busy.ChatsWaiting > 0 ? $"{busy.ChatsWaiting} chat waiting" : null,
                    busy != null && busy.Desktop != null ? "its desktop in use" : null,
                }.OfType<string>().ToList() is { Count: > 0 } parts
                ? "Busy: " + string.Join(", ", parts) + "."
                : "Busy.",
            _ => "Cannot switch now.",
        };
    }

    /// <summary>The explanation when switching is not offered at all.</summary>
    public static string? Unavailable(bool offered, RuntimeSwitch? readiness) =>
        !offered ? "This hub cannot switch providers."
        : readiness == null ? "No switch status yet."
        : null;

    /// <summary>The prepare job this readiness report is about: a prepare for the
    /// same provider that is still open, has failed, or is done while setup is
    /// still needed.</summary>
    public ServerJob? Shows(ServerJob? job)
    {
        // Only a prepare job for the same provider can match, and a report with no target never
        // matches.
        if (To == null || job == null || job.Kind != "prepare" || job.Runtime != To)
        {
            return null;
        }
        // An open or failed prepare is always shown. A done one is shown only while NeedsSetup
        // holds, so it drops out once no setup reason is left.
        return job.IsOpen || (job.State == "failed")
            || (job.State == "done" && NeedsSetup)
            ? job : null;
    }

    /// <summary>
    /// The default record equality would compare the Missing lists by reference, so here they are
    /// compared by sequence: the same codes in the same order are equal.
    /// </summary>
    public bool Equals(RuntimeSwitch? other) =>
        other is not null && To == other.To && Ready == other.Ready && object.Equals(Busy, other.Busy)
        && AgentPatterns.SequenceEquals(Missing, other.Missing);

    /// <summary>
    /// The hash uses a sequence hash of Missing so it stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(To, Ready, Busy, AgentPatterns.SequenceHash(Missing));
}

internal sealed class RuntimeSwitchConverter : JsonConverter<RuntimeSwitch>
{
    /// <summary>Anything not recognised reads as nothing to go on, not as ready:
    /// an unknown provider leaves `to` empty, and without it the switch is never
    /// ready.</summary>
    public override RuntimeSwitch Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue takes in the whole value, so the reader moves past it whatever its shape.
        using var document = JsonDocument.ParseValue(ref reader);
        var element = document.RootElement;
        // A value that is not an object gives an empty report that is not ready.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return new RuntimeSwitch(null, false, Array.Empty<string>());
        }
        string? to = null;
        // "grok", or a number, leaves to as null.
        if (element.TryGetProperty("to", out var choice) && choice.ValueKind == JsonValueKind.String
            && choice.GetString() is { } answer && RuntimeSwitch.Runtimes.Contains(answer))
        {
            to = answer;
        }
        // Ready needs a literal true and a recognised target, so {"to":"grok","ready":true} reads
        // as not ready.
        var ready = element.TryGetProperty("ready", out var value) && value.ValueKind == JsonValueKind.True && to != null;
        var missing = ReadStrings(element, "missing") ?? Array.Empty<string>();
        RuntimeSwitchBusy? busy = null;
        // A missing or null "busy" leaves Busy null. Any other non-object value gives an empty
        // Busy, which Reason phrases as "Busy.".
        if (element.TryGetProperty("busy", out var raw) && raw.ValueKind != JsonValueKind.Null)
        {
            if (raw.ValueKind != JsonValueKind.Object)
            {
                busy = new RuntimeSwitchBusy(Array.Empty<string>(), 0, null);
            }
            else
            {
                var tasks = ReadStrings(raw, "open_tasks") ?? Array.Empty<string>();
                // The count must fit an Int32, so 2.5 or a very large number reads as 0, and
                // negative values are raised to 0.
                var chats = raw.TryGetProperty("chats_waiting", out var count) && count.ValueKind == JsonValueKind.Number
                    && count.TryGetInt32(out var number) ? Math.Max(0, number) : 0;
                string? desktop = null;
                if (raw.TryGetProperty("desktop", out var id))
                {
                    // A string desktop is kept as it is, an integer becomes a label such as 42
                    // giving "T-42", and any other kind leaves it null.
                    if (id.ValueKind == JsonValueKind.String)
                    {
                        desktop = id.GetString();
                    }
                    else if (id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var task))
                    {
                        desktop = $"T-{task}";
                    }
                }
                busy = new RuntimeSwitchBusy(tasks, chats, desktop);
            }
        }
        return new RuntimeSwitch(to, ready, missing, busy);
    }

    private static IReadOnlyList<string>? ReadStrings(JsonElement obj, string key)
    {
        // Returning null rather than an empty list lets each caller choose its own fallback.
        if (!obj.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var list = new List<string>();
        foreach (var entry in value.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.String)
            {
                // One non-string entry discards the whole list, so a mixed "missing" array reads
                // as empty and Reasons answers "Valberix cannot tell yet."
                return null;
            }
            // The kind was checked just above, so GetString cannot return null here.
            list.Add(entry.GetString()!);
        }
        return list;
    }

    /// <summary>Writes the shape that Read accepts, keeping empty lists and nulls
    /// explicit.</summary>
    public override void Write(Utf8JsonWriter writer, RuntimeSwitch value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // A null target is written as an explicit null, which Read turns back into null.
        if (value.To != null)
        {
            writer.WriteString("to", value.To);
        }
        else
        {
            writer.WriteNull("to");
        }
        writer.WriteBoolean("ready", value.Ready);
        writer.WriteStartArray("missing");
        foreach (var code in value.Missing)
        {
            writer.WriteStringValue(code);
        }
        writer.WriteEndArray();
        // A null Busy leaves out the "busy" key entirely, so it reads back as null; a desktop read
        // from a number is written back as its "T-" string.
        if (value.Busy is { } busy)
        {
            writer.WritePropertyName("busy");
            writer.WriteStartObject();
            writer.WriteStartArray("open_tasks");
            foreach (var task in busy.OpenTasks)
            {
                writer.WriteStringValue(task);
            }
            writer.WriteEndArray();
            // The count is written as is; Read raises a negative count to 0 when it reads it back.
            writer.WriteNumber("chats_waiting", busy.ChatsWaiting);
            if (busy.Desktop != null)
            {
                writer.WriteString("desktop", busy.Desktop);
            }
            else
            {
                writer.WriteNull("desktop");
            }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }
}
