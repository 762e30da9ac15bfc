/*
 * Each test starts a fresh StandInBoard and WifiFdTouchClient, and disposes the client before the
 * board. The ConnectAsync helper connects and then waits until the board has counted the accepted
 * socket, so board sends that follow have a connection to go to.
 */
using System.Net;
using System.Net.Sockets;
using CalmeFen.HidDevice;
using WifiBoardStub;

namespace CalmeFen.Tests.Devices;

/// <summary>
/// Drives the real Wi-Fi client against the stand-in board on 127.0.0.1. The client refuses
/// loopback hosts (a board is never this machine), so it is pointed at 0.0.0.0, which the Linux
/// kernel routes to the loopback listener.
/// </summary>
public sealed class WifiFdTouchClientTests : IDisposable
{
    internal const string BoardHost = "0.0.0.0";
    private readonly StandInBoard _board = new();
    private readonly WifiFdTouchClient _client = new();

    public WifiFdTouchClientTests() => _board.Start();

    public void Dispose()
    {
        _client.Dispose();
        _board.Dispose();
    }

    private async Task ConnectAsync()
    {
        Assert.True(await _client.ConnectAsync(BoardHost, _board.Port, 3000));
        // A true result does not mean the board's accept has run yet. This polls up to 100 times
        // 10 ms, about 1 s, and goes on even if Accepted stays 0.
        for (int i = 0; i < 100 && _board.Accepted == 0; i++)
            await Task.Delay(10);
    }

    [Fact]
    public async Task Touch_frames_and_shortcut_keys_arrive_from_the_board()
    {
        // RunContinuationsAsynchronously keeps the test's continuation off the client's event
        // thread. TrySetResult keeps only the first frame or key and ignores later ones.
        var frames = new TaskCompletionSource<HidTouchFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        var keys = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
        _client.TouchFrameReceived += f => frames.TrySetResult(f);
        _client.ShortcutKeyReceived += k => keys.TrySetResult(k);
        await ConnectAsync();

        // Contact i has x=i/10, y=1-i/10, width 10i, height 20i and pressure 100i, and contact 3
        // is up. For i=2: (0.2, 0.8, 20, 40, 200).
        var sent = Enumerable.Range(1, 6)
            .Select(i => new BoardContact(i, i != 3, i / 10.0, 1 - i / 10.0, 10 * i, 20 * i, 100 * i)).ToList();
        await _board.SendShortcutAsync(7, press: false);
        await _board.SendTouchFrameAsync(sent);
        await _board.SendShortcutAsync(4);

        var frame = await frames.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(6, frame.ActiveCount);
        for (int i = 0; i < 6; i++)
        {
            var p = frame.Points[i];
            Assert.Equal(sent[i].Id, p.ContactId);
            Assert.Equal(sent[i].Pressed, p.IsPressed);
            // Coordinates travel in an integer encoding, so they are compared to 3 digits.
            Assert.Equal(sent[i].X, p.NormalizedX, 3);
            Assert.Equal(sent[i].Y, p.NormalizedY, 3);
            // Height 20i is always larger than width 10i, so it is the expected ContactSize.
            Assert.Equal(sent[i].Height, p.ContactSize);
            Assert.Equal(sent[i].Pressure, p.Pressure);
        }
        // The release of key 7 is not a press; the press of key 4 is.
        Assert.Equal(4, await keys.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Commands_read_and_change_the_boards_settings()
    {
        _board.Alias = "Room 3";
        await ConnectAsync();

        // Only the three header bytes of the built query are checked.
        Assert.Equal(new byte[] { 0xFD, 0xA3, 0x01 }, HidFdCommandProtocol.BuildQueryDeviceDesc()[..3]);
        Assert.Equal("XS-STANDIN-0001", _client.QueryDeviceDesc());
        var collab = _client.QueryCollaborativeInfo(out var checksum, out var w, out var h, out var radio);
        Assert.NotNull(collab);
        Assert.Equal((0x1234, 1600, 900, 0x5678), (checksum, w, h, radio));
        Assert.Equal(XsWirelessKind.C3, collab!.WirelessKind);
        Assert.True(collab.SupportsInteractive);

        // Querying again after the set shows that the board kept the new position.
        Assert.True(_client.SetBoardPosition(BoardPosition.TopRight));
        Assert.Equal(BoardPosition.TopRight, _client.QueryCollaborativeInfo(out _, out _, out _, out _)!.BoardPosition);

        // The third element of the ping result is not checked.
        var (ok, rssi, _, aliasKnown, alias) = _client.ProbeLinkPing();
        Assert.True(ok);
        Assert.Equal(-52, rssi);
        Assert.True(aliasKnown);
        Assert.Equal("Room 3", alias);

        // The stand-in never proves itself genuine.
        Assert.False(_client.HardwareVerify("XS-STANDIN-0001"));
    }

    [Fact]
    public async Task Wifi_credentials_are_provisioned_step_by_step()
    {
        await ConnectAsync();
        var apply = HidFdCommandProtocol.BuildWifiApplyCredentials();
        // The reply is parsed together with the command that was sent. The first apply, with no
        // SSID or password set, returns 3.
        Assert.True(HidFdCommandProtocol.TryParseWifiProvisionAck(apply, _client.SendCommand(apply)!, out var rc));
        Assert.Equal(3, rc); // nothing to apply yet

        // Once SSID and password are set, the same apply command returns 0.
        foreach (var cmd in new[] { HidFdCommandProtocol.BuildWifiSetSsid("Lab-5G"), HidFdCommandProtocol.BuildWifiSetPassword("pa55word"), apply })
        {
            Assert.True(HidFdCommandProtocol.TryParseWifiProvisionAck(cmd, _client.SendCommand(cmd)!, out rc));
            Assert.Equal(0, rc);
        }

        var query = HidFdCommandProtocol.BuildWifiStatusQuery();
        // The status reports the SSID that was just provisioned.
        Assert.True(HidFdCommandProtocol.TryParseWifiStatusResponse(query, _client.SendCommand(query)!, out var status));
        Assert.True(status.Connected);
        Assert.True(status.ApplySettled);
        Assert.Equal("Lab-5G", status.Ssid);
        Assert.Equal(-52, status.RssiDbm);
        // The SSID builder throws for a 33-character SSID instead of building the command.
        Assert.Throws<ArgumentException>(() => HidFdCommandProtocol.BuildWifiSetSsid(new string('x', 33)));
    }

    [Fact]
    public async Task Session_end_closes_the_link_and_a_closed_port_refuses()
    {
        var gone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _client.Disconnected += () => gone.TrySetResult();
        await ConnectAsync();
        // The session-end command still gets a reply before the link drops.
        Assert.NotNull(await _client.SendCommandAsync(HidFdCommandProtocol.BuildWifiTcpSessionEnd(), 2000));
        await gone.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Once Disconnected has fired, a command returns null within its 500 ms timeout instead of
        // throwing.
        Assert.Null(_client.SendCommand(HidFdCommandProtocol.BuildWifiStatusQuery(), 500));

        int closedPort;
        // The listener is disposed at the end of this block, so the port it was given refuses
        // connections afterwards.
        using (var l = new TcpListener(IPAddress.Loopback, 0))
        {
            l.Start();
            closedPort = ((IPEndPoint)l.LocalEndpoint).Port;
        }
        using var other = new WifiFdTouchClient();
        // A refused connection throws SocketException, whereas a loopback host below makes
        // ConnectAsync return false.
        await Assert.ThrowsAsync<SocketException>(() => other.ConnectAsync(BoardHost, closedPort, 3000));
        // A loopback address is never a board.
        Assert.False(await other.ConnectAsync("127.0.0.1", _board.Port, 3000));
    }

    [Fact]
    public async Task Dispose_frees_a_command_waiting_behind_another()
    {
        // A board that never answers: the first command holds the send gate, the second waits on
        // it. Whether the first gives the gate back before Dispose ends is down to timing, so the
        // case runs a few times.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var query = HidFdCommandProtocol.BuildWifiStatusQuery();
        // Ten rounds, each with its own client and accepted socket.
        for (int i = 0; i < 10; i++)
        {
            var client = new WifiFdTouchClient();
            // The listener accepts but never writes, so neither command ever gets a reply.
            Assert.True(await client.ConnectAsync(BoardHost, ((IPEndPoint)silent.LocalEndpoint).Port, 3000));
            using var board = await silent.AcceptTcpClientAsync();
            var first = client.SendCommandAsync(query, 30_000);
            var second = client.SendCommandAsync(query, 30_000);
            // The 50 ms lets the first command take the gate and the second start waiting behind
            // it.
            await Task.Delay(50);

            // Dispose must end both pending commands with null long before their 30 s timeouts.
            // Each is allowed 5 s.
            client.Dispose();
            Assert.Null(await first.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Null(await second.WaitAsync(TimeSpan.FromSeconds(5)));
        }
    }
}
