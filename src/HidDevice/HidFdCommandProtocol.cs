using System.Buffers.Binary;
using System.Text;

namespace CalmeFen.HidDevice;

/// <summary>
/// The board's FD command protocol, shared by USB HID, BLE GATT and the Wi-Fi TCP link. Every
/// message is one 64-byte packet:
/// <code>
/// command: FD op sub args…           op 0xA9 = board commands, 0xA3 = description and integrity probe
///          sub 0x0A = the wireless group, whose operation is byte 3
/// reply:   FD op (sub|0x80) rc data… wireless group: FD A9 8A wop rc data…
/// board-initiated (sub &lt; 0x80):
///          FD A9 20 …  touch frame packet (see HidFdTouchFrameParser)
///          FD A9 21 …  eraser hull: id, pressed, n, n × (x, y) u16 LE
///          FD A9 40 ev key   shortcut key (ev 1 press, 0 release)
/// </code>
/// rc 0 means success. Multi-byte numbers are little-endian. Texts in replies are UTF-8 after a
/// length byte; texts in wireless commands fill bytes 4..63, zero-padded.
/// </summary>
public static class HidFdCommandProtocol
{
    public const int PacketLength = 64;
    public const byte ReportId = 0xFD;
    public const byte OpBoard = 0xA9;
    public const byte OpIntegrity = 0xA3;
    public const byte ReplyFlag = 0x80;

    public const byte SubQueryCollaborative = 0x00;
    public const byte SubQueryDeviceDesc = 0x01;
    public const byte SubSetBoardPosition = 0x02;
    public const byte SubSetLamp = 0x03;
    public const byte SubSetPenLed = 0x04;
    public const byte SubPulseShortcutLed = 0x05;
    public const byte SubObjectShape = 0x06;
    public const byte SubWireless = 0x0A;
    public const byte SubTouch = 0x20;
    public const byte SubEraserHull = 0x21;
    public const byte SubShortcut = 0x40;

    // Operations of the wireless group (byte 3).
    public const byte WopC3Query = 0x00;
    public const byte WopPing = 0x01;
    public const byte WopStatus = 0x02;
    public const byte WopSetSsid = 0x03;
    public const byte WopSetPassword = 0x04;
    public const byte WopApply = 0x05;
    public const byte WopTcpSessionEnd = 0x06;
    public const byte WopClearCredentials = 0x07;
    public const byte WopSetAlias = 0x08;
    public const byte WopBleStackDisconnect = 0x09;

    // Texts sent to the board fill bytes 4..63, zero-padded (so at most 60 bytes).
    public const int MaxSsidBytes = 32;
    public const int MaxPasswordBytes = 60;
    public const int MaxAliasBytes = 48;

    public static byte[] NewCommand(byte op, byte sub)
    {
        var cmd = new byte[PacketLength];
        cmd[0] = ReportId;
        cmd[1] = op;
        cmd[2] = sub;
        return cmd;
    }

    private static byte[] Wireless(byte wop)
    {
        var cmd = NewCommand(OpBoard, SubWireless);
        cmd[3] = wop;
        return cmd;
    }

    private static byte[] WirelessText(byte wop, string text, int maxBytes, bool allowEmpty)
    {
        var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        if (bytes.Length > maxBytes || (!allowEmpty && bytes.Length == 0))
            throw new ArgumentException($"Text must be {(allowEmpty ? 0 : 1)}..{maxBytes} UTF-8 bytes.", nameof(text));
        var cmd = Wireless(wop);
        bytes.CopyTo(cmd, 4);
        return cmd;
    }

    public static byte[] BuildQueryCollaborativeInfo() => NewCommand(OpBoard, SubQueryCollaborative);
    public static byte[] BuildQueryDeviceDesc() => NewCommand(OpIntegrity, SubQueryDeviceDesc);
    public static byte[] BuildPulseShortcutLed() => NewCommand(OpBoard, SubPulseShortcutLed);
    public static byte[] BuildC3ReadyQuery() => Wireless(WopC3Query);
    public static byte[] BuildBleLinkPing() => Wireless(WopPing);
    public static byte[] BuildWifiStatusQuery() => Wireless(WopStatus);
    public static byte[] BuildWifiApplyCredentials() => Wireless(WopApply);
    public static byte[] BuildWifiTcpSessionEnd() => Wireless(WopTcpSessionEnd);
    public static byte[] BuildWifiClearCredentials() => Wireless(WopClearCredentials);
    public static byte[] BuildBleStackDisconnect() => Wireless(WopBleStackDisconnect);
    public static byte[] BuildWifiSetSsid(string ssid) => WirelessText(WopSetSsid, ssid, MaxSsidBytes, false);
    public static byte[] BuildWifiSetPassword(string password) => WirelessText(WopSetPassword, password, MaxPasswordBytes, true);
    public static byte[] BuildWifiSetAlias(string alias) => WirelessText(WopSetAlias, alias, MaxAliasBytes, false);

    /// <summary>Object-shape recognition switch: byte 3 is 1 to write, byte 4 the value; the reply's data is the value in force.</summary>
    public static byte[] BuildObjectShapeEn(bool write, bool enabled)
    {
        var cmd = NewCommand(OpBoard, SubObjectShape);
        cmd[3] = (byte)(write ? 1 : 0);
        cmd[4] = (byte)(enabled ? 1 : 0);
        return cmd;
    }

    public static bool TryParseObjectShapeEn(byte[] cmd, byte[] resp, out bool enabled) => TryParseFlag(cmd, resp, out enabled);

    /// <summary>C3 query reply data: ready flag, then the alias block.</summary>
    public static bool TryParseC3Ready(byte[] cmd, byte[] resp, out bool ready) => TryParseFlag(cmd, resp, out ready);

    /// <summary>A reply whose first data byte is a flag.</summary>
    private static bool TryParseFlag(byte[] cmd, byte[] resp, out bool flag)
    {
        flag = false;
        if (!TryData(cmd, resp, out var at))
            return false;
        flag = resp[at] != 0;
        return true;
    }

    public static byte[] BuildSetBoardPosition(BoardPosition position)
    {
        var cmd = NewCommand(OpBoard, SubSetBoardPosition);
        cmd[3] = (byte)position;
        return cmd;
    }

    /// <summary>Lamp byte: bits 0–2 colour (1 red, 2 green, 4 blue), bit 7 blink, 0 off, 255 firmware default.</summary>
    public static byte[] BuildSetLamp(byte lamp)
    {
        var cmd = NewCommand(OpBoard, SubSetLamp);
        cmd[3] = lamp;
        return cmd;
    }

    public static byte[] BuildSetPenLed(byte lamp)
    {
        if (!IsSteadyLamp(lamp))
            throw new ArgumentOutOfRangeException(nameof(lamp));
        var cmd = NewCommand(OpBoard, SubSetPenLed);
        cmd[3] = lamp;
        return cmd;
    }

    /// <summary>A lit colour that does not blink.</summary>
    public static bool IsSteadyLamp(byte lamp) => lamp is >= 1 and <= 7;

    public static byte[] BuildHardwareVerifyCommand(string deviceDesc) => XsFdIntegrityGate.BuildProbe(deviceDesc);

    public static bool TryValidateHardwareVerifyResponse(string deviceDesc, byte[] request, byte[] response)
        => XsFdIntegrityGate.TryAccept(deviceDesc, request, response);

    private static bool IsWirelessCommand(ReadOnlySpan<byte> cmd)
        => cmd.Length > 3 && cmd[1] == OpBoard && cmd[2] == SubWireless;

    /// <summary>Index of the data that follows rc in a reply to <paramref name="cmd"/>.</summary>
    private static int DataIndex(ReadOnlySpan<byte> cmd) => IsWirelessCommand(cmd) ? 5 : 4;

    /// <summary>
    /// Whether <paramref name="resp"/> is the reply to <paramref name="cmd"/>: same op, the sub with
    /// the reply flag, and for the wireless group the same operation. rc is the board's status.
    /// </summary>
    public static bool TryParseCommandAck(ReadOnlySpan<byte> cmd, ReadOnlySpan<byte> resp, out byte rc)
    {
        rc = 0xFF;
        if (cmd.Length < 4 || resp.Length < 6 || resp[0] != ReportId || cmd[2] >= ReplyFlag)
            return false;
        if (resp[1] != cmd[1] || resp[2] != (byte)(cmd[2] | ReplyFlag))
            return false;
        if (IsWirelessCommand(cmd))
        {
            if (resp[3] != cmd[3])
                return false;
            rc = resp[4];
        }
        else
        {
            rc = resp[3];
        }
        return true;
    }

    public static bool IsCommandAck(byte[] cmd, byte[] resp) => TryParseCommandAck(cmd, resp, out var rc) && rc == 0;

    public static bool TryParseWifiProvisionAck(byte[] cmd, byte[] resp, out byte rc) => TryParseCommandAck(cmd, resp, out rc);

    private static bool TryData(byte[] cmd, byte[] resp, out int at)
    {
        at = DataIndex(cmd);
        return TryParseCommandAck(cmd, resp, out var rc) && rc == 0;
    }

    private static bool TryReadText(byte[] resp, int at, out string text)
    {
        text = string.Empty;
        if (at >= resp.Length)
            return false;
        int len = resp[at];
        if (at + 1 + len > resp.Length)
            return false;
        text = Encoding.UTF8.GetString(resp, at + 1, len);
        return true;
    }

    /// <summary>Reply (FD A3 81 rc) data: length byte and the board's UTF-8 description.</summary>
    public static string? TryParseDeviceDescResponse(byte[] query, byte[] response)
        => TryData(query, response, out var at) && TryReadText(response, at, out var desc) && desc.Length > 0
            ? desc
            : null;

    /// <summary>
    /// Reply data: position, flags (bit 0 interactive, bit 1 wireless), wireless kind, touch
    /// checksum u16, width mm u16, height mm u16, radio firmware checksum u16.
    /// </summary>
    public static WbCollaborativeInfo? TryParseCollaborativeResponse(
        byte[] query,
        byte[] response,
        out ushort firmwareChecksum,
        out int boardPhysicalWidthMm,
        out int boardPhysicalHeightMm,
        out ushort radioFirmwareChecksum)
    {
        firmwareChecksum = 0;
        boardPhysicalWidthMm = 0;
        boardPhysicalHeightMm = 0;
        radioFirmwareChecksum = 0;
        if (!TryData(query, response, out var at) || at + 11 > response.Length)
            return null;
        var d = response.AsSpan(at);
        var position = Enum.IsDefined(typeof(BoardPosition), (int)d[0]) ? (BoardPosition)d[0] : BoardPosition.None;
        var kind = Enum.IsDefined(typeof(XsWirelessKind), d[2]) ? (XsWirelessKind)d[2] : XsWirelessKind.None;
        firmwareChecksum = BinaryPrimitives.ReadUInt16LittleEndian(d[3..]);
        boardPhysicalWidthMm = BinaryPrimitives.ReadUInt16LittleEndian(d[5..]);
        boardPhysicalHeightMm = BinaryPrimitives.ReadUInt16LittleEndian(d[7..]);
        radioFirmwareChecksum = BinaryPrimitives.ReadUInt16LittleEndian(d[9..]);
        return new WbCollaborativeInfo
        {
            BoardPosition = position,
            SupportsInteractive = (d[1] & 1) != 0,
            SupportsWireless = (d[1] & 2) != 0,
            WirelessKind = kind,
        };
    }

    /// <summary>Ping reply data: RSSI (signed dBm), then the alias block (see TryReadAliasFromC3Query).</summary>
    public static bool TryParseBleLinkPingResponse(byte[] ping, byte[] response, out sbyte rssi, out byte status)
    {
        rssi = 0;
        status = 0xFF;
        if (!TryParseCommandAck(ping, response, out status))
            return false;
        rssi = unchecked((sbyte)response[5]);
        return true;
    }

    /// <summary>
    /// Reads the alias block of a C3 query or ping reply (FD A9 8A wop rc rssi known len alias…):
    /// known is 1 when the board has an alias set.
    /// </summary>
    public static bool TryReadAliasFromC3Query(byte[] response, out bool aliasKnown, out string alias)
    {
        aliasKnown = false;
        alias = string.Empty;
        if (response == null || response.Length < 8 || response[0] != ReportId || response[1] != OpBoard
            || response[2] != (SubWireless | ReplyFlag)
            || (response[3] != WopC3Query && response[3] != WopPing))
            return false;
        if (!TryReadText(response, 7, out var text))
            return false;
        aliasKnown = response[6] == 1;
        alias = aliasKnown ? text : string.Empty;
        return true;
    }

    /// <summary>
    /// Status reply data: flags (bit 0 station connected, bit 1 apply settled, bit 2 mDNS up),
    /// RSSI (signed dBm), IPv4 (4 bytes), then the SSID as length and bytes.
    /// </summary>
    public static bool TryParseWifiStatusResponse(byte[] query, byte[] response, out WifiBoardStatus status)
    {
        status = new WifiBoardStatus();
        if (!TryData(query, response, out var at) || at + 6 >= response.Length)
            return false;
        if (!TryReadText(response, at + 6, out var ssid))
            return false;
        var flags = response[at];
        var ip = new System.Net.IPAddress(response.AsSpan(at + 2, 4));
        status = new WifiBoardStatus
        {
            Connected = (flags & 1) != 0,
            ApplySettled = (flags & 2) != 0,
            MdnsUp = (flags & 4) != 0,
            RssiDbm = unchecked((sbyte)response[at + 1]),
            IpAddress = ip.Equals(System.Net.IPAddress.Any) ? null : ip.ToString(),
            Ssid = ssid.Length == 0 ? null : ssid,
        };
        return true;
    }

    public static bool IsShortcutPacket(byte[] packet)
        => packet != null && packet.Length >= 5 && packet[0] == ReportId && packet[1] == OpBoard && packet[2] == SubShortcut;

    public static bool TryParseShortcutPressPacket(byte[] packet, out byte key)
    {
        key = 0;
        if (!IsShortcutPacket(packet) || packet[3] != 1)
            return false;
        key = packet[4];
        return true;
    }
}
