namespace CalmeFen.HidDevice;

/// <summary>A board's collaborative-wall settings, read with the A9 00 query.</summary>
public sealed class WbCollaborativeInfo
{
    public BoardPosition BoardPosition { get; init; }

    public bool SupportsInteractive { get; init; }

    public bool SupportsWireless { get; init; }

    public XsWirelessKind WirelessKind { get; init; }
}
