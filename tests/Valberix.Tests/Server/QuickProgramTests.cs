using Valberix.Remote;

namespace Valberix.Tests.Server;

// SshRemote against .ci/run's sshd: the install's waits run quick programs that read no input (tail of the log).
[Collection("Server")]
public sealed class QuickProgramTests
{
    [Fact]
    public async Task AProgramThatEndsBeforeItsInputIsOpenedStillAnswers()
    {
        using var server = new ServerAtHand();
        server.TakesTheAppKey();
        var call = new RemoteCall(new RemoteTarget(server.Host, server.Port, "root", server.Host), "true", null,
            new RemoteLogin.AppKey(), HostKeyRule.TakeNew, RemoteCall.ConnectTimeout);

        // SSH.NET refuses the input of a program already ended; that must not be the call's answer.
        for (var i = 0; i < 200; i++)
            Assert.Equal(0, (await server.Remote.RunAsync(call)).ExitStatus);
    }
}
