/*
 * A window that lists Wi-Fi boards and lets the user connect, disconnect, rename, discover and
 * provision them. Each rebuild of the list merges two sources: boards the device manager reports
 * as connected over Wi-Fi, and endpoints held in _discovered. _discovered is filled by a 5-second
 * mDNS browse plus endpoints read over USB. The merged rows are keyed by host:port and rebuilt
 * into DeviceListPanel. The _busy flag blocks overlapping actions, and each action ends with
 * SetWifiBusy(false), which re-enables the buttons and redraws the list. The _aliasEditing flag
 * suppresses redraws while a rename is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.HidDevice;

namespace CalmeFen
{
    /// <summary>
    /// Dedicated Wi-Fi board management.
    /// </summary>
    public partial class WifiSettingsWindow : Window
    {
        /// <summary>
        /// Static, so every window instance shares one red brush for error status text.
        /// </summary>
        private static readonly SolidColorBrush StatusErrorBrush =
            new SolidColorBrush(Color.FromRgb(0xC6, 0x2A, 0x2A));

        /// <summary>
        /// Set once in the constructor, which rejects null, so later code uses it without null
        /// checks.
        /// </summary>
        private readonly DeviceManager _deviceManager;
        /// <summary>
        /// Set only through SetWifiBusy. While true, click handlers return early, status sync is
        /// skipped, and freshly built rows get disabled action buttons.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Holds the last browse result plus merged USB endpoints. It is always replaced with a new
        /// list rather than mutated, and reset to empty when a browse throws.
        /// </summary>
        private List<WifiMdnsEndpoint> _discovered = new List<WifiMdnsEndpoint>();
        /// <summary>
        /// An int rather than a bool so it can be written with Interlocked.Exchange and read with
        /// Volatile.Read. Nonzero means an alias editor is open and the list must not be rebuilt
        /// under it.
        /// </summary>
        private int _aliasEditing;

        public WifiSettingsWindow(DeviceManager deviceManager)
        {
            // Checked before InitializeComponent so a null manager fails before any XAML is
            // loaded.
            _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            InitializeComponent();
            // Runs after InitializeComponent so the named elements exist. Each one is still
            // null-checked, so a missing element is skipped rather than throwing.
            ApplyLocalizedStrings();
            // List building and USB seeding wait for Loaded, and later code uses IsLoaded to
            // detect that the window has gone away.
            Loaded += OnLoaded;
        }

        private void ApplyLocalizedStrings()
        {
            Title = Localizer.GetString("wifi.list.title");
            if (TitleText != null)
            {
                TitleText.Text = Localizer.GetString("wifi.list.title");
            }

            if (WifiDiscoverButton != null)
            {
                WifiDiscoverButton.Content = Localizer.GetString("wifi.list.discover");
            }

            if (WifiConfigureButton != null)
            {
                WifiConfigureButton.Content = Localizer.GetString("wifi.list.configure");
            }

            if (DevicesHeader != null)
            {
                DevicesHeader.Text = Localizer.GetString("wifi.list.devices");
            }

            if (CloseButton != null)
            {
                CloseButton.Content = Localizer.GetString("dialog.close");
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Connected boards show at once. The USB seed below runs in the background and
            // triggers a second refresh only if it finds endpoints.
            RefreshDeviceList();
            SyncStatusFromConnection();
            // Fire-and-forget is acceptable here because SeedUsbWifiEndpointAsync catches every
            // exception itself.
            _ = SeedUsbWifiEndpointAsync();
        }

        /// <summary>Resolve USB Wi-Fi mDNS endpoint off the UI thread (avoids startup stutter).</summary>
        private async Task SeedUsbWifiEndpointAsync()
        {
            try
            {
                // The query runs on a pool thread. ConfigureAwait(true) resumes on the UI thread,
                // so _discovered and the panel are only touched there.
                var endpoints = await Task.Run(() => _deviceManager.ListUsbWifiEndpoints(queryMissing: true))
                    .ConfigureAwait(true);
                // The window may have closed during the await, and with no endpoints there is
                // nothing to merge or redraw.
                if (!IsLoaded || endpoints.Count == 0)
                {
                    return;
                }

                foreach (var ep in endpoints)
                {
                    // Each call rebuilds _discovered, so endpoints from earlier iterations are
                    // kept in the merge.
                    TryMergeUsbWifiEndpoint(ep);
                }

                // One redraw after all merges rather than one per endpoint.
                RefreshDeviceList();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// With no argument, reads a single endpoint from the device manager. The existing entries
        /// are put into a fresh case-insensitive dictionary first and the new endpoint last, and
        /// WifiMdnsBrowser.MergeByHost decides how entries sharing a host are combined.
        /// </summary>
        private void TryMergeUsbWifiEndpoint(WifiMdnsEndpoint? ep = null)
        {
            try
            {
                if (ep == null)
                {
                    ep = _deviceManager.TryReadUsbWifiEndpoint();
                }

                // An endpoint without a host cannot form a host:port key, so it is dropped.
                if (ep == null || string.IsNullOrWhiteSpace(ep.Host))
                {
                    return;
                }

                var merged = new Dictionary<string, WifiMdnsEndpoint>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in _discovered)
                {
                    WifiMdnsBrowser.MergeByHost(merged, d);
                }

                WifiMdnsBrowser.MergeByHost(merged, ep);
                // Any exception in reading or merging leaves _discovered as it was, because the
                // assignment is the last step.
                _discovered = merged.Values.ToList();
            }
            catch
            {
                // ignore
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Does nothing if the status element is absent. Non-error text uses the theme's tertiary
        /// brush, falling back to gray when the resource is missing.
        /// </summary>
        private void SetStatus(string text, bool error = false)
        {
            if (StatusText == null)
            {
                return;
            }

            StatusText.Text = text;
            StatusText.Foreground = error
                ? StatusErrorBrush
                : TryFindResource("TextTertiaryBrush") as Brush ?? Brushes.Gray;
        }

        /// <summary>Wi-Fi window has its own list; avoid surfacing USB/BLE status here.</summary>
        private void SyncStatusFromConnection()
        {
            // While an operation runs, it owns the status text, so it is not cleared.
            if (_busy)
            {
                return;
            }

            SetStatus(string.Empty);
        }

        /// <summary>
        /// Ends with a redraw because BuildDeviceRow reads _busy when it creates each row's action
        /// button. Without the redraw, row buttons would keep their old enabled state.
        /// </summary>
        private void SetWifiBusy(bool busy)
        {
            _busy = busy;
            if (WifiDiscoverButton != null)
            {
                WifiDiscoverButton.IsEnabled = !busy;
            }

            if (WifiConfigureButton != null)
            {
                WifiConfigureButton.IsEnabled = !busy;
            }

            RefreshDeviceList();
        }

        private async void WifiConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // ShowDialog blocks this handler until the provisioning window is closed.
            var provision = new MeetingWifiProvisionWindow(_deviceManager, settingsChrome: true)
            {
                Owner = this,
            };
            provision.ShowDialog();

            // Skips the follow-up browse if this window was closed in the meantime.
            if (!IsLoaded)
            {
                return;
            }

            // A browse after provisioning lets a board that just joined the network appear in the
            // list.
            await BrowseBoardsAsync().ConfigureAwait(true);
        }

        private async void WifiDiscoverButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            await BrowseBoardsAsync().ConfigureAwait(true);
        }

        private async Task BrowseBoardsAsync()
        {
            // Busy is set before the first await, so a second click during the browse hits the
            // _busy guard and returns.
            SetWifiBusy(true);
            SetStatus(Localizer.GetString("wifi.list.discovering"));
            try
            {
                var endpoints = await _deviceManager.BrowseWifiBoardsAsync(
                    duration: TimeSpan.FromSeconds(5)).ConfigureAwait(true);
                // Replacing the list drops earlier entries, including USB ones, so those are
                // merged in again just below.
                _discovered = endpoints.ToList();

                // A failed USB query must not discard the browse results, so it has its own catch.
                try
                {
                    var usbEps = await Task.Run(() => _deviceManager.ListUsbWifiEndpoints(queryMissing: true))
                        .ConfigureAwait(true);
                    foreach (var ep in usbEps)
                    {
                        TryMergeUsbWifiEndpoint(ep);
                    }
                }
                catch
                {
                    // ignore
                }

                // For example, with 0 found and no Wi-Fi board connected, it shows the "none"
                // text. With 3 found and none connected, it formats the count text with 3.
                // Whenever a Wi-Fi board is connected, the status is cleared.
                if (_discovered.Count == 0)
                {
                    SetStatus(_deviceManager.IsWifiBoardConnected
                        ? string.Empty
                        : Localizer.GetString("wifi.list.discover_none"));
                }
                else if (_deviceManager.IsWifiBoardConnected)
                {
                    SetStatus(string.Empty);
                }
                else
                {
                    SetStatus(string.Format(
                        Localizer.GetString("wifi.list.discover_count_fmt"),
                        _discovered.Count));
                }
            }
            catch (Exception ex)
            {
                // After a failure, the finally block's redraw shows only the connected boards.
                _discovered = new List<WifiMdnsEndpoint>();
                SetStatus(string.Format(Localizer.GetString("wifi.connect_fail_fmt"), ex.Message));
            }
            finally
            {
                // Runs on success and failure alike, re-enabling the buttons and redrawing the
                // rows.
                SetWifiBusy(false);
            }
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The row comes from the button's Tag, which MakeActionButton sets. Anything else, or
            // a busy window, ignores the click.
            if (_busy || sender is not Button btn || btn.Tag is not DeviceRowModel row)
            {
                return;
            }

            await ConnectEndpointAsync(row.Host, row.Port, row.InstanceName, row.RssiDbm).ConfigureAwait(true);
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || sender is not Button btn || btn.Tag is not DeviceRowModel row)
            {
                return;
            }

            SetWifiBusy(true);
            SetStatus(Localizer.GetString("wifi.list.disconnecting"));
            try
            {
                // Rebuilds the same path format that TryParseWifiPath accepts, for example host
                // board.local, port 27015 gives "WIFI:board.local:27015".
                var devicePath = $"WIFI:{row.Host}:{row.Port}";
                await _deviceManager.DisconnectWifiBoardAsync(devicePath).ConfigureAwait(true);
                SetStatus(string.Empty);
            }
            catch (Exception ex)
            {
                // Shows the exception text as-is, without the connect-failure format.
                SetStatus(ex.Message);
            }
            finally
            {
                SetWifiBusy(false);
            }
        }

        private async Task ConnectEndpointAsync(string host, int port, string? instanceName, int? rssiDbm)
        {
            SetWifiBusy(true);
            SetStatus(Localizer.GetString("wifi.connecting"));
            try
            {
                // A board can report failure without throwing, so the returned flag and message
                // are checked as well as exceptions.
                var (success, message) = await _deviceManager.ConnectWifiBoardAsync(host, port, instanceName, rssiDbm)
                    .ConfigureAwait(true);
                // Success clears the status, because the row moving to the connected state is
                // itself the feedback.
                SetStatus(success ? string.Empty : string.Format(Localizer.GetString("wifi.connect_fail_fmt"), message));
            }
            catch (Exception ex)
            {
                SetStatus(string.Format(Localizer.GetString("wifi.connect_fail_fmt"), ex.Message));
            }
            finally
            {
                SetWifiBusy(false);
            }
        }

        /// <summary>
        /// Discards and rebuilds every row each time, so no row object outlives a refresh.
        /// </summary>
        private void RefreshDeviceList()
        {
            if (DeviceListPanel == null)
            {
                return;
            }

            // Pairs with the Interlocked.Exchange in BuildAliasNameEditor. Rebuilding now would
            // remove the alias editor the user is typing in.
            if (Volatile.Read(ref _aliasEditing) != 0)
            {
                return;
            }

            var rows = BuildMergedRows();
            DeviceListPanel.Children.Clear();
            // With no rows, a single placeholder text is shown instead of an empty panel.
            if (rows.Count == 0)
            {
                DeviceListPanel.Children.Add(new TextBlock
                {
                    Text = Localizer.GetString("wifi.list.empty"),
                    FontSize = 13,
                    Foreground = (Brush)FindResource("TextTertiaryBrush"),
                    Margin = new Thickness(4),
                });
                return;
            }

            foreach (var row in rows)
            {
                DeviceListPanel.Children.Add(BuildDeviceRow(row));
            }
        }

        /// <summary>
        /// Builds rows in three passes. First, connected Wi-Fi devices, keyed case-insensitively by
        /// host:port. Second, the normalized instance names of those devices are collected. Third,
        /// discovered endpoints are either merged into an existing row, skipped, or added as new
        /// discovered rows.
        /// </summary>
        private List<DeviceRowModel> BuildMergedRows()
        {
            var map = new Dictionary<string, DeviceRowModel>(StringComparer.OrdinalIgnoreCase);

            foreach (var d in _deviceManager.GetConnectedDeviceList())
            {
                // Non-Wi-Fi devices and paths that do not parse to a host are left out of this
                // window.
                if (!WifiDeviceManager.IsWifiDevicePath(d.DevicePath) ||
                    !TryParseWifiPath(d.DevicePath, out var host, out var port))
                {
                    continue;
                }

                // Prefers the instance name the manager cached for this path, and otherwise
                // normalizes the product name.
                var instanceName = _deviceManager.TryGetWifiInstanceName(d.DevicePath, out var inst)
                    ? inst
                    : WifiDeviceManager.NormalizeBoardInstanceName(d.ProductName);
                // A fresh RSSI from discovery wins over the value stored on the device.
                var rssi = FindDiscoveredRssi(host, port) ?? d.WifiRssiDbm;
                string? alias;
                // A cached alias is final even when blank. A cleared alias therefore stays cleared
                // instead of falling back to a discovered name.
                if (_deviceManager.TryGetWifiBoardAlias(d.DevicePath, out var cachedAlias))
                {
                    alias = string.IsNullOrWhiteSpace(cachedAlias) ? null : cachedAlias;
                }
                else
                {
                    // With nothing cached, the alias comes from a discovered endpoint matching the
                    // instance name or address, then from the product name.
                    alias = FindDiscoveredAlias(instanceName, host, port) ??
                            WifiDeviceManager.TryWifiDisplayAlias(d.ProductName);
                }
                // If two connected devices resolve to the same host and port, the later one
                // overwrites the earlier one.
                map[$"{host}:{port}"] = new DeviceRowModel
                {
                    Host = host,
                    Port = port,
                    InstanceName = instanceName,
                    Alias = alias,
                    RssiDbm = rssi,
                    Kind = DeviceRowKind.Connected,
                };
            }

            // Every row is Connected at this point, so the set holds the instance name of each
            // connected row that has one.
            var connectedInstanceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in map.Values)
            {
                var instanceName = WifiDeviceManager.NormalizeBoardInstanceName(row.InstanceName);
                if (row.Kind == DeviceRowKind.Connected && instanceName != null)
                {
                    connectedInstanceNames.Add(instanceName);
                }
            }

            foreach (var ep in _discovered)
            {
                if (string.IsNullOrWhiteSpace(ep.Host))
                {
                    continue;
                }

                var key = $"{ep.Host}:{ep.Port}";
                var instanceName = WifiDeviceManager.NormalizeBoardInstanceName(ep.InstanceName);
                // Because the map ignores case, "BOARD.local:27015" merges into
                // "board.local:27015".
                if (map.ContainsKey(key))
                {
                    if (map.TryGetValue(key, out var connected))
                    {
                        // The merged row keeps the connected row's Kind. Instance name and RSSI
                        // prefer the endpoint's values. The alias prefers the connected row's
                        // non-blank alias, then the endpoint's.
                        map[key] = new DeviceRowModel
                        {
                            Host = connected.Host,
                            Port = connected.Port,
                            InstanceName = !string.IsNullOrWhiteSpace(ep.InstanceName)
                                ? ep.InstanceName
                                : connected.InstanceName,
                            Alias = connected.Kind == DeviceRowKind.Connected &&
                                    !string.IsNullOrWhiteSpace(connected.Alias)
                                ? connected.Alias
                                : !string.IsNullOrWhiteSpace(ep.Alias)
                                    ? ep.Alias
                                    : connected.Alias,
                            RssiDbm = ep.RssiDbm ?? connected.RssiDbm,
                            Kind = connected.Kind,
                        };
                    }

                    continue;
                }

                // Same board already connected under another address looks like a second device.
                if (instanceName != null && connectedInstanceNames.Contains(instanceName))
                {
                    continue;
                }

                // Only endpoints that match neither an address nor a connected instance name
                // become Discovered rows.
                map[key] = new DeviceRowModel
                {
                    Host = ep.Host,
                    Port = ep.Port,
                    InstanceName = ep.InstanceName,
                    Alias = ep.Alias,
                    RssiDbm = ep.RssiDbm,
                    Kind = DeviceRowKind.Discovered,
                };
            }

            // Connected boards first.
            return map.Values
                .OrderBy(r => r.Kind)
                .ThenBy(r => r.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the RSSI of the first endpoint matching the host (case-insensitively) and port.
        /// It returns null when nothing matches or the match has no RSSI.
        /// </summary>
        private int? FindDiscoveredRssi(string host, int port)
        {
            var match = _discovered.FirstOrDefault(d =>
                d.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && d.Port == port);
            return match?.RssiDbm;
        }

        /// <summary>
        /// An endpoint matches on instance name, when one is given, or on host and port. The first
        /// match in list order wins, and a blank alias on it yields null.
        /// </summary>
        private string? FindDiscoveredAlias(string? instanceName, string host, int port)
        {
            var match = _discovered.FirstOrDefault(d =>
                (!string.IsNullOrWhiteSpace(instanceName) &&
                 d.InstanceName.Equals(instanceName, StringComparison.OrdinalIgnoreCase)) ||
                (d.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && d.Port == port));
            return !string.IsNullOrWhiteSpace(match?.Alias) ? match!.Alias : null;
        }

        /// <summary>
        /// Lays out a three-column grid: signal icon (auto width), name and detail (star width),
        /// and one action button (auto width).
        /// </summary>
        private Border BuildDeviceRow(DeviceRowModel row)
        {
            var shell = CreateRowShell();
            var left = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };

            // Both the glyph and the colour come from the RSSI. A fixed blue brush is used when no
            // colour is returned.
            var rssi = BleXsGattConstants.RssiToWifiGlyph(row.RssiDbm);
            var wifiIcon = new FluentIcon
            {
                Icon = rssi,
                FontSize = 18,
                Foreground = BleXsGattConstants.WifiRssiBrush(row.RssiDbm)
                             ?? new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -2, 0, 0),
                ToolTip = string.Format(Localizer.GetString("wifi.signal_fmt"), row.RssiDbm ?? 0),
            };
            left.Children.Add(wifiIcon);

            var center = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            var nameRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
            };
            var nameBrush = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
            var penBrush = TryFindResource("TextSecondaryBrush") as Brush ??
                           new SolidColorBrush(Color.FromRgb(0x6B, 0x6B, 0x6B));
            // Only connected rows get the rename editor, and only while some board connection
            // exists. The fallback name is the instance name, or the host when that is blank.
            if (row.Kind == DeviceRowKind.Connected && CanRenameAlias())
            {
                nameRow.Children.Add(BuildAliasNameEditor(
                    row.Title,
                    row.Alias,
                    string.IsNullOrWhiteSpace(row.InstanceName) ? row.Host : row.InstanceName!,
                    $"WIFI:{row.Host}:{row.Port}",
                    nameBrush,
                    penBrush));
            }
            else
            {
                nameRow.Children.Add(new TextBlock
                {
                    Text = row.Title,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            center.Children.Add(nameRow);
            // The second line comes from DeviceRowModel.Detail.
            center.Children.Add(new TextBlock
            {
                Text = row.Detail,
                FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
            });

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Connected rows offer Disconnect and discovered rows offer Connect, exactly one
            // button each.
            if (row.Kind == DeviceRowKind.Connected)
            {
                actions.Children.Add(MakeActionButton(Localizer.GetString("wifi.disconnect"),
                    DisconnectButton_Click, row));
            }
            else
            {
                actions.Children.Add(MakeActionButton(Localizer.GetString("wifi.connect"),
                    ConnectButton_Click, row));
            }

            // Rows are rebuilt on every SetWifiBusy call, so this is where row buttons follow the
            // busy flag.
            if (_busy)
            {
                foreach (var child in actions.Children)
                {
                    if (child is Button b)
                    {
                        b.IsEnabled = false;
                    }
                }
            }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumn(left, 0);
            Grid.SetColumn(center, 1);
            Grid.SetColumn(actions, 2);

            grid.Children.Add(left);
            grid.Children.Add(center);
            grid.Children.Add(actions);
            shell.Child = grid;
            return shell;
        }

        /// <summary>
        /// Any Wi-Fi, BLE or USB connection allows renaming, not only a Wi-Fi one. This method is
        /// also passed to the editor as a callback, so the check is made again at edit time.
        /// </summary>
        private bool CanRenameAlias()
        {
            return _deviceManager.IsWifiBoardConnected ||
                   _deviceManager.IsBleBoardConnected ||
                   _deviceManager.UsbConnectedCount > 0;
        }

        /// <summary>
        /// Wires the editor to this window through delegates. These expose the busy flag and status
        /// text, save the alias for this device path, set the editing flag, and request a redraw.
        /// </summary>
        private FrameworkElement BuildAliasNameEditor(
            string displayName,
            string? alias,
            string fallbackName,
            string devicePath,
            Brush nameBrush,
            Brush penBrush)
        {
            return new WifiAliasNameEditor(
                displayName,
                alias,
                fallbackName,
                nameBrush,
                penBrush,
                CanRenameAlias,
                () => _busy,
                SetStatus,
                newAlias => _deviceManager.TrySetWifiBoardAlias(newAlias, devicePath),
                editing => Interlocked.Exchange(ref _aliasEditing, editing ? 1 : 0),
                () =>
                {
                    if (!IsLoaded)
                    {
                        return;
                    }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Checked again because the window can close between queuing the redraw
                        // and running it.
                        if (IsLoaded)
                        {
                            RefreshDeviceList();
                        }
                    }), System.Array.Empty<object>());
                },
                (btn, handler) => btn.Click += handler,
                TryFindResource("DefaultButtonStyle") as System.Windows.Style,
                null);
        }

        /// <summary>
        /// The row travels in Tag, and the click handlers read it back from there to learn the host
        /// and port.
        /// </summary>
        private Button MakeActionButton(string content, RoutedEventHandler click, DeviceRowModel row)
        {
            var btn = new Button
            {
                Content = content,
                Width = 100,
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Style = TryFindResource("DefaultButtonStyle") as System.Windows.Style,
                Tag = row,
            };
            btn.Click += click;
            return btn;
        }

        /// <summary>
        /// Static and stateless. Each call makes a new border brush, so rows share no mutable
        /// brush.
        /// </summary>
        private static Border CreateRowShell()
        {
            return new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE5, 0xE5)),
                BorderThickness = new Thickness(1),
            };
        }

        /// <summary>
        /// Parses an optional "WIFI:" prefix, a host, and an optional port after the last colon.
        /// For example, "WIFI:board.local:8080" gives board.local and 8080. "WIFI:board.local"
        /// gives board.local and the default 27015. A port of "abc" or 70000 also falls back to
        /// 27015.
        /// </summary>
        private static bool TryParseWifiPath(string? path, out string host, out int port)
        {
            host = string.Empty;
            port = 27015;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var text = path.Trim();
            if (text.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(5);
            }

            var colon = text.LastIndexOf(':');
            // With no colon, or only a leading one, the whole text becomes the host and the
            // default port stays.
            if (colon <= 0)
            {
                host = text;
                return !string.IsNullOrWhiteSpace(host);
            }

            host = text.Substring(0, colon).Trim();
            // int.TryParse sets port to 0 on failure, so the default must be restored afterwards.
            if (!int.TryParse(text.Substring(colon + 1).Trim(), out port) || port <= 0 || port > 65535)
            {
                port = 27015;
            }

            return !string.IsNullOrWhiteSpace(host);
        }

        /// <summary>
        /// An immutable row. Host and Port are required, and merging builds a new instance rather
        /// than changing one.
        /// </summary>
        private sealed class DeviceRowModel
        {
            public required string Host { get; init; }
            public required int Port { get; init; }
            public string? InstanceName { get; init; }
            public string? Alias { get; init; }
            public int? RssiDbm { get; init; }
            public DeviceRowKind Kind { get; init; }

            /// <summary>
            /// Uses the same host:port form as the keys in BuildMergedRows.
            /// </summary>
            public string Key => $"{Host}:{Port}";

            /// <summary>
            /// Shows the alias first, then the instance name, then the host.
            /// </summary>
            public string Title =>
                string.IsNullOrWhiteSpace(Alias)
                    ? (!string.IsNullOrWhiteSpace(InstanceName) ? InstanceName! : Host)
                    : Alias!;

            /// <summary>
            /// For example, alias "Desk", instance "cf-01", host board.local and -60 give "cf-01
            /// (board.local)  -60 dBm". With no alias and no instance name, it is just
            /// "board.local", plus the dBm part when RSSI is known.
            /// </summary>
            public string Detail
            {
                get
                {
                    var baseName = string.IsNullOrWhiteSpace(InstanceName) ? Host : InstanceName!;
                    var suffix = !string.IsNullOrWhiteSpace(Alias)
                        ? $"{baseName}  ({Host})"
                        : (string.IsNullOrWhiteSpace(InstanceName) ? Host : $"{InstanceName}  ({Host})");
                    if (!RssiDbm.HasValue)
                    {
                        return suffix;
                    }

                    return $"{suffix}  {RssiDbm} dBm";
                }
            }
        }

        /// <summary>
        /// The numeric values set the sort order, so Connected (0) sorts before Discovered (1).
        /// </summary>
        private enum DeviceRowKind
        {
            Connected = 0,
            Discovered = 1,
        }
    }
}
