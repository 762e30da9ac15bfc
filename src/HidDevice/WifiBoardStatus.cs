namespace CalmeFen.HidDevice;

/// <summary>
/// A board's Wi-Fi station state from the A9 0A status query. ApplySettled is false while the
/// board is still joining after new credentials were applied.
/// </summary>
public sealed class WifiBoardStatus
{
    public bool Connected { get; set; }

    public bool ApplySettled { get; set; }

    public bool MdnsUp { get; set; }

    public int RssiDbm { get; set; }

    public string? Ssid { get; set; }

    public string? IpAddress { get; set; }
}
