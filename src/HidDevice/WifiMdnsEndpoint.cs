using Makaretu.Dns;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalmeFen.HidDevice;

/// <summary>
/// mDNS 发现的 Wi-Fi 板子端点。
/// </summary>
public sealed class WifiMdnsEndpoint
{
    /// <summary>mDNS Instance/hostname。</summary>
    public string InstanceName { get; init; } = string.Empty;
    /// <summary>板子主机地址。</summary>
    public string Host { get; init; } = string.Empty;
    /// <summary>
    /// This matches the client's default port.
    /// </summary>
    public int Port { get; init; } = WifiFdTouchClient.DefaultPort;
    /// <summary>板子别名；未知时为空串。</summary>
    public string Alias { get; init; } = string.Empty;
    /// <summary>别名是否已知 (区分「板子无 alias」与「未获得 alias」)。</summary>
    public bool AliasKnown { get; init; }
    /// <summary>链路 RSSI (dBm)；未知时为 null。</summary>
    public int? RssiDbm { get; init; }
    /// <summary>Wi-Fi SSID；未知时为 null。</summary>
    public string? Ssid { get; init; }
    /// <summary>板链路探测结果。
    ///   true  = 探测成功
    ///   false = 探测失败/超时
    ///   null = 尚未探测</summary>
    public bool? PingOk { get; init; }

    /// <summary>下拉框显示文本。有 alias 用「别名  (instance  host)」，否则「instance  (host)」；都没有退回 host:port。</summary>
    public string DisplayLabel
    {
        get
        {
            var headline = !string.IsNullOrWhiteSpace(Alias) ? Alias : InstanceName;
            if (string.IsNullOrWhiteSpace(headline))
                return $"{Host}:{Port}";
            return string.IsNullOrWhiteSpace(Alias)
                ? $"{headline}  ({Host}:{Port})"
                : $"{headline}  ({InstanceName}  {Host}:{Port})";
        }
    }
}
