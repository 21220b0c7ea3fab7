using Valberix.Core;

namespace Valberix.Tests.Core;

public class HubFindingTests
{
    [Fact]
    public void PairingCodeGivesTheHubAndRefusesAMistypedOne()
    {
        string whole = PairingCode.Shown("http://100.101.102.103:8765", "ABCD-EFGH");

        var reading = PairingCode.Read(whole.ToLowerInvariant().Replace("-", " "));
        Assert.NotNull(reading);
        Assert.Equal(new Uri("http://100.101.102.103:8765"), reading.Hub);
        Assert.Equal("ABCD-EFGH", reading.Code);

        // The last letter typed as K instead of H: the check over place and code no longer holds.
        Assert.Null(PairingCode.Read(whole[..^1] + "K"));
    }

    [Fact]
    public void HubCandidatesComeFromTailscaleStatus()
    {
        const string status = """
            {
              "Self": { "DNSName": "this-pc.tail1234.ts.net.", "TailscaleIPs": ["100.70.0.1"], "Online": true },
              "Peer": {
                "nodekey:1": { "DNSName": "Hub-Mini.tail1234.ts.net.", "TailscaleIPs": ["fd7a:115c:a1e0::1", "100.88.1.2"], "Online": false },
                "nodekey:2": { "DNSName": "build-box.tail1234.ts.net.", "TailscaleIPs": ["100.64.9.9"], "Online": true },
                "nodekey:3": { "DNSName": "printer.tail1234.ts.net.", "TailscaleIPs": ["192.168.1.20"], "Online": true }
              }
            }
            """;

        // Online peers first; a peer without a tailnet address is never asked.
        Assert.Equal(
            [new Uri("http://100.64.9.9:8765/"), new Uri("http://100.88.1.2:8765/")],
            Tailnet.Candidates(status));
        Assert.Equal("this-pc", Tailnet.OwnName(status));
    }
}
