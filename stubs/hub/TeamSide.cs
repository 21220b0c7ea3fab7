// Stands in for the hub's side of member links: the codes it makes for people and for their devices, and the
// team's leg of each link a member's PC or device joins with one, answered over the member relay. Every offer and
// answer is sealed and opened with Core's own link code (SharedLinkJoinValues, SharedLinkWire, SharedLinkJoinDigits),
// so the member's checks (the offer's commitment to its key, the 10-digit number, the 4 check digits) run as they
// would against a hub; a link the team ends hears the end notice sealed under the link's end key.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Valberix.Core.Members;
using static Valberix.Core.Members.SharedLinkJson;

namespace Valberix.Stubs.Hub;

/// <summary>One person of the team: their chats with the agents, the count their posts are put in order by, and
/// their chat apps (each with the agent it reaches).</summary>
public sealed class TeamPerson(string name, string? role)
{
    public string Name { get; } = name;
    public string? Role { get; } = role;
    public long Count { get; set; }
    public Dictionary<string, List<TeamLine>> Chats { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Handles { get; } = new(StringComparer.Ordinal);
}

/// <summary>One line of a member's chat: n in its chat, "you" (the member) or "agent", the text, and when.</summary>
public sealed record TeamLine(long N, string Who, string Text, long At);

public sealed class TeamSide : IDisposable
{
    public static readonly TimeSpan CodeLife = TimeSpan.FromHours(23);
    public static readonly TimeSpan DeviceCodeLife = TimeSpan.FromMinutes(10);
    private const string Channel = "https://platform.example";

    private readonly HubStandIn hub;
    private readonly ISharedLinksMailboxTransport relay;
    private readonly SharedLinksMailboxClient mailbox;
    private readonly object gate = new();
    private readonly List<Code> codes = new();
    private readonly List<Link> links = new();
    private readonly Dictionary<string, long> read = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource stop = new();
    private CancellationTokenSource turn = new();
    /// <summary>What the hub's fleet says of the team, read under the hub's gate before this side takes its own.</summary>
    private (string From, JsonObject? Company, List<(string Name, string Role, SharedLinkJson AI)> Agents, List<(string? Requester, SharedLinkJson Job)> Jobs) fleet;

    /// <summary>A code the hub made: its letters, its box at the relay and the key that owns it, what it is for
    /// ("join" a person, or "device" for a person already in), and until when.</summary>
    private sealed class Code
    {
        public required string Letters, Purpose, Id;
        public string? Box, Owner, Name, Role;
        public TeamPerson? Person;
        public DateTimeOffset Until;
        public bool Ended;
    }

    /// <summary>The team's leg of one link: the joiner's key and commitment from its hello, the offer sent, the
    /// link's keys, and once accepted the joiner's rD (the commitment's other half).</summary>
    private sealed class Link
    {
        public required Code Code;
        public required byte[] DeviceKey, Commit, Ts, K;
        public required string Kind, Offer;
        public required SharedLinkKeys Keys;
        public byte[]? RD;
        public string? Name, Ask, Ref;
        public TeamPerson? Person;
        public bool Approved, Gone;
        public readonly Dictionary<string, string> Answers = new(StringComparer.Ordinal);
    }

    public TeamSide(HubStandIn hub, ISharedLinksMailboxTransport relay)
    {
        this.hub = hub;
        this.relay = relay;
        mailbox = new SharedLinksMailboxClient(relay, Channel);
        _ = Task.Run(ServeAsync);
    }

    /// <summary>A code for a person (named, or naming themselves when they join), its box opened at the relay.</summary>
    public JsonObject MakeCode(string? person, string? role)
    {
        var code = New("join", CodeLife, null);
        code.Name = person;
        code.Role = role;
        OpenAsync(code).GetAwaiter().GetResult();
        return new JsonObject { ["code"] = code.Letters, ["until"] = code.Until.ToUnixTimeSeconds() };
    }

    /// <summary>
    /// The owner lets a join in with the number its member reads out: the 4 check digits to tell them, or null
    /// when no join on the code shows that number. The person is made, and the code ends.
    /// </summary>
    public string? LetIn(string letters, string number)
    {
        Link? joining;
        lock (gate)
        {
            joining = links.FirstOrDefault(link => link.Code.Letters == letters && link.Code.Purpose == "join"
                && !link.Code.Ended && link.RD is not null && !link.Approved && NumberOf(link) == number);
            if (joining is null) return null;
            joining.Person = new TeamPerson(joining.Code.Name ?? joining.Name!, joining.Code.Role);
            joining.Approved = true;
            joining.Ref = SharedLinkWire.Hex(RandomNumberGenerator.GetBytes(8));
            joining.Code.Ended = true;
        }
        CloseAsync(joining.Code).GetAwaiter().GetResult();
        return SharedLinkJoinDigits.Check(joining.Ts, joining.K, joining.RD!);
    }

    /// <summary>A person's chat with an agent as the team holds it.</summary>
    public IReadOnlyList<TeamLine> Chat(string person, string agent)
    {
        lock (gate) return [.. People().FirstOrDefault(one => one.Name == person)?.Chats.GetValueOrDefault(agent) ?? []];
    }

    /// <summary>An agent answers a person: the line joins their chat, and each of their devices hears the news.</summary>
    public async Task SayAsync(string person, string agent, string text)
    {
        var puts = new List<(string, byte[], string?)>();
        lock (gate)
        {
            var who = People().First(one => one.Name == person);
            var n = Line(who, agent, "agent", text);
            Tell(who, puts, ("ev", Text("news")), ("agent", Text(agent)), ("n", Number(n)));
        }
        await PutAllAsync(puts);
    }

    /// <summary>The owner ends a person's links: each of their devices that is in hears the team's end notice.
    /// False when none is in.</summary>
    public bool End(string person)
    {
        var puts = new List<(string, byte[], string?)>();
        lock (gate) End(links.Where(link => link.Approved && link.Person?.Name == person), puts);
        PutAllAsync(puts).GetAwaiter().GetResult();
        return puts.Count > 0;
    }

    /// <summary>The boxes a person's devices read the team's answers in.</summary>
    public IReadOnlyList<string> AnswerBoxes(string person)
    {
        lock (gate) return links.Where(link => link.Person?.Name == person).Select(link => link.Keys.BoxDown).ToList();
    }

    private IEnumerable<TeamPerson> People() => links.Select(link => link.Person).OfType<TeamPerson>().Distinct();

    private Code New(string purpose, TimeSpan life, TeamPerson? person)
    {
        lock (gate)
        {
            string letters;
            do
            {
                // Seven letters from the code's alphabet, and the eighth that its check letter rule gives them.
                letters = new string(RandomNumberGenerator.GetItems<char>(SharedLinkTyped.Alphabet, 7));
                var sum = letters.Select((letter, i) => SharedLinkTyped.Weights[i] * SharedLinkTyped.Alphabet.IndexOf(letter)).Sum();
                letters += SharedLinkTyped.Alphabet[sum % SharedLinkTyped.Alphabet.Length];
            }
            while (codes.Any(code => code.Letters == letters));
            var made = new Code
            {
                Letters = letters, Purpose = purpose, Person = person, Until = DateTimeOffset.UtcNow + life,
                Id = SharedLinkWire.Hex(RandomNumberGenerator.GetBytes(8)),
            };
            codes.Add(made);
            return made;
        }
    }

    /// <summary>Waits on every open code's box and every link's box up, and answers what comes.</summary>
    private async Task ServeAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            Dictionary<string, long> named;
            CancellationToken turned;
            lock (gate)
            {
                named = codes.Where(code => !code.Ended && code.Box is not null).Select(code => code.Box!)
                    .Concat(links.Where(link => !link.Gone).Select(link => link.Keys.BoxUp))
                    .Distinct().ToDictionary(box => box, box => read.GetValueOrDefault(box));
                turned = turn.Token;
            }
            using var either = CancellationTokenSource.CreateLinkedTokenSource(turned, stop.Token);
            MailboxWait answer;
            try
            {
                if (named.Count == 0) { await Task.Delay(Timeout.Infinite, either.Token); continue; }
                answer = await mailbox.WaitAsync(named, SharedLinksMailboxClient.WaitLongest, either.Token);
            }
            catch (OperationCanceledException) { continue; }
            catch (SharedLinksMailboxFailure) { await Task.Delay(1000); continue; }
            var puts = new List<(string, byte[], string?)>();
            var now = Fleet();
            lock (gate)
            {
                fleet = now;
                foreach (var message in answer.Messages)
                {
                    if (codes.FirstOrDefault(code => code.Box == message.Box) is { } code)
                    {
                        if (!message.Own) Hello(code, message.Data, puts);
                    }
                    else if (links.FirstOrDefault(link => link.Keys.BoxUp == message.Box) is { } link
                        && SharedLinkWire.Open(link.Keys.Up, message.Data) is { } asked && asked.Text("id") is { } id)
                        Asked(link, id, asked, puts);
                }
                foreach (var (box, n) in answer.Newest) read[box] = Math.Max(read.GetValueOrDefault(box), n);
            }
            // Codes made while answering are opened before the answers naming them go out.
            foreach (var code in Unopened()) await OpenAsync(code);
            await PutAllAsync(puts);
            foreach (var code in Unclosed()) await CloseAsync(code);
        }
    }

    /// <summary>A joiner's hello on a code's box: the offer to its key, sealed under the code; the same offer
    /// again to a hello already offered; "full" once the code has ended.</summary>
    private void Hello(Code code, byte[] data, List<(string, byte[], string?)> puts)
    {
        var codeKey = SharedLinkJoinValues.CodeKey(code.Letters);
        if (SharedLinkWire.Open(codeKey, data) is not { } hello || hello.Text("t") != "hello"
            || SharedLinkWire.Unb64u(hello.Text("key") ?? "", 32) is not { } key
            || SharedLinkWire.Unb64u(hello.Text("commit") ?? "", 32) is not { } commit
            || hello.Text("kind") is not { } kind || !SharedLinkJoinValues.Kinds.Contains(kind))
            return;
        if (code.Ended || DateTimeOffset.UtcNow >= code.Until)
        {
            puts.Add((code.Box!, SharedLinkWire.Seal(codeKey, Object([("t", Text("full")),
                ("to", Text(SharedLinkWire.B64u(key))), ("why", Text("ended"))]).Written), code.Owner));
            return;
        }
        var link = links.FirstOrDefault(one => one.Code == code && one.DeviceKey.AsSpan().SequenceEqual(key)
            && one.Commit.AsSpan().SequenceEqual(commit)) ?? Offered(code, key, commit, kind);
        if (link is not null) puts.Add((code.Box!, SharedLinkWire.Seal(codeKey, link.Offer), code.Owner));
    }

    /// <summary>A new leg: a key pair and a value of the team's, the offer that carries them, and the link's keys
    /// drawn as the joiner draws them from the same offer.</summary>
    private Link? Offered(Code code, byte[] key, byte[] commit, string kind)
    {
        var hubPrivate = RandomNumberGenerator.GetBytes(32);
        var hubKey = SharedLinkWire.PublicKey(hubPrivate)!;
        var value = RandomNumberGenerator.GetBytes(32);
        var person = code.Person?.Name ?? code.Name;
        var offer = Object([
            ("t", Text("offer")), ("to", Text(SharedLinkWire.B64u(key))), ("commit", Text(SharedLinkWire.B64u(commit))),
            ("digits", Number(10)), ("key", Text(SharedLinkWire.B64u(hubKey))), ("value", Text(SharedLinkWire.B64u(value))),
            ("for", Text(code.Purpose)), ("from", Text(fleet.From)),
            ("role", (code.Person?.Role ?? code.Role) is { } role ? Text(role) : Null), ("person", person is null ? Null : Text(person)),
            ("agents", List(fleet.Agents.Select(agent => Object([("name", Text(agent.Name)), ("role", Text(agent.Role)), ("ai", agent.AI)])))),
            ("company", Company()), ("signin", Null)]).Written;
        var ts = SharedLinkJoinValues.Ts(SharedLinkJoinValues.Cs(code.Letters), key, commit, hubKey, value,
            SharedLinkJoinValues.OfferHash(Encoding.UTF8.GetBytes(offer)));
        if (SharedLinkWire.Shared(hubPrivate, key) is not { } shared) return null;
        var k = SharedLinkWire.LinkKey(ts, ts, shared, key);
        var link = new Link
        {
            Code = code, DeviceKey = key, Commit = commit, Kind = kind, Offer = offer, Ts = ts, K = k,
            Keys = SharedLinkWire.LinkKeys(ts, k), Person = code.Person,
        };
        links.Add(link);
        Turn();
        return link;
    }

    /// <summary>One request on a link's box up, answered on its box down (an answer already given is given again).</summary>
    private void Asked(Link link, string id, SharedLinkMessage asked, List<(string, byte[], string?)> puts)
    {
        var at = puts.Count;
        var answer = link.Answers.GetValueOrDefault(id) ?? Answer(link, id, asked.Text("op"), asked, puts);
        if (asked.Text("op") != "list") link.Answers[id] = answer;
        puts.Insert(at, (link.Keys.BoxDown, SharedLinkWire.Seal(link.Keys.Down, answer), null));
    }

    private string Answer(Link link, string id, string? op, SharedLinkMessage asked, List<(string, byte[], string?)> puts)
    {
        var person = link.Approved ? link.Person : null;
        switch (op)
        {
            case "list" when !link.Approved:
                return Reply(id, ("state", Text(link.RD is null ? "offered" : "waiting")));
            case "list":
                return Reply(id, ("state", Text("active")), ("db", Text(hub.Db)), ("count", Number(person!.Count)),
                    ("agents", List(fleet.Agents.Select(agent => Object([("agent", Text(agent.Name)), ("name", Text(agent.Name)),
                        ("role", Text(agent.Role)), ("newest", Number(person.Chats.GetValueOrDefault(agent.Name)?.LastOrDefault()?.N ?? 0)),
                        ("ai", agent.AI)])))),
                    ("company", Company()));
            case "accept":
                // The joiner's rD must be the other half of the commitment its hello made to its key.
                if (link.Approved || SharedLinkWire.Unb64u(asked.Text("value") ?? "", 32) is not { } rD
                    || !SharedLinkJoinValues.Commit(link.DeviceKey, rD).AsSpan().SequenceEqual(link.Commit))
                    return Refused(id, "wrong");
                link.RD = rD;
                link.Name = asked.Text("name");
                if (link.Code.Purpose == "device" && link.Code.Person is { } owner)
                {
                    link.Ask = "ask-" + SharedLinkWire.Hex(RandomNumberGenerator.GetBytes(6));
                    Tell(owner, puts, ("ev", Text("device_asks")), ("code_id", Text(link.Code.Id)), ("ask", Text(link.Ask)), ("kind", Text(link.Kind)));
                }
                return Reply(id, ("ok", Flag(true)), ("state", Text("waiting")));
            case "read" when person is not null:
                var after = asked.Whole("after") ?? 0;
                var page = (person.Chats.GetValueOrDefault(asked.Text("agent") ?? "") ?? []).Where(line => line.N > after).ToList();
                return Reply(id, ("ok", Flag(true)), ("more", Flag(page.Count > 50)), ("replying", Flag(false)),
                    ("messages", List(page.Take(50).Select(line => Object([("n", Number(line.N)), ("who", Text(line.Who)),
                        ("text", Text(line.Text)), ("at", Number(line.At))])))));
            case "send" when person is not null:
                if (asked.Text("agent") is not { } agent || fleet.Agents.All(one => one.Name != agent)) return Refused(id, "cannot_chat");
                if (asked.Whole("count") is not { } count || count <= person.Count) return Refused(id, "order");
                person.Count = count;
                return Reply(id, ("ok", Flag(true)), ("n", Number(Line(person, agent, "you", asked.Text("text") ?? ""))));
            case "devices" when person is not null:
                return Reply(id, ("ok", Flag(true)), ("devices", List(links.Where(one => one.Person == person && one.Approved && !one.Gone)
                    .Select(one => Object([("ref", Text(one.Ref!)), ("kind", Text(one.Kind)), ("this", Flag(one == link))])))));
            case "device_state" when person is not null:
                return Devices(id, person);
            case "device_code" when person is not null:
                foreach (var old in codes.Where(code => code.Person == person && !code.Ended)) old.Ended = true;
                New("device", DeviceCodeLife, person);
                return Devices(id, person);
            case "device_code_end" when person is not null:
                foreach (var old in codes.Where(code => code.Person == person && !code.Ended))
                {
                    old.Ended = true;
                    Tell(person, puts, ("ev", Text("device_ended")), ("code_id", Text(old.Id)), ("why", Text("ended")));
                }
                return Reply(id, ("ok", Flag(true)), ("code_id", Null));
            case "device_join" when person is not null:
                // The number the new device shows, typed here: only the newest ask of a live code is let in.
                var joining = links.LastOrDefault(one => one.Code.Person == person && !one.Code.Ended && one.Ask == asked.Text("ask") && !one.Approved);
                if (joining?.RD is null) return Refused(id, "unknown");
                if (SharedLinkTyped.Number(asked.Text("number") ?? "") != NumberOf(joining)) return Refused(id, "wrong");
                joining.Approved = true;
                joining.Person = person;
                joining.Ref = SharedLinkWire.Hex(RandomNumberGenerator.GetBytes(8));
                joining.Code.Ended = true;
                Tell(person, puts, ("ev", Text("device_added")), ("ref", Text(joining.Ref)), ("kind", Text(joining.Kind)));
                Tell(person, puts, ("ev", Text("device_ended")), ("code_id", Text(joining.Code.Id)), ("why", Text("done")));
                return Reply(id, ("ok", Flag(true)), ("confirm", Text(SharedLinkJoinDigits.Check(joining.Ts, joining.K, joining.RD))));
            case "device_remove" when person is not null:
                if (links.FirstOrDefault(one => one.Person == person && one.Approved && !one.Gone && one.Ref == asked.Text("ref")) is not { } device)
                    return Refused(id, "not_found");
                End([device], puts);
                return Reply(id, ("ok", Flag(true)));
            case "connect" when person is not null:
                if (asked.Text("app") is not { } app || !SharedLinkEngine.ConnectApps.Contains(app)
                    || asked.Text("agent") is not { } reach || fleet.Agents.All(one => one.Name != reach))
                    return Refused(id, "cannot_chat");
                person.Handles[app] = reach;
                return Reply(id, ("ok", Flag(true)));
            case "handles" when person is not null:
                return Reply(id, ("ok", Flag(true)), ("handles", List(person.Handles.Select(one => Object([("app", Text(one.Key)), ("shown", Text(one.Value))])))));
            case "remove_handle" when person is not null:
                return person.Handles.Remove(asked.Text("app") ?? "") ? Reply(id, ("ok", Flag(true))) : Refused(id, "not_found");
            case "work" when person is not null:
                return Reply(id, ("ok", Flag(true)), ("jobs", List(fleet.Jobs.Where(job => job.Requester == person.Name).Select(job => job.Job))));
            case "logo":
                var large = asked.Whole("size") == SharedLinkEngine.LogoSide;
                return Logo(large ? "png128" : "png") is { } logo && asked.Text("logo") == logo.Id
                    ? Reply(id, ("ok", Flag(true)), ("png", Text(logo.Png)), ("size", large ? Number(SharedLinkEngine.LogoSide) : Null))
                    : Refused(id, "not_found");
            case "leave_person" when person is not null:
                // The person leaves the company: every device of theirs is out, the others hear the end.
                End(links.Where(one => one.Person == person && one.Approved), puts);
                return Reply(id, ("ok", Flag(true)), ("state", Text("ended")));
            case "leave":
                link.Gone = true;
                Turn();
                return Reply(id, ("state", Text("ended")));
            default:
                return Refused(id, "unknown");
        }
    }

    /// <summary>Where a person's adding of a device stands: the live code, and the devices asking on it.</summary>
    private string Devices(string id, TeamPerson person)
    {
        var code = codes.LastOrDefault(one => one.Person == person && !one.Ended);
        return Reply(id, ("ok", Flag(true)), ("code_id", code is null ? Null : Text(code.Id)),
            ("code", code is null ? Null : Object([("code", Text(code.Letters)), ("until", Number(code.Until.ToUnixTimeSeconds()))])),
            ("asks", List(links.Where(one => one.Code == code && one.Ask is not null && !one.Approved)
                .Select(one => Object([("ask", Text(one.Ask!)), ("kind", Text(one.Kind)), ("wrong", Number(0))])))));
    }

    /// <summary>Ends links: each is read no more, and hears the team's end notice, sealed under its end key on its box down.</summary>
    private void End(IEnumerable<Link> ending, List<(string, byte[], string?)> puts)
    {
        foreach (var one in ending.Where(one => !one.Gone).ToList())
        {
            one.Gone = true;
            puts.Add((one.Keys.BoxDown, SharedLinkWire.Seal(one.Keys.End, Object([("state", Text("ended"))]).Written), null));
        }
        Turn();
    }

    /// <summary>An event for every device of the person that is in, on its box down.</summary>
    private void Tell(TeamPerson person, List<(string, byte[], string?)> puts, params (string, SharedLinkJson)[] fields)
    {
        foreach (var device in links.Where(one => one.Person == person && one.Approved && !one.Gone))
            puts.Add((device.Keys.BoxDown, SharedLinkWire.Seal(device.Keys.Down, Object(fields).Written), null));
    }

    private static long Line(TeamPerson person, string agent, string who, string text)
    {
        var chat = person.Chats.TryGetValue(agent, out var held) ? held : person.Chats[agent] = new();
        var n = (chat.LastOrDefault()?.N ?? 0) + 1;
        chat.Add(new TeamLine(n, who, text, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        return n;
    }

    private static string NumberOf(Link link) => SharedLinkJoinDigits.Number(link.Ts, link.K, link.RD!);

    /// <summary>The owner and company the hub's fleet names, its agents as a link shows them, with the maker
    /// behind each as far as its runtime says, and its tasks as a member's work list shows them, by who asked.</summary>
    private (string, JsonObject?, List<(string, string, SharedLinkJson)>, List<(string?, SharedLinkJson)>) Fleet()
    {
        lock (hub.Gate)
            return ((string?)hub.Fleet["owner"]?["name"] ?? "", hub.Fleet["company"]?.DeepClone() as JsonObject,
                hub.List("agents").OfType<JsonObject>().Select(agent => ((string)agent["name"]!, (string?)agent["role"] ?? "",
                    Object([("maker", Text((string?)agent["runtime"] switch { "claude" => "anthropic", "codex" => "openai", _ => "none" }))]))).ToList(),
                hub.List("tasks").OfType<JsonObject>().Select(task => ((string?)task["requester"], Object([
                    ("n", Number((long)task["id"]!)), ("agent", Text((string)task["owner"]!)), ("title", Text((string)task["title"]!)),
                    ("state", Text((string?)task["state"] switch { "completed" => "done", "failed" or "rejected" => "failed", "canceled" => "canceled", _ => "working" })),
                    ("at", Number((long?)(task["delivered"] ?? task["started"] ?? task["created"]) ?? 0))]))).ToList());
    }

    /// <summary>The company as a link shows it: its name, and each logo the fleet holds by the id a link asks it by.</summary>
    private SharedLinkJson Company() => fleet.Company is not { } company ? Null : Object([
        ("name", (string?)company["name"] is { } name ? Text(name) : Null),
        ("logo", Logo("png") is { } logo ? Text(logo.Id) : Null), ("logo128", Logo("png128") is { } large ? Text(large.Id) : Null)]);

    /// <summary>The company's logo of one size as the fleet holds it (a PNG in base64), and its id: the start of its hash.</summary>
    private (string Png, string Id)? Logo(string size) => (string?)fleet.Company?[size] is { } png
        ? (png, SharedLinkWire.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(png)))[..16]) : null;

    private static string Reply(string id, params (string, SharedLinkJson)[] fields) => Object([("id", Text(id)), .. fields]).Written;

    private static string Refused(string id, string code) => Reply(id, ("ok", Flag(false)), ("code", Text(code)));

    /// <summary>Ends the wait in the air, so the next one names the boxes as they now are.</summary>
    private void Turn()
    {
        var was = turn;
        turn = new CancellationTokenSource();
        // Cancelled off this thread: the wait it ends must not go on inside this side's gate.
        _ = was.CancelAsync();
    }

    private List<Code> Unopened()
    {
        lock (gate) return codes.Where(code => code.Box is null && !code.Ended).ToList();
    }

    private List<Code> Unclosed()
    {
        lock (gate) return codes.Where(code => code.Ended && code.Owner is not null).ToList();
    }

    private async Task OpenAsync(Code code)
    {
        var opened = await PostAsync("api/link/open", ("lookup", Text(SharedLinkJoinValues.Lookup(code.Letters))));
        // A code opened twice at once keeps the box of the open that took (the other is refused as taken).
        if (opened?.Text("box") is { } box)
            lock (gate)
            {
                (code.Box, code.Owner) = (box, opened.Text("owner"));
                Turn();
            }
    }

    private async Task CloseAsync(Code code)
    {
        string? owner;
        lock (gate) (owner, code.Owner) = (code.Owner, null);
        if (owner is not null) await PostAsync("api/link/close", ("box", Text(code.Box!)), ("owner", Text(owner)));
    }

    /// <summary>Puts in their order: a code's box with its owner key (the box's own), a link's box as anyone.</summary>
    private async Task PutAllAsync(List<(string Box, byte[] Data, string? Owner)> puts)
    {
        foreach (var (box, data, owner) in puts)
        {
            try
            {
                if (owner is null) await mailbox.PutAsync(box, data);
                else await PostAsync("api/link/put", ("box", Text(box)), ("data", Text(Convert.ToBase64String(data))), ("owner", Text(owner)));
            }
            catch (SharedLinksMailboxFailure) { }
        }
    }

    private async Task<SharedLinkMessage?> PostAsync(string route, params (string, SharedLinkJson)[] fields)
    {
        var answer = await relay.PostAsync(new Uri(Channel + "/" + route), Encoding.UTF8.GetBytes(Object(fields).Written),
            SharedLinksMailboxClient.PutReadMost, TimeSpan.FromSeconds(SharedLinksMailboxClient.ExtraSeconds), stop.Token);
        return answer.Status == 200 ? SharedLinkMessage.Parse(answer.Body) : null;
    }

    public void Dispose()
    {
        stop.Cancel();
        lock (gate) turn.Cancel();
    }
}
