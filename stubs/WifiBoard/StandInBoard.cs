// Stand-in for a Wi-Fi pen/touch board, which is a device and is not rebuilt here: it listens on
// 127.0.0.1 and speaks the program's FD protocol over TCP (64-byte packets, see
// src/HidDevice/HidFdCommandProtocol.cs). It keeps its own settings (alias, Wi-Fi credentials,
// wall position) and answers queries from them, and it sends touch frames and shortcut keys on
// request. It never proves itself genuine: the integrity probe is always refused.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WifiBoardStub;

/// <summary>One contact to send: x and y in 0..1, width and height in 0.1 mm.</summary>
public readonly record struct BoardContact(int Id, bool Pressed, double X, double Y, int Width, int Height, int Pressure);

public sealed class StandInBoard : IDisposable
{
    private const int Packet = 64;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<NetworkStream> _clients = new();
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private string? _pendingSsid;
    private string? _pendingPassword;

    public string Description { get; set; } = "XS-STANDIN-0001";
    public byte Position { get; set; }
    public bool Interactive { get; set; } = true;
    public byte WirelessKind { get; set; } = 1;
    public ushort TouchChecksum { get; set; } = 0x1234;
    public ushort RadioChecksum { get; set; } = 0x5678;
    public int WidthMm { get; set; } = 1600;
    public int HeightMm { get; set; } = 900;
    public sbyte RssiDbm { get; set; } = -52;
    public string? Alias { get; set; }
    public string? Ssid { get; private set; }
    public bool StationConnected { get; private set; }
    public bool MdnsUp { get; set; } = true;
    public byte ObjectShape { get; private set; }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Counts the connections the board has accepted.</summary>
    public int Accepted { get; private set; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            lock (_lock)
            {
                _clients.Add(stream);
                Accepted++;
            }
            _ = Task.Run(() => ServeAsync(tcp, stream));
        }
    }

    private async Task ServeAsync(TcpClient tcp, NetworkStream stream)
    {
        var buf = new byte[Packet];
        try
        {
            while (true)
            {
                int got = 0;
                while (got < Packet)
                {
                    int n = await stream.ReadAsync(buf.AsMemory(got), _cts.Token);
                    if (n <= 0)
                        return;
                    got += n;
                }
                var (reply, close) = Answer(buf);
                await WriteAsync(stream, reply);
                if (close)
                    return;
            }
        }
        catch { }
        finally
        {
            lock (_lock)
                _clients.Remove(stream);
            tcp.Dispose();
        }
    }

    private (byte[] Reply, bool Close) Answer(byte[] cmd)
    {
        var r = new byte[Packet];
        r[0] = 0xFD;
        r[1] = cmd[1];
        r[2] = (byte)(cmd[2] | 0x80);
        if (cmd[0] != 0xFD || cmd[2] >= 0x80 || (cmd[1] != 0xA9 && cmd[1] != 0xA3))
        {
            r[1] = 0xFE;
            return (r, false);
        }
        if (cmd[1] == 0xA3)
        {
            if (cmd[2] == 0x01) WriteText(r.AsSpan(4), Description); else r[3] = 1;
            return (r, false);
        }
        if (cmd[2] == 0x0A)
            return AnswerWireless(cmd, r);
        var d = r.AsSpan(4);
        switch (cmd[2])
        {
            case 0x00:
                d[0] = Position;
                d[1] = (byte)((Interactive ? 1 : 0) | 2);
                d[2] = WirelessKind;
                BinaryPrimitives.WriteUInt16LittleEndian(d[3..], TouchChecksum);
                BinaryPrimitives.WriteUInt16LittleEndian(d[5..], (ushort)WidthMm);
                BinaryPrimitives.WriteUInt16LittleEndian(d[7..], (ushort)HeightMm);
                BinaryPrimitives.WriteUInt16LittleEndian(d[9..], RadioChecksum);
                break;
            case 0x02:
                if (cmd[3] > 18) r[3] = 1; else Position = cmd[3];
                break;
            case 0x03:
            case 0x04:
            case 0x05:
                break;
            case 0x06:
                if (cmd[3] == 1) ObjectShape = cmd[4];
                d[0] = ObjectShape;
                break;
            default:
                r[3] = 2;
                break;
        }
        return (r, false);
    }

    private (byte[] Reply, bool Close) AnswerWireless(byte[] cmd, byte[] r)
    {
        byte wop = cmd[3];
        r[3] = wop;
        var d = r.AsSpan(5);
        string Text()
        {
            int end = Array.IndexOf(cmd, (byte)0, 4);
            return Encoding.UTF8.GetString(cmd, 4, (end < 0 ? Packet : end) - 4);
        }
        switch (wop)
        {
            case 0x00:
            case 0x01:
                d[0] = wop == 0x00 ? (byte)1 : unchecked((byte)RssiDbm);
                d[1] = (byte)(string.IsNullOrEmpty(Alias) ? 0 : 1);
                WriteText(d[2..], Alias ?? string.Empty);
                break;
            case 0x02:
                d[0] = (byte)((StationConnected ? 1 : 0) | 2 | (MdnsUp ? 4 : 0));
                d[1] = unchecked((byte)(StationConnected ? RssiDbm : 0));
                // The board's own address is not told: 0.0.0.0.
                WriteText(d[6..], Ssid ?? string.Empty);
                break;
            case 0x03:
                if (cmd[4] == 0) r[4] = 1; else _pendingSsid = Text();
                break;
            case 0x04:
                _pendingPassword = Text();
                break;
            case 0x05:
                if (_pendingSsid == null || _pendingPassword == null)
                    r[4] = 3;
                else
                {
                    Ssid = _pendingSsid;
                    StationConnected = true;
                }
                break;
            case 0x06:
                return (r, true);
            case 0x07:
                Ssid = _pendingSsid = _pendingPassword = null;
                StationConnected = false;
                break;
            case 0x08:
                Alias = Text();
                break;
            default:
                r[4] = 2;
                break;
        }
        return (r, false);
    }

    private static void WriteText(Span<byte> at, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        int n = Math.Min(bytes.Length, at.Length - 1);
        at[0] = (byte)n;
        bytes.AsSpan(0, n).CopyTo(at[1..]);
    }

    /// <summary>Sends one scan as touch packets of up to four contacts each.</summary>
    public Task SendTouchFrameAsync(IReadOnlyList<BoardContact> contacts)
    {
        var packets = new List<byte[]>();
        int seq = 0;
        for (int start = 0; start == 0 || start < contacts.Count; start += 4, seq++)
        {
            var p = new byte[Packet];
            p[0] = 0xFD; p[1] = 0xA9; p[2] = 0x20;
            p[3] = (byte)seq;
            p[4] = (byte)contacts.Count;
            int n = Math.Min(4, contacts.Count - start);
            p[5] = (byte)n;
            for (int i = 0; i < n; i++)
            {
                var c = contacts[start + i];
                var s = p.AsSpan(6 + i * 12);
                s[0] = (byte)(c.Pressed ? 1 : 0);
                s[1] = (byte)c.Id;
                BinaryPrimitives.WriteUInt16LittleEndian(s[2..], (ushort)Math.Round(c.X * 32767));
                BinaryPrimitives.WriteUInt16LittleEndian(s[4..], (ushort)Math.Round(c.Y * 32767));
                BinaryPrimitives.WriteUInt16LittleEndian(s[6..], (ushort)c.Width);
                BinaryPrimitives.WriteUInt16LittleEndian(s[8..], (ushort)c.Height);
                BinaryPrimitives.WriteUInt16LittleEndian(s[10..], (ushort)c.Pressure);
            }
            packets.Add(p);
        }
        return SendAsync(packets.ToArray());
    }

    /// <summary>A shortcut key press (1) or release (0).</summary>
    public Task SendShortcutAsync(byte key, bool press = true)
    {
        var p = new byte[Packet];
        p[0] = 0xFD; p[1] = 0xA9; p[2] = 0x40; p[3] = (byte)(press ? 1 : 0); p[4] = key;
        return SendAsync(p);
    }

    /// <summary>Sends packets as given, to every connected client.</summary>
    public async Task SendAsync(params byte[][] packets)
    {
        List<NetworkStream> clients;
        lock (_lock)
            clients = new(_clients);
        foreach (var s in clients)
            foreach (var p in packets)
                await WriteAsync(s, p);
    }

    private static async Task WriteAsync(NetworkStream s, byte[] p)
    {
        await s.WriteAsync(p);
        await s.FlushAsync();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        lock (_lock)
        {
            foreach (var s in _clients)
                s.Dispose();
            _clients.Clear();
        }
    }
}
