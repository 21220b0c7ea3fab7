/*
 * Checks a server through the app's SSH key against the local sshd whose address, user and
 * authorized-keys file come from environment variables. A key appended to that file yields a
 * reading as the configured user, while a fresh key never appended yields no reading and a verdict
 * asking for the SSH password.
 */
using Valberix.Remote;
using Valberix.Setup.Install;

namespace Valberix.Tests.Setup;

// Runs against the sshd that .ci/run starts on 127.0.0.1 and names in VALBERIX_TEST_SSH*; it offers publickey and password.
public sealed class ServerCheckTests : IDisposable
{
    /// <summary>
    /// Each test instance keeps known host keys in its own temporary folder, which Dispose removes
    /// with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("valberix-check-").FullName;
    private readonly InstallTarget target;
    private readonly string authorizedKeys;

    public ServerCheckTests()
    {
        string Need(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not set: run the tests through .ci/run, which starts the local sshd they need.");
        var address = Need("VALBERIX_TEST_SSH");
        var host = address[..address.LastIndexOf(':')];
        target = new InstallTarget(host, Need("VALBERIX_TEST_SSH_USER"), int.Parse(address[(host.Length + 1)..]))
            { PortGivenFor = host };
        authorizedKeys = Need("VALBERIX_TEST_SSH_AUTHKEYS");
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private async Task<ServerCheck.Result> CheckAsync(byte[] key)
    {
        // Each call to the key factory gets a new copy of the bytes.
        await using var remote = new SshRemote(new HostKeys(folder), () => key.ToArray());
        return await ServerCheck.RunAsync(remote, target, InstallJob.Hub, new RemoteLogin.AppKey());
    }

    [Fact]
    public async Task AServerThatTakesTheAppKeyIsRead()
    {
        var made = AppSshKey.Make();
        File.AppendAllText(authorizedKeys, made.PublicLine + "\n");

        var result = await CheckAsync(made.PrivateKey);

        Assert.NotNull(result.Reading);
        Assert.Equal(target.User, result.Reading.User);
        // Only NeedsPassword is ruled out, so any other verdict passes.
        Assert.IsNotType<ServerCheck.Verdict.NeedsPassword>(result.Verdict);
    }

    [Fact]
    public async Task AServerThatRefusesTheAppKeyWantsItsPassword()
    {
        var result = await CheckAsync(AppSshKey.Make().PrivateKey);

        Assert.Null(result.Reading);
        Assert.Equal(new ServerCheck.Verdict.NeedsPassword(ServerCheck.PasswordNeed.Ssh), result.Verdict);
    }
}
