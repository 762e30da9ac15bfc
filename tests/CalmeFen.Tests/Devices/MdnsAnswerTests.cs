/*
 * Calls WifiMdnsBrowser's private IngestMdnsWire through reflection with one packet and fresh
 * dictionaries, then reads the endpoints it put in the first one. Answer builds a response with a
 * PTR answer for the service and SRV, TXT and A records for a single instance.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using CalmeFen.HidDevice;
using Makaretu.Dns;

namespace CalmeFen.Tests.Devices;

/// <summary>
/// The browser's answer reader, fed mDNS response packets as they come off the wire (built with
/// the Makaretu.Dns the program uses); browsing itself multicasts on the LAN, which tests don't.
/// </summary>
public class MdnsAnswerTests
{
    /// <summary>
    /// The method is looked up by name and flags. A rename or a change of parameters fails these
    /// tests at run time, not at build.
    /// </summary>
    private static readonly MethodInfo Ingest = typeof(WifiMdnsBrowser).GetMethod("IngestMdnsWire",
        BindingFlags.NonPublic | BindingFlags.Static)!;

    private static (bool Any, List<WifiMdnsEndpoint> Endpoints) Read(byte[] wire)
    {
        var map = new ConcurrentDictionary<string, WifiMdnsEndpoint>();
        // The array must match the method's parameters in order and type: the wire bytes, the
        // endpoint map, six more dictionaries, then true.
        var args = new object[]
        {
            wire, map, new ConcurrentDictionary<string, byte>(), new ConcurrentDictionary<string, (int, string)>(),
            new ConcurrentDictionary<string, string>(), new ConcurrentDictionary<string, int>(),
            new ConcurrentDictionary<string, string>(), new ConcurrentDictionary<string, byte>(), true,
        };
        var any = (bool)Ingest.Invoke(null, args)!;
        // Endpoints are sorted by instance name so the asserts see a stable order.
        return (any, map.Values.OrderBy(e => e.InstanceName).ToList());
    }

    private static byte[] Answer(string instance, string target, ushort port, string address, params string[] txt)
    {
        var svc = new DomainName(WifiMdnsBrowser.ServiceType + ".local");
        var inst = new DomainName(instance + "." + WifiMdnsBrowser.ServiceType + ".local");
        var msg = new Message { QR = true, AA = true };
        msg.Answers.Add(new PTRRecord { Name = svc, DomainName = inst });
        msg.AdditionalRecords.Add(new SRVRecord { Name = inst, Port = port, Target = new DomainName(target) });
        msg.AdditionalRecords.Add(new TXTRecord { Name = inst, Strings = txt.ToList() });
        msg.AdditionalRecords.Add(new ARecord { Name = new DomainName(target), Address = IPAddress.Parse(address) });
        return msg.ToByteArray();
    }

    [Fact]
    public void Ptr_srv_txt_and_a_records_become_an_endpoint()
    {
        // The TXT strings rssi=-61 and alias=Room 3 become RssiDbm and Alias, and the A record's
        // address becomes Host.
        var (any, endpoints) = Read(Answer("XSB-00A1", "xsb-00a1.local", 27016, "10.20.30.41", "rssi=-61", "alias=Room 3"));

        Assert.True(any);
        var ep = Assert.Single(endpoints);
        Assert.Equal("XSB-00A1", ep.InstanceName);
        Assert.Equal("10.20.30.41", ep.Host);
        Assert.Equal(27016, ep.Port);
        Assert.Equal(-61, ep.RssiDbm);
        Assert.Equal("Room 3", ep.Alias);
    }

    [Fact]
    public void Srv_port_zero_takes_the_default_and_out_of_range_rssi_is_ignored()
    {
        // SRV port 0 is replaced by WifiFdTouchClient.DefaultPort. An rssi of -300 leaves RssiDbm
        // null instead of storing it.
        var (_, endpoints) = Read(Answer("XSB-00B2", "xsb-00b2.local", 0, "10.20.30.42", "rssi=-300"));
        var ep = Assert.Single(endpoints);
        Assert.Equal(WifiFdTouchClient.DefaultPort, ep.Port);
        Assert.Null(ep.RssiDbm);
    }

    [Fact]
    public void Other_services_and_cut_packets_give_no_endpoint()
    {
        var other = new Message { QR = true };
        // A PTR for another service type, with an A record, yields no endpoint.
        other.Answers.Add(new PTRRecord { Name = new DomainName("_printer._tcp.local"), DomainName = new DomainName("lp._printer._tcp.local") });
        other.Answers.Add(new ARecord { Name = new DomainName("lp.local"), Address = IPAddress.Parse("10.20.30.43") });
        Assert.Empty(Read(other.ToByteArray()).Endpoints);

        var wire = Answer("XSB-00C3", "xsb-00c3.local", 27015, "10.20.30.44");
        // A DNS header is 12 bytes, so an 8-byte cut ends inside the header and a 20-byte cut ends
        // inside the records. Both give no endpoint rather than an exception.
        Assert.Empty(Read(wire[..20]).Endpoints);
        Assert.Empty(Read(wire[..8]).Endpoints);
    }
}
