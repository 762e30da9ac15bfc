/*
 * Enumerates the machine's network interfaces to find IPv4 addresses that another device on the
 * same LAN could reach. One shared check drops interfaces that are down, loopback or tunnel, or
 * whose name or description matches a virtual-machine or VPN keyword. Link-local 169.254.x.x
 * addresses are also dropped. CollectLanIpv4Details and CollectLanIpv4Addresses return every
 * address that survives. GetPrimaryLanIpv4 scores each address by adapter type plus private range
 * and returns the highest.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalmeFen.Share;

/// <summary>LAN 共有向け LAN IPv4（プライベート RFC1918 優先）。</summary>
internal static class LanNetworkUtil
{
    /// <summary>除外後の可搬 LAN IPv4 一覧。</summary>
    internal static List<string> CollectLanIpv4Addresses()
    {
        var list = new List<string>();
        foreach (var detail in CollectLanIpv4Details())
        {
            // Details are already unique by address, so this check keeps one entry per address in
            // first-seen order.
            if (!list.Contains(detail.Address))
                list.Add(detail.Address);
        }

        return list;
    }

    /// <summary>除外後の可搬 IPv4 とサブネットプレフィックス長。</summary>
    internal static List<LanIpv4> CollectLanIpv4Details()
    {
        var list = new List<LanIpv4>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!IsUsableLanInterface(ni))
                continue;

            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                var s = ua.Address.ToString();
                // Self-assigned link-local addresses are skipped.
                if (s.StartsWith("169.254.", StringComparison.Ordinal))
                    continue;
                // An address reported by two interfaces keeps only its first occurrence and that
                // interface's prefix.
                if (list.Exists(x => x.Address == s))
                    continue;

                var pl = ua.PrefixLength;
                // A prefix outside 1–32 is not a valid IPv4 mask length, so it falls back to 24,
                // i.e. 255.255.255.0.
                if (pl < 1 || pl > 32)
                    pl = 24;

                list.Add(new LanIpv4(s, pl));
            }
        }

        return list;
    }

    /// <summary>LAN に使う可能性が高い IPv4 を 1 つ返す。該当がなければ null。</summary>
    internal static string? GetPrimaryLanIpv4()
    {
        var candidates = new List<(string Ip, int Score)>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!IsUsableLanInterface(ni))
                continue;

            var nicBonus = GetNicTypeBonus(ni);
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                var ip = ua.Address.ToString();
                if (ip.StartsWith("169.254.", StringComparison.Ordinal))
                    continue;

                var score = nicBonus + GetPrivateRangeScore(ip);
                candidates.Add((ip, score));
            }
        }

        if (candidates.Count == 0)
            return null;

        return candidates
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Ip, StringComparer.Ordinal)
            .First().Ip;
    }

    /// <summary>
    /// Lets callers test a caught exception for the no-LAN case that LanShareHost.Start throws.
    /// </summary>
    internal static bool IsNoLanNetwork(Exception ex) => ex is NoLanNetworkException;

    private static bool IsUsableLanInterface(NetworkInterface ni)
    {
        if (ni.OperationalStatus != OperationalStatus.Up)
            return false;
        if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            return false;

        // Name and description are joined so a keyword in either one excludes the adapter.
        var label = ni.Name + " " + ni.Description;
        if (label.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("vEthernet", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("VMware", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("WSL", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("Tailscale", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("ZeroTier", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("Vpn", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("VPN", StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    private static int GetNicTypeBonus(NetworkInterface ni)
    {
        // Wireless ranks above wired, and any other adapter type gets the base 100.
        return ni.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => 300,
            NetworkInterfaceType.Ethernet => 200,
            NetworkInterfaceType.GigabitEthernet => 200,
            NetworkInterfaceType.FastEthernetT => 180,
            _ => 100
        };
    }

    private static int GetPrivateRangeScore(string ip)
    {
        if (ip.StartsWith("192.168.", StringComparison.Ordinal))
            return 30;
        if (ip.StartsWith("10.", StringComparison.Ordinal))
            return 20;
        if (IsRfc1918_172(ip))
            return 10;

        return 0;
    }

    private static bool IsRfc1918_172(string ip)
    {
        if (!ip.StartsWith("172.", StringComparison.Ordinal))
            return false;

        var parts = ip.Split('.');
        if (parts.Length < 2 || !int.TryParse(parts[1], out var b))
            return false;

        return b >= 16 && b <= 31;
    }

    /// <summary>可搬インターフェースの IPv4 と、その prefix（サブネット／同一LAN判定用）。</summary>
    internal readonly record struct LanIpv4(string Address, int PrefixLength);
}
