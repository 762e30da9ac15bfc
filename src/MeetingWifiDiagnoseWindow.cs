/*
 * Shows the outcome of one WifiBoardProbe.CollectAsync pass in a dialog that is fixed in width and
 * grows with its content. The pass starts when the window has loaded and is cancelled through _cts
 * when the window closes. While the pass runs, each probe step rewrites the status line. At the
 * end the status line gives the board count, and one text row per board is added beneath it. A
 * pass that throws is logged and shown as an empty result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CalmeFen.HidDevice;

namespace CalmeFen;

/// <summary>
/// The Wi-Fi diagnose dialog of the device window: runs one WifiBoardProbe pass over USB, BLE and
/// the LAN (the known endpoints given) and lists what it learned of each board.
/// </summary>
internal sealed class MeetingWifiDiagnoseWindow : Window
{
    private readonly DeviceManager _deviceManager;
    private readonly List<WifiMdnsEndpoint> _known;
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Closed cancels this source. The probe gets both its token and a callback that polls
    /// IsCancellationRequested.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public MeetingWifiDiagnoseWindow(DeviceManager deviceManager, List<WifiMdnsEndpoint> known)
    {
        _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        // A null list counts as no known endpoints, so the probe always gets a list.
        _known = known ?? new List<WifiMdnsEndpoint>();
        Title = Localizer.GetString("wifi.diagnose.button");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(_status);
        root.Children.Add(new ScrollViewer { Content = _rows, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        // The probe starts only once the window has loaded. ConfigureAwait(true) keeps the rest of
        // RunAsync on the UI thread, where it writes to _status and _rows.
        Loaded += async (_, _) => await RunAsync().ConfigureAwait(true);
        Closed += (_, _) => _cts.Cancel();
    }

    private async Task RunAsync()
    {
        _status.Text = Localizer.GetString("wifi.list.discovering");
        WifiBoardProbeResult result;
        try
        {
            result = await WifiBoardProbe.CollectAsync(
                _deviceManager,
                _known,
                step => Dispatcher.BeginInvoke(() => _status.Text = Localizer.GetString(step switch
                {
                    WifiBoardProbeStep.Usb => "wifi.wizard.tag_usb",
                    WifiBoardProbeStep.Bluetooth => "wifi.wizard.tag_nearby",
                    _ => "wifi.list.discovering",
                })),
                () => _cts.IsCancellationRequested,
                WifiBoardBleRelease.OpenedOnly,
                _cts.Token).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("MeetingWifiDiagnoseWindow", ex);
            result = WifiBoardProbeResult.Empty;
        }
        // The window may have closed during the await. In that case nothing is recorded or shown.
        if (!IsLoaded)
            return;
        // The device manager is told of the result before any rows are built. This also happens
        // for the empty result that follows a failure.
        _deviceManager.NoteWifiProbeReachability(result);
        _status.Text = result.Boards.Count == 0
            ? Localizer.GetString("wifi.list.discover_none")
            : string.Format(CultureInfo.CurrentCulture, Localizer.GetString("wifi.list.discover_count_fmt"), result.Boards.Count);
        foreach (var board in result.Boards)
            _rows.Children.Add(Row(board));
    }

    private static UIElement Row(WifiBoardFact board)
    {
        var lines = new List<string> { board.Title };
        if (!string.IsNullOrWhiteSpace(board.Ip))
            lines.Add($"{board.Ip}:{board.Port}");
        if (!string.IsNullOrWhiteSpace(board.Ssid))
            lines.Add(board.RssiDbm is int rssi
                ? board.Ssid + "  " + string.Format(CultureInfo.CurrentCulture, Localizer.GetString("wifi.signal_fmt"), rssi)
                : board.Ssid);
        lines.Add(Localizer.GetString(board.Connected ? "wifi.module.connected" : "wifi.module.not_ready")
                  + (board.PingOk ? "" : "  ·  " + Localizer.GetString("wifi.wizard.board_unreachable")));
        // Lists the channels that answered; for example, a board heard over USB and TCP gets the
        // line "USB TCP". mDNS counts whenever the board has a Scan entry, and a board with no
        // channel gets no line for it.
        string channels = string.Join(" ", new[]
        {
            board.Usb?.GotAnswer == true ? "USB" : null,
            board.Ble?.GotAnswer == true ? "BLE" : null,
            board.Scan != null ? "mDNS" : null,
            board.Tcp?.GotAnswer == true ? "TCP" : null,
        }.Where(s => s != null));
        if (channels.Length > 0)
            lines.Add(channels);
        return new TextBlock
        {
            Text = string.Join("\n", lines),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
    }
}
