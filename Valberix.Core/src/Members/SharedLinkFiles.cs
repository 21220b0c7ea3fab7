/*
 * Turns a shared link's kept state into UTF-8 JSON documents and reads them back: the link itself,
 * one conversation per agent, the link's secrets, and an array of left-alone notices. Each Encode
 * method writes the same words its Decode partner reads, going through KeptJson for camelCase enum
 * words, epoch-millisecond times and base64 bytes. Optional values are left out of the JSON when
 * null, and the readers fill in defaults or drop an incomplete entry. DecodeLink fails hard on a
 * missing id, an unknown phase or malformed JSON. The conversation, secrets and notices readers
 * instead return null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Valberix.Core.Members;

/// <summary>
/// The JSON documents a shared link is kept in: the link itself, each agent's conversation,
/// the link's secrets and the left-alone notices, with the reader for each. Readers skip an
/// entry that lacks a required word.
/// </summary>
internal static class SharedLinkFiles
{
    /// <summary>
    /// The agents array, count, acceptAnswered, joinAgents and leftAlone are always written, even
    /// when empty, false or zero. Most other words are written only when their value is non-null.
    /// </summary>
    public static byte[] EncodeLink(SharedLink link) => KeptJson.Write(w =>
    {
        w.WriteStartObject();
        w.WriteString("id", link.Id.ToString("D"));
        w.WriteString("phase", KeptJson.Word(link.Phase));
        KeptJson.WriteTime(w, "made", link.Made);
        KeptJson.WriteText(w, "from", link.From);
        // The first name is written as a nested object with name and role only when it is set.
        // ReadName reads it back and gives null unless both texts are present.
        if (link.First is { } first) WriteName(w, "first", first);
        KeptJson.WriteText(w, "db", link.Db);
        KeptJson.WriteText(w, "fleet", link.Fleet);
        w.WriteStartArray("agents");
        foreach (var agent in link.Agents)
        {
            w.WriteStartObject();
            w.WriteString("agent", agent.Agent);
            w.WriteString("name", agent.Words.Name);
            w.WriteString("role", agent.Words.Role);
            w.WriteNumber("newest", agent.Newest);
            WriteAI(w, agent.AI);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteNumber("count", link.Count);
        // The company object appears only when Company is set. Each of its three texts is written
        // only when non-null.
        if (link.Company is { } company)
        {
            w.WriteStartObject("company");
            KeptJson.WriteText(w, "name", company.Name);
            KeptJson.WriteText(w, "logo", company.Logo);
            KeptJson.WriteText(w, "logo128", company.Logo128);
            w.WriteEndObject();
        }
        KeptJson.WriteText(w, "logo", link.Logo);
        KeptJson.WriteText(w, "logo128", link.Logo128);
        // A null Jobs writes no jobs word at all, while an empty list writes an empty array.
        // DecodeLink keeps that difference.
        if (link.Jobs is { } jobs)
        {
            w.WriteStartArray("jobs");
            foreach (var job in jobs)
            {
                w.WriteStartObject();
                w.WriteNumber("n", job.N);
                w.WriteString("agent", job.Agent);
                w.WriteString("title", job.Title);
                w.WriteString("state", KeptJson.Word(job.State));
                KeptJson.WriteText(w, "line", job.Line);
                w.WriteNumber("at", job.At);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        KeptJson.WriteTime(w, "leaveAsked", link.LeaveAsked);
        KeptJson.WriteTime(w, "waitUntil", link.WaitUntil);
        KeptJson.WriteText(w, "lookup", link.Lookup);
        // The step and leaveWhy words are written only when set. On reading, a word this build
        // does not know becomes null rather than an error, unlike phase.
        if (link.Step is { } step) w.WriteString("step", KeptJson.Word(step));
        w.WriteBoolean("acceptAnswered", link.AcceptAnswered);
        KeptJson.WriteTime(w, "checkUntil", link.CheckUntil);
        if (link.LeaveWhy is { } leaveWhy) w.WriteString("leaveWhy", KeptJson.Word(leaveWhy));
        KeptJson.WriteText(w, "role", link.Role);
        KeptJson.WriteText(w, "person", link.Person);
        w.WriteStartArray("joinAgents");
        foreach (var agent in link.JoinAgents)
        {
            w.WriteStartObject();
            w.WriteString("name", agent.Words.Name);
            w.WriteString("role", agent.Words.Role);
            WriteAI(w, agent.AI);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        // The kind is written as text through SharedLinkOffer.PurposeText and read back through
        // SharedLinkOffer.PurposeOf.
        if (link.Kind is { } kind) w.WriteString("kind", SharedLinkOffer.PurposeText(kind));
        KeptJson.WriteTime(w, "companyLeaveAsked", link.CompanyLeaveAsked);
        w.WriteBoolean("leftAlone", link.LeftAlone);
        w.WriteEndObject();
    });

    /// <summary>
    /// Parse errors are not caught here, so malformed bytes throw JsonException to the caller. This
    /// is the only decoder that throws for bad input.
    /// </summary>
    public static SharedLink DecodeLink(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        // KeptJson.Id yields null for a root that is not an object, so the checks after this line
        // can assume root is an object.
        var id = KeptJson.Id(root, "id") ?? throw new FormatException("a kept link has no id");
        // An unknown phase word, such as one written by a newer build, throws
        // SharedLinkPhaseUnknownException instead of guessing a phase.
        SharedLinkPhase phase = KeptJson.Enum<SharedLinkPhase>(root, "phase")
            ?? throw new SharedLinkPhaseUnknownException();
        // A made time that is absent or outside year 1 to year 9000 falls back to
        // default(DateTimeOffset).
        var link = new SharedLink(id, phase, KeptJson.Time(root, "made") ?? default)
        {
            From = KeptJson.Text(root, "from"),
            First = ReadName(root, "first"),
            Db = KeptJson.Text(root, "db"),
            Fleet = KeptJson.Text(root, "fleet"),
            Count = KeptJson.Long(root, "count") ?? 0,
            Logo = KeptJson.Text(root, "logo"),
            Logo128 = KeptJson.Text(root, "logo128"),
            LeaveAsked = KeptJson.Time(root, "leaveAsked"),
            WaitUntil = KeptJson.Time(root, "waitUntil"),
            Lookup = KeptJson.Text(root, "lookup"),
            Step = KeptJson.Enum<SharedLinkStep>(root, "step"),
            AcceptAnswered = KeptJson.Flag(root, "acceptAnswered") ?? false,
            CheckUntil = KeptJson.Time(root, "checkUntil"),
            LeaveWhy = KeptJson.Enum<SharedLinkCause>(root, "leaveWhy"),
            Role = KeptJson.Text(root, "role"),
            Person = KeptJson.Text(root, "person"),
            Kind = SharedLinkOffer.PurposeOf(KeptJson.Text(root, "kind")),
            CompanyLeaveAsked = KeptJson.Time(root, "companyLeaveAsked"),
            LeftAlone = KeptJson.Flag(root, "leftAlone") ?? false,
        };
        // An agent entry is dropped unless agent, name, role and newest are all present. For
        // example, an entry with agent, name and role but no newest number is skipped entirely.
        foreach (var item in KeptJson.Items(root, "agents"))
        {
            var agent = KeptJson.Text(item, "agent");
            var name = KeptJson.Text(item, "name");
            var role = KeptJson.Text(item, "role");
            var newest = KeptJson.Long(item, "newest");
            if (agent is not null && name is not null && role is not null && newest is { } n)
                link.Agents.Add(new SharedLinkAgent(agent, new SharedAgentName(name, role), n, ReadAI(item)));
        }
        // The company is rebuilt only when the word holds an object. Each of its texts may still
        // be null.
        if (root.TryGetProperty("company", out var company) && company.ValueKind == JsonValueKind.Object)
            link.Company = new SharedLinkCompany(KeptJson.Text(company, "name"), KeptJson.Text(company, "logo"), KeptJson.Text(company, "logo128"));
        // Jobs is replaced by a new list only when a jobs array exists, even if every item in it
        // is skipped. When jobs is absent, Jobs keeps whatever the constructor gave it.
        if (root.TryGetProperty("jobs", out var jobs) && jobs.ValueKind == JsonValueKind.Array)
        {
            link.Jobs = [];
            foreach (var item in jobs.EnumerateArray())
            {
                var n = KeptJson.Long(item, "n");
                var agent = KeptJson.Text(item, "agent");
                var title = KeptJson.Text(item, "title");
                var state = KeptJson.Enum<SharedJobState>(item, "state");
                var at = KeptJson.Long(item, "at");
                // A job needs n, agent, title, a known state and at. The line text is optional, so
                // a job without a line still reads back with a null line.
                if (n is { } n1 && agent is not null && title is not null && state is { } state1 && at is { } at1)
                    link.Jobs.Add(new SharedJob(n1, agent, title, state1, KeptJson.Text(item, "line"), at1));
            }
        }
        // A join agent needs only name and role. Its ai object is optional.
        foreach (var item in KeptJson.Items(root, "joinAgents"))
        {
            var name = KeptJson.Text(item, "name");
            var role = KeptJson.Text(item, "role");
            if (name is not null && role is not null)
                link.JoinAgents.Add(new SharedLinkJoinAgent(new SharedAgentName(name, role), ReadAI(item)));
        }
        return link;
    }

    /// <summary>
    /// The agent key is stored inside the document, next to the conversation's id in hyphenated "D"
    /// form, so the reader can tell which agent it belongs to.
    /// </summary>
    public static byte[] EncodeConversation(string agent, SharedConversation conversation) => KeptJson.Write(w =>
    {
        w.WriteStartObject();
        w.WriteString("agent", agent);
        w.WriteString("id", conversation.Id.ToString("D"));
        w.WriteStartArray("messages");
        foreach (var message in conversation.Messages)
        {
            w.WriteStartObject();
            w.WriteNumber("n", message.N);
            w.WriteString("who", KeptJson.Word(message.Who));
            w.WriteString("text", message.Text);
            w.WriteNumber("at", message.At);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("outbox");
        foreach (var entry in conversation.Outbox)
        {
            w.WriteStartObject();
            w.WriteString("id", entry.Id);
            w.WriteNumber("count", entry.Count);
            w.WriteNumber("seen", entry.Seen);
            w.WriteString("text", entry.Text);
            w.WriteString("state", KeptJson.Word(entry.State));
            KeptJson.WriteText(w, "code", entry.Code);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteNumber("seen", conversation.Seen);
        w.WriteBoolean("replying", conversation.Replying);
        w.WriteNumber("served", conversation.Served);
        w.WriteEndObject();
    });

    /// <summary>
    /// Returns null for malformed JSON and for a document whose agent text or parsable id is
    /// missing.
    /// </summary>
    public static (string Agent, SharedConversation Conversation)? DecodeConversation(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (KeptJson.Text(root, "agent") is not { } agent
                || KeptJson.Id(root, "id") is not { } id)
                return null;
            // Seen and Served default to 0 and Replying to false when their words are missing or
            // of the wrong kind.
            var conversation = new SharedConversation(id)
            {
                Seen = KeptJson.Long(root, "seen") ?? 0,
                Replying = KeptJson.Flag(root, "replying") ?? false,
                Served = KeptJson.Long(root, "served") ?? 0,
            };
            foreach (var item in KeptJson.Items(root, "messages"))
            {
                var n = KeptJson.Long(item, "n");
                // An unknown who word reads as null, so that message is skipped along with any
                // message missing n, text or at.
                var who = KeptJson.Enum<SharedWho>(item, "who");
                var text = KeptJson.Text(item, "text");
                var at = KeptJson.Long(item, "at");
                if (n is { } n1 && who is { } who1 && text is not null && at is { } at1)
                    conversation.Messages.Add(new SharedMessage(n1, who1, text, at1));
            }
            foreach (var item in KeptJson.Items(root, "outbox"))
            {
                var id2 = KeptJson.Text(item, "id");
                var count = KeptJson.Long(item, "count");
                var text = KeptJson.Text(item, "text");
                // An outbox entry needs id, count and text. A missing seen reads as 0 and the code
                // is optional.
                if (id2 is not null && count is { } count1 && text is not null)
                {
                    conversation.Outbox.Add(KeptJson.Enum<SharedOutgoingState>(item, "state") is { } state
                        ? new SharedOutgoing(id2, count1, KeptJson.Long(item, "seen") ?? 0, text, state,
                            KeptJson.Text(item, "code"))
                        // An unknown state word reads as refused, so it is never retried.
                        : new SharedOutgoing(id2, count1, KeptJson.Long(item, "seen") ?? 0, text,
                            SharedOutgoingState.Refused, "unknown"));
                }
            }
            return (agent, conversation);
        }
        catch (JsonException)
        {
            return null; // readers skip, never break
        }
    }

    /// <summary>
    /// The wipe option makes KeptJson.Write start with the larger buffer and clear it after copying
    /// out, so the secret bytes are not left in the writer's buffer.
    /// </summary>
    public static byte[] EncodeSecrets(SharedLinkSecrets secrets) => KeptJson.Write(w =>
    {
        w.WriteStartObject();
        w.WriteBase64String("inv", secrets.Inv);
        w.WriteBase64String("k", secrets.K);
        w.WriteBase64String("deviceKey", secrets.DeviceKey);
        // rD is optional and is written only when present. DecodeSecrets accepts its absence.
        if (secrets.RD is { } rD) w.WriteBase64String("rD", rD);
        w.WriteNumber("wrong", secrets.Wrong);
        w.WriteBoolean("checked", secrets.Checked);
        w.WriteEndObject();
    }, wipe: true);

    public static SharedLinkSecrets? DecodeSecrets(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            var inv = KeptJson.Bytes(root, "inv");
            var k = KeptJson.Bytes(root, "k");
            var deviceKey = KeptJson.Bytes(root, "deviceKey");
            // Each of inv, k and deviceKey must decode from base64 to exactly 32 bytes. A missing,
            // malformed or differently sized value makes the whole read return null.
            if (inv is null || inv.Length != 32
                || k is null || k.Length != 32
                || deviceKey is null || deviceKey.Length != 32)
                return null;
            var rD = KeptJson.Bytes(root, "rD");
            // KeptJson.Int gives null for a number outside the int range, so a wrong count like
            // 5000000000 reads as absent and becomes 0.
            var wrong = KeptJson.Int(root, "wrong") ?? 0;
            // An rD that is not 32 bytes long, or a negative wrong count, makes the file unreadable.
            if (!(rD is null || rD.Length == 32) || wrong < 0) return null;
            // checked defaults to false when missing.
            return new SharedLinkSecrets(inv, k, deviceKey, rD, wrong, KeptJson.Flag(root, "checked") ?? false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The notices are kept as one top-level JSON array, with each entry pairing a notice with its
    /// taken flag.
    /// </summary>
    public static byte[] EncodeNotices(IEnumerable<(SharedLinkLeftAlone Notice, bool Taken)> notices) => KeptJson.Write(w =>
    {
        w.WriteStartArray();
        foreach (var (notice, taken) in notices)
        {
            w.WriteStartObject();
            w.WriteString("link", notice.Link.ToString("D"));
            KeptJson.WriteText(w, "company", notice.Company);
            KeptJson.WriteText(w, "from", notice.From);
            w.WriteBoolean("taken", taken);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    });

    /// <summary>
    /// Always returns a list, never null. Malformed JSON or a root that is not an array gives an
    /// empty list.
    /// </summary>
    public static List<(SharedLinkLeftAlone Notice, bool Taken)> DecodeNotices(byte[] bytes)
    {
        var notices = new List<(SharedLinkLeftAlone, bool)>();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return notices;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // An entry without a parsable link id is skipped. The company and from texts may
                // be null, and taken defaults to false.
                if (KeptJson.Id(item, "link") is not { } link) continue;
                notices.Add((new SharedLinkLeftAlone(link, KeptJson.Text(item, "company"),
                    KeptJson.Text(item, "from")), KeptJson.Flag(item, "taken") ?? false));
            }
        }
        catch (JsonException)
        {
            // Clearing makes any parse failure yield an empty list, never a partial one.
            notices.Clear();
        }
        return notices;
    }

    private static void WriteName(Utf8JsonWriter w, string key, SharedAgentName name)
    {
        w.WriteStartObject(key);
        w.WriteString("name", name.Name);
        w.WriteString("role", name.Role);
        w.WriteEndObject();
    }

    private static SharedAgentName? ReadName(JsonElement r, string key)
    {
        // KeptJson.Text returns null for a value that is not an object, so a first word holding a
        // string or number reads as no name.
        if (r.TryGetProperty(key, out var value)
            && KeptJson.Text(value, "name") is { } name
            && KeptJson.Text(value, "role") is { } role)
            return new SharedAgentName(name, role);
        return null;
    }

    private static void WriteAI(Utf8JsonWriter w, SharedAgentAI? ai)
    {
        // A null AI writes no ai word at all, which ReadAI reads back as null.
        if (ai is null) return;
        w.WriteStartObject("ai");
        KeptJson.WriteText(w, "maker", ai.Maker);
        KeptJson.WriteText(w, "via", ai.Via);
        w.WriteEndObject();
    }

    private static SharedAgentAI? ReadAI(JsonElement item)
    {
        // An ai word that is absent or not an object gives null. Inside a present object, maker
        // and via may each be null.
        if (!item.TryGetProperty("ai", out var value) || value.ValueKind != JsonValueKind.Object) return null;
        return new SharedAgentAI(KeptJson.Text(value, "maker"), KeptJson.Text(value, "via"));
    }
}
