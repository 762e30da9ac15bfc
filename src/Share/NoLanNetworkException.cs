namespace CalmeFen.Share;

/// <summary>No usable LAN IPv4 address was found, so a LAN host cannot give out a reachable URL.</summary>
internal sealed class NoLanNetworkException : Exception
{
    internal NoLanNetworkException()
        : base("No LAN IPv4 network is available.")
    {
    }
}
