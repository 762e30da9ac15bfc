namespace CalmeFen.HidDevice;

/// <summary>What one channel (USB, BLE, the mDNS scan or a live TCP session) said about a board's Wi-Fi.</summary>
public sealed class WifiLinkReport
{
    /// <summary>The channel was asked.</summary>
    public bool Asked { get; init; }

    /// <summary>The board answered the status query.</summary>
    public bool GotAnswer { get; init; }

    public bool Connected { get; init; }

    public string? Ssid { get; init; }

    public string? Ip { get; init; }

    public bool? MdnsUp { get; init; }

    public string? Name { get; init; }

    public int? RssiDbm { get; init; }
}

/// <summary>One board as a probe pass sees it: the reports of each channel and the facts drawn from them.</summary>
public sealed class WifiBoardFact
{
    public WifiLinkReport? Usb { get; set; }

    public WifiLinkReport? Ble { get; set; }

    public WifiLinkReport? Scan { get; set; }

    public WifiLinkReport? Tcp { get; set; }

    public string? Alias { get; set; }

    public string? InstanceName { get; set; }

    public int? RssiDbm { get; set; }

    public int Port { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? Ssid { get; set; }

    public string? Ip { get; set; }

    public bool Connected { get; set; }

    public bool Queried { get; set; }

    public bool? MdnsUp { get; set; }

    public bool PingOk { get; set; }

    private IEnumerable<WifiLinkReport> Reports()
    {
        foreach (var r in new[] { Usb, Ble, Scan, Tcp })
            if (r != null)
                yield return r;
    }

    /// <summary>Every IP the card or its reports name.</summary>
    public IEnumerable<string> KnownIps()
        => Reports().Select(r => r.Ip).Append(Ip)
            .Where(ip => !string.IsNullOrWhiteSpace(ip)).Select(ip => ip!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every board instance name the card or its reports carry, normalized.</summary>
    public IEnumerable<string> BoardNames()
        => Reports().Select(r => r.Name).Append(InstanceName)
            .Select(WifiDeviceManager.NormalizeBoardInstanceName)
            .Where(n => n != null).Select(n => n!)
            .Distinct(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The outcome of one WifiBoardProbe pass.</summary>
public sealed class WifiBoardProbeResult
{
    public static readonly WifiBoardProbeResult Empty = new(false, []);

    public WifiBoardProbeResult(bool usbPlugged, IReadOnlyList<WifiBoardFact> boards)
    {
        UsbPlugged = usbPlugged;
        Boards = boards;
    }

    /// <summary>A wired board was plugged in during the pass.</summary>
    public bool UsbPlugged { get; }

    public IReadOnlyList<WifiBoardFact> Boards { get; }
}
