using System.Text.Json;
using Valberix.Owner.Vault;

namespace Valberix.Tests.Owner;

public sealed class VaultPlanTests
{
    private const string Fleet = "0123456789abcdef";
    private const string Central = "age187n26zpf9szknppn4j38mn48hn36x2yqwl9twcj03xyqxvk8zsgqca3nz2";
    private const string Recovery = "age1rzeagy435f75t3n29peeta5h0uxa30q69eg2f7v0qtrxajfwkcassjpzur";
    private const string Broker = "age1a065lqz8zukaltgag8xet6pxd7dv5jxeqyas6fsdkave8gr5f4rsg4cr77";

    private static VaultReading Reading(string json) => VaultReading.Read(JsonDocument.Parse(json).RootElement)!;

    /// <summary>
    /// Pin is the recipient this PC pinned, and null means none.
    /// </summary>
    private static VaultFacts Facts(bool keyHeld, string? pin) => new() { KeyHeld = keyHeld, Pin = pin!, HubOnRecord = true, Now = 1_000_000 };

    [Fact]
    public void FleetsVaultIsInstalledThenRecoveredThenItsServersTrusted()
    {
        var machines = $$$"""[{"machine": "worker-1", "carrier": "ssh", "broker_recipient": "{{{Broker}}}"}, {"machine": "hub-1"}]""";

        // Without a fleet there is nothing to plan.
        Assert.Equal(VaultPlan.None, VaultPlan.Of(Reading("""{"db": "g1"}"""), Facts(false, null)));
        // A fleet with no central vault yet is to be installed.
        Assert.Equal(new VaultPlan(VaultStep.Install),
            VaultPlan.Of(Reading($$$"""{"db": "g1", "fleet": "{{{Fleet}}}", "machines": {{{machines}}}}"""), Facts(false, null)));

        var noRecovery = Reading($$$"""{"db": "g1", "fleet": "{{{Fleet}}}", "machines": {{{machines}}}, "central": {"ok": true, "recipient": "{{{Central}}}"}}""");
        // The hub's central recipient differs from the pin, so the plan is to take it over rather
        // than trust it.
        Assert.Equal(VaultStep.TakeOver, VaultPlan.Of(noRecovery, Facts(true, Recovery)).Step);
        // The pin matches but no recovery recipient is set yet.
        Assert.Equal(VaultStep.Recover, VaultPlan.Of(noRecovery, Facts(true, Central)).Step);

        var recovered = Reading($$$"""{"db": "g1", "fleet": "{{{Fleet}}}", "machines": {{{machines}}}, "central": {"ok": true, "recipient": "{{{Central}}}", "recovery": "{{{Recovery}}}"}}""");
        // Only worker-1 has a broker recipient, so hub-1 is not among the servers to trust.
        Assert.Equal(new VaultStep.Trust(["worker-1"]), VaultPlan.Of(recovered, Facts(true, Central)).Step);
    }
}
