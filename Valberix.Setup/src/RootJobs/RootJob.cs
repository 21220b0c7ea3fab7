using System.Globalization;
using System.Text.Json;
using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>How a root job's program output is read and told: its lines, a line trimmed, a cut of a line, a failure
/// in words.</summary>
public static class RootJob
{
    /// <summary>The output's lines, each trimmed; a line left empty stays, a final newline gives no line.</summary>
    public static IReadOnlyList<string> Lines(string output)
    {
        var lines = (output ?? "").Split('\n').Select(Trimmed).ToList();
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>A line without the white space (a carriage return included) around it.</summary>
    public static string Trimmed(string line) => line.Trim();

    /// <summary>At most <paramref name="most"/> characters of a line, never splitting a combined character.</summary>
    public static string Prefix(string text, int most)
    {
        var info = new StringInfo(text.Trim());
        return info.LengthInTextElements <= most ? info.String : info.SubstringByTextElements(0, most);
    }

    /// <summary>A failed try in words, for the record of tries.</summary>
    public static string Describe(Exception error) => error switch
    {
        OperationCanceledException => "cancelled",
        RootUnreached unreached => unreached.Message,
        _ => Prefix(error.Message.Replace('\n', ' '), 300),
    };
}

/// <summary>One row of the hub's server list with what a root job reads off it: the server, its browser parts and its
/// agent accounts.</summary>
public sealed record RootServer(ServerEntry Entry, BrowserParts? Browser, AgentUsers? Users)
{
    /// <summary>The server with its raw row, as the hub answered both.</summary>
    public static RootServer Of(ServerEntry server, JsonElement row) =>
        new(server, BrowserParts.Read(Member(row, "browser")), AgentUsers.Read(Member(row, "agent_users")));

    /// <summary>A member of a JSON object, or null where the value is not an object or has no such member.</summary>
    public static JsonElement? Member(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var member) ? member : null;
}

/// <summary>What one turn of a browser job did, with the memory and the strikes it leaves.</summary>
public sealed record BrowserTurn(JobTurn Turn, BrowserMemory Memory, JobTries Unreached);

/// <summary>One program run as root on a fleet machine over the app's key.</summary>
public static class RootCall
{
    /// <summary>What came back: the output, and the failure when the program never ended with a status.</summary>
    public sealed record Answer(string Output, RemoteFailure? Failure);

    /// <summary>Runs <paramref name="program"/> on the target (through sudo where the login is not root), with the host key
    /// it must already have. Cancelling surfaces as an exception.</summary>
    public static async Task<Answer> AnswerAsync(IRemote remote, InstallTarget target, string program, TimeSpan limit,
        Runs runs, CancellationToken cancel)
    {
        var call = new RemoteCall(target.Remote, InstallPlan.Command(program, target, runs), null,
            new RemoteLogin.AppKey(), HostKeyRule.Known, RemoteCall.ConnectTimeout) { Limit = limit };
        var result = await remote.RunAsync(call, cancel: cancel).ConfigureAwait(false);
        if (result.Failure == RemoteFailure.Canceled) throw new OperationCanceledException(cancel);
        return new Answer(result.Output, result.Failure);
    }

    /// <summary>The program's output; a connection or login that failed is thrown as <see cref="RootUnreached"/>.</summary>
    public static async Task<string> RunAsync(IRemote remote, InstallTarget target, string program, TimeSpan limit,
        Runs runs, CancellationToken cancel)
    {
        var answer = await AnswerAsync(remote, target, program, limit, runs, cancel).ConfigureAwait(false);
        return answer.Failure is { } failure
            ? throw new RootUnreached(ServerCheck.Failed(target.Host, target.Port, target.User, failure,
                new RemoteLogin.AppKey(), false))
            : answer.Output;
    }
}
