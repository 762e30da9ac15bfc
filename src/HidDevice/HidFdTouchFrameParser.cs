using System.Buffers.Binary;

namespace CalmeFen.HidDevice;

/// <summary>
/// Joins FD touch packets into frames. One scan of the board may need several 64-byte packets:
/// <code>
/// FD A9 20 seq total n  then n (≤ 4) contacts of 12 bytes:
///   flags (bit 0 pressed), id, x u16, y u16 (0..32767 over the writing area),
///   width u16, height u16 (0.1 mm), pressure u16
/// </code>
/// seq counts the packets of one frame from 0; total is the frame's contact count. A frame is
/// handed on when all its contacts have arrived. A packet out of sequence drops the partial frame
/// (a cut frame never reaches the caller).
/// </summary>
public sealed class HidFdTouchFrameParser
{
    public const int ContactsPerPacket = 4;
    public const int ContactBytes = 12;
    public const int MaxContacts = 40;
    public const double CoordinateMax = 32767.0;
    private const int HeaderBytes = 6;

    private readonly List<HidTouchPoint> _pending = new();
    private int _expected;
    private int _nextSeq;

    public static bool IsTouchPacket(byte[] packet)
        => packet != null && packet.Length >= HeaderBytes && packet[0] == HidFdCommandProtocol.ReportId
           && packet[1] == HidFdCommandProtocol.OpBoard && packet[2] == HidFdCommandProtocol.SubTouch;

    public void Reset()
    {
        _pending.Clear();
        _expected = 0;
        _nextSeq = 0;
    }

    /// <summary>Adds one packet; returns the frame it completes, else null.</summary>
    public HidTouchFrame? TryAccumulate(byte[] packet)
    {
        if (!IsTouchPacket(packet))
            return null;
        int seq = packet[3];
        int total = packet[4];
        int n = packet[5];
        if (total > MaxContacts || n > ContactsPerPacket || HeaderBytes + n * ContactBytes > packet.Length)
        {
            Reset();
            return null;
        }

        if (seq == 0)
        {
            Reset();
            _expected = total;
        }
        else if (seq != _nextSeq || total != _expected)
        {
            Reset();
            return null;
        }

        for (int i = 0; i < n && _pending.Count < _expected; i++)
            _pending.Add(ReadContact(packet.AsSpan(HeaderBytes + i * ContactBytes, ContactBytes)));
        _nextSeq = seq + 1;

        if (_pending.Count < _expected)
            return null;
        var frame = new HidTouchFrame(_pending.ToArray(), _pending.Count);
        Reset();
        return frame;
    }

    private static HidTouchPoint ReadContact(ReadOnlySpan<byte> c)
        => new(
            c[1],
            (c[0] & 1) != 0,
            Math.Clamp(BinaryPrimitives.ReadUInt16LittleEndian(c[2..]) / CoordinateMax, 0, 1),
            Math.Clamp(BinaryPrimitives.ReadUInt16LittleEndian(c[4..]) / CoordinateMax, 0, 1),
            BinaryPrimitives.ReadUInt16LittleEndian(c[6..]),
            BinaryPrimitives.ReadUInt16LittleEndian(c[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(c[10..]));

    /// <summary>Reads an eraser hull packet (FD A9 21 id pressed n, n × (x, y) u16).</summary>
    public static HidEraserHullFrame? TryParseEraserHull(byte[] packet)
    {
        if (packet == null || packet.Length < HeaderBytes || packet[0] != HidFdCommandProtocol.ReportId
            || packet[1] != HidFdCommandProtocol.OpBoard || packet[2] != HidFdCommandProtocol.SubEraserHull)
            return null;
        int n = packet[5];
        if (HeaderBytes + n * 4 > packet.Length)
            return null;
        var vertices = new HidTouchPoint[n];
        for (int i = 0; i < n; i++)
        {
            var v = packet.AsSpan(HeaderBytes + i * 4);
            vertices[i] = new HidTouchPoint(packet[3], true,
                BinaryPrimitives.ReadUInt16LittleEndian(v) / CoordinateMax,
                BinaryPrimitives.ReadUInt16LittleEndian(v[2..]) / CoordinateMax, 0, 0, 0);
        }
        return new HidEraserHullFrame { ContactId = packet[3], Pressed = packet[4] != 0, Vertices = vertices };
    }
}
