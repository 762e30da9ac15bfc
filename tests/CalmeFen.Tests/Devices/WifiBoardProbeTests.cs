/*
 * Checks how WifiBoardProbe.CopyReachable turns probe facts into endpoints and into supplements
 * for boards the LAN scan did not report. It also checks which facts ShouldListAfterRefresh
 * rejects.
 */
using CalmeFen.HidDevice;

namespace CalmeFen.Tests.Devices;

public class WifiBoardProbeTests
{
    [Fact]
    public void Reachable_boards_become_endpoints_and_unpinged_ones_supplements()
    {
        // The Ssid has spaces around it; the endpoint gets "Lab". Scan marks this board as asked
        // and answered by the scan.
        var scanned = new WifiBoardFact
        {
            InstanceName = "Jaltavel-0A1", Alias = "Room 3", Ip = "10.1.2.3", Port = 27016, RssiDbm = -48,
            Ssid = " Lab ", Connected = true, PingOk = true, Scan = new WifiLinkReport { Asked = true, GotAnswer = true },
        };
        // This one has no Scan report, which is why it ends up as the one supplement.
        var usbOnly = new WifiBoardFact { InstanceName = "not-a-board", Ip = "10.1.2.4", Connected = true, PingOk = true };
        var offline = new WifiBoardFact { InstanceName = "Jaltavel-0C3", Ip = "10.1.2.5", Connected = false };
        var noIp = new WifiBoardFact { InstanceName = "Jaltavel-0D4", Connected = true };

        // The offline and the IP-less facts give no endpoint; the others keep their input order.
        WifiBoardProbe.CopyReachable(new WifiBoardProbeResult(true, new[] { scanned, usbOnly, offline, noIp }),
            out var reachable, out var supplements);

        Assert.Equal(new[] { "10.1.2.3", "10.1.2.4" }, reachable.Select(e => e.Host));
        var ep = reachable[0];
        // Setting Alias makes AliasKnown true, and the trimmed SSID and the ping result are
        // carried over.
        Assert.Equal(("Jaltavel-0A1", "Room 3", true, 27016, -48, "Lab", true),
            (ep.InstanceName, ep.Alias, ep.AliasKnown, ep.Port, ep.RssiDbm, ep.Ssid, ep.PingOk));
        // A name without the board prefix is dropped, the default port filled in.
        Assert.Equal(("", 27015), (reachable[1].InstanceName, reachable[1].Port));
        // Only the board the LAN scan missed is a supplement.
        Assert.Equal("10.1.2.4", Assert.Single(supplements).Host);
        // Neither a disconnected board nor one without an IP is listed after a refresh.
        Assert.False(WifiBoardProbe.ShouldListAfterRefresh(offline));
        Assert.False(WifiBoardProbe.ShouldListAfterRefresh(noIp));
    }
}
