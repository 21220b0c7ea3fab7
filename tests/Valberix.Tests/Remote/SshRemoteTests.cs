using System.Text;
using System.Text.Json;
using Valberix.Remote;

namespace Valberix.Tests.Remote;

// Runs against the sshd that .ci/run starts on 127.0.0.1 and names in VALBERIX_TEST_SSH*.
public sealed class SshRemoteTests : IDisposable
{
    /// <summary>
    /// Writes to both streams and exits 7, so a nonzero exit must still come back as a status, not
    /// a failure.
    /// </summary>
    private const string Script = "echo one\necho two >&2\necho three\nexit 7\n";
    private readonly string folder = Directory.CreateTempSubdirectory("valberix-remote-").FullName;
    private readonly RemoteTarget target;
    private readonly string authorizedKeys;

    public SshRemoteTests()
    {
        string Need(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not set: run the tests through .ci/run, which starts the local sshd they need.");
        var address = Need("VALBERIX_TEST_SSH");
        // Splits at the last colon, so only the text after it is the port.
        var host = address[..address.LastIndexOf(':')];
        target = new RemoteTarget(host, int.Parse(address[(host.Length + 1)..]), Need("VALBERIX_TEST_SSH_USER"), PortGivenFor: host);
        authorizedKeys = Need("VALBERIX_TEST_SSH_AUTHKEYS");
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private byte[] KnownKey()
    {
        var made = AppSshKey.Make();
        // Each call adds a new key to the server's authorized keys, so each test logs in with a
        // key of its own.
        File.AppendAllText(authorizedKeys, made.PublicLine + "\n");
        return made.PrivateKey;
    }

    /// <summary>
    /// "/bin/sh -s" reads the script from its input.
    /// </summary>
    private RemoteCall Call(HostKeyRule rule) =>
        new(target, "/bin/sh -s", Encoding.UTF8.GetBytes(Script), new RemoteLogin.AppKey(), rule, RemoteCall.ConnectTimeout);

    private static async Task<RemoteResult> RunAsync(HostKeys keys, byte[]? key, RemoteCall call, List<string>? lines = null)
    {
        // Gives a new copy of the key each time it is asked, so the test's array is never the one
        // handed over.
        await using var remote = new SshRemote(keys, () => key?.ToArray());
        return await remote.RunAsync(call, lines is null ? null : lines.Add);
    }

    [Fact]
    public async Task AppKeyRunsScriptAndGivesExitStatusAndLines()
    {
        var lines = new List<string>();
        var result = await RunAsync(new HostKeys(folder), KnownKey(), Call(HostKeyRule.TakeNew), lines);

        Assert.Null(result.Failure);
        Assert.Equal(7, result.ExitStatus);
        // The line callback gets standard output only; "two" went to the errors.
        Assert.Equal(["one", "three"], lines);
        Assert.Equal("one\nthree\n", result.Output);
        Assert.Contains("two", result.Errors);
    }

    [Fact]
    public async Task NewHostKeyIsTakenThenKnown()
    {
        var keys = new HostKeys(folder);
        var key = KnownKey();

        // The Known rule refuses a host it has no key for, and records nothing.
        Assert.Equal(RemoteFailure.HostKeyUnknown, (await RunAsync(keys, key, Call(HostKeyRule.Known))).Failure);
        Assert.Null(keys.Find(target));
        // TakeNew records the host's key, so the Known rule then lets the call run.
        Assert.Equal(7, (await RunAsync(keys, key, Call(HostKeyRule.TakeNew))).ExitStatus);
        Assert.StartsWith("ssh-", keys.Find(target));
        Assert.Equal(7, (await RunAsync(keys, key, Call(HostKeyRule.Known))).ExitStatus);
    }

    [Fact]
    public async Task ChangedHostKeyIsRefused()
    {
        // Keeps the key type and Base64 and drops the comment, as the hosts file holds them.
        var other = string.Join(' ', AppSshKey.Make().PublicLine.Split(' ')[..2]);
        // The "[host]:port" form that names a host on a port of its own.
        var name = $"[{target.Host}]:{target.Port}";
        File.WriteAllText(Path.Combine(folder, HostKeys.FileName),
            JsonSerializer.Serialize(new { version = 1, hosts = new Dictionary<string, string> { [name] = other } }));
        var keys = new HostKeys(folder);

        // TakeNew takes only a host that is not yet known; a different recorded key is refused.
        var result = await RunAsync(keys, KnownKey(), Call(HostKeyRule.TakeNew));

        Assert.Equal(RemoteFailure.HostKeyChanged, result.Failure);
        // No exit status, since the script never ran.
        Assert.Null(result.ExitStatus);
        // The refused call leaves the recorded key as it was.
        Assert.Equal(other, keys.Find(target));
    }

    [Fact]
    public async Task UnknownKeyIsRefusedWithServersLoginWays()
    {
        // A key that was never added to the authorized keys.
        var result = await RunAsync(new HostKeys(folder), AppSshKey.Make().PrivateKey, Call(HostKeyRule.TakeNew));

        Assert.Equal(RemoteFailure.LoginRefused, result.Failure);
        Assert.Contains("publickey", result.LoginWays);
    }

    [Fact]
    public async Task NoAppKeyIsNotOffered()
    {
        // With no app key, no login is tried at all.
        var result = await RunAsync(new HostKeys(folder), null, Call(HostKeyRule.TakeNew));

        Assert.Equal(RemoteFailure.LoginNotOffered, result.Failure);
    }
}
