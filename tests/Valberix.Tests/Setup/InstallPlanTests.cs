/*
 * Checks how a hub install plan is built and how an install log hides secrets. The plan tests look
 * at the order of step ids and at which values are listed for redaction. The log test hides a key,
 * ends the try, and then stops it with a message that contains the key.
 */
using Valberix.Setup.Install;

namespace Valberix.Tests.Setup;

public sealed class InstallPlanTests
{
    private static readonly InstallTarget Server = new("127.0.0.1", "root", 22);

    [Fact]
    public void AHubInstallListsItsStepsInOrder()
    {
        var plan = InstallPlan.Hub(Server, "https://example.invalid/valberix.git", "tskey-auth-k1");

        Assert.Equal(InstallJob.Hub, plan.Job);
        Assert.Equal(
            ["read", "network", "code", "plan", "start", "wait_claim", "claim", "wait_ready", "verify"],
            plan.Steps.Select(s => s.Id));
        Assert.Equal(["tskey-auth-k1"], plan.Redactions);
    }

    [Fact]
    public void AServerAlreadyOnTheNetworkIsGivenNoKey()
    {
        // With no auth key, nothing is listed for redaction, yet the network step still carries a
        // Run action.
        var plan = InstallPlan.Hub(Server, "https://example.invalid/valberix.git", authKey: null);

        Assert.Empty(plan.Redactions);
        Assert.IsType<StepAction.Run>(plan.Steps.Single(s => s.Id == "network").Action);
    }

    [Fact]
    public void AHiddenSecretStaysOutOfTheWordsOfAStopAfterTheTryEnded()
    {
        var log = new InstallLog(InstallKind.Join, "https://hub.invalid", Server.Host, "app", DateTimeOffset.UnixEpoch);
        log.Hide(["tskey-auth-k1234"]);
        // The try ends first, so the test shows that Stop still succeeds afterwards and still
        // replaces the hidden key with "(not shown)".
        Assert.True(log.Done(DateTimeOffset.UnixEpoch));

        Assert.True(log.Stop(InstallStop.StepFailed, "The key tskey-auth-k1234 was refused."));
        Assert.Equal("The key (not shown) was refused.", log.Record.Says);
    }
}
