/*
 * A debug window that hosts a wet-ink stylus plug-in experiment on its own canvas and can run a
 * LAN HTTP server that broadcasts raw USB HID touch frames as JSON. Window_Loaded builds the
 * preview dispatcher, the preview host and the plug-in once. The toggle button starts the server
 * on the typed port, shows the access addresses and a QR popup, and only then subscribes to the
 * HID raw-frame side channel, so each frame becomes JSON and goes to the running server. Stopping
 * disposes the server and drops the subscription. OnClosed unsubscribes, disposes the server,
 * unregisters the plug-in, shuts down the preview and disposes its dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.Ink;
using CalmeFen.HidDevice;

namespace CalmeFen.Test
{
    /// <summary>
    /// 全局调试「网络互联」：USB HID 触摸帧 → 局域网 HTTP 观看页。
    /// </summary>
    public partial class DebugNetworkInterconnectWindow : Window
    {
        private XsWetInkStylusPlugIn? _plugIn;
        private InkPreviewDispatcherManager? _inkPreviewDispatcher;
        private SimpleLanHttpServer? _lanHttp;
        /// <summary>
        /// True while OnHidRawFrameBroadcast is attached to HidRawLanFrameSideChannel.RawFrame; it
        /// keeps the handler from being added twice when the server is restarted.
        /// </summary>
        private bool _hidRawLanSubscribed;

        public DebugNetworkInterconnectWindow() => InitializeComponent();

        /// <summary>
        /// Per-frame handler. A frame that fails to serialize is dropped, and broadcast errors are
        /// swallowed so that no exception reaches the code raising the event.
        /// </summary>
        private void OnHidRawFrameBroadcast(string devicePath, HidTouchFrame frame)
        {
            string json;
            try
            {
                json = ExperimentStrokeLanJson.BuildHidDeviceFrameJson(devicePath, frame);
            }
            catch
            {
                return;
            }

            // The field is read once into a local, so a stop that sets _lanHttp to null between
            // the check and the call cannot cause a null dereference.
            var srv = _lanHttp;
            if (srv == null || !srv.IsRunning)
            {
                return;
            }

            try
            {
                srv.BroadcastUtf8(json);
            }
            catch
            {
            }
        }

        private void EnsureHidRawBroadcastSubscription()
        {
            // Idempotent: repeated starts leave exactly one handler attached.
            if (_hidRawLanSubscribed)
            {
                return;
            }

            HidRawLanFrameSideChannel.RawFrame += OnHidRawFrameBroadcast;
            _hidRawLanSubscribed = true;
        }

        /// <summary>局域网监听已停时取消原始帧订阅，避免无观众时仍继续序列化。</summary>
        private void ReleaseHidRawBroadcastIfIdle()
        {
            // Unsubscribes only when a subscription exists and there is no running server, so a
            // server that is still running keeps receiving frames.
            if (_hidRawLanSubscribed && (_lanHttp == null || !_lanHttp.IsRunning))
            {
                HidRawLanFrameSideChannel.RawFrame -= OnHidRawFrameBroadcast;
                _hidRawLanSubscribed = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once, for example when a window is re-shown; this
            // guard stops a second plug-in and dispatcher from being created.
            if (_plugIn != null)
            {
                return;
            }

            // Turns off press-and-hold, flicks and tap/touch feedback on the host, so stylus and
            // touch input reaches the plug-in without system gestures or feedback visuals.
            Stylus.SetIsPressAndHoldEnabled(StylusPlugInHost, false);
            Stylus.SetIsFlicksEnabled(StylusPlugInHost, false);
            Stylus.SetIsTapFeedbackEnabled(StylusPlugInHost, false);
            Stylus.SetIsTouchFeedbackEnabled(StylusPlugInHost, false);
            StylusPlugInHost.DefaultDrawingAttributes.Color = Colors.White;
            // Order matters: the dispatcher must exist before the preview host attaches to it, and
            // the frozen attributes are copied after the colour is set to white so the preview
            // uses white.
            _inkPreviewDispatcher = new InkPreviewDispatcherManager();
            PreviewLineHost.AttachInkThread(_inkPreviewDispatcher, Dispatcher);
            PreviewLineHost.SetFrozenDrawingAttributes(StylusPlugInHost.DefaultDrawingAttributes);
            // Built-in dynamic ink is stopped before the plug-in is registered.
            StylusPlugInHost.DisableBuiltInDynamicInkForExperiment();
            var commitTarget = new InkCanvasStrokeCommitTarget(StylusPlugInHost, null);
            _plugIn = new XsWetInkStylusPlugIn(PreviewLineHost, _inkPreviewDispatcher, commitTarget, null);
            _plugIn.SetLiveTaperEnabled(true);
            StylusPlugInHost.RegisterPlugIn(_plugIn);
        }

        private void ShowLanHttpQrPopup(string accessUrl)
        {
            // The URL is encoded to PNG bytes, then decoded into an image shown at 260 by 260.
            var png = LanInterconnectNetworkUtil.GenerateLanQrPng(accessUrl);
            var img = new Image
            {
                Source = LanInterconnectNetworkUtil.BitmapImageFromPngBytes(png),
                Width = 260,
                Height = 260,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var urlText = new TextBlock
            {
                Text = accessUrl,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(232, 240, 236)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                TextAlignment = TextAlignment.Center
            };

            var hint = new TextBlock
            {
                Text = "使用手机相机或浏览器扫码即可打开观看页。",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(184, 212, 196)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                TextAlignment = TextAlignment.Center
            };

            var stack = new StackPanel
            {
                Margin = new Thickness(20),
                MaxWidth = 380
            };
            stack.Children.Add(img);
            stack.Children.Add(urlText);
            stack.Children.Add(hint);

            // The popup is modeless and owned by this window, so WPF closes it along with its
            // owner.
            var win = new Window
            {
                Title = "手机扫码访问",
                Content = stack,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };
            win.Background = new SolidColorBrush(Color.FromRgb(45, 90, 62));
            win.ShowInTaskbar = false;
            win.Show();
        }

        private void BtnLanHttpToggle_Click(object sender, RoutedEventArgs e)
        {
            // A running server means this click is a stop; the port box is re-enabled and the
            // frame subscription is released.
            if (_lanHttp != null && _lanHttp.IsRunning)
            {
                _lanHttp.Dispose();
                _lanHttp = null;
                BtnLanHttpToggle.Content = "启动局域网 HTTP";
                TxtLanHttpStatus.Text = "已停止。";
                TxtLanPort.IsEnabled = true;
                ReleaseHidRawBroadcastIfIdle();
                return;
            }

            // Surrounding spaces are trimmed; "8080" passes, while "0", "70000" or text shows a
            // warning and leaves the server off.
            if (!int.TryParse(TxtLanPort.Text.Trim(), out var p) || p < 1 || p > 65535)
            {
                MessageBox.Show(this, "请输入有效端口 1–65535。", "端口无效", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The field is assigned before Start so that the catch block can dispose a server
                // that was created but failed to start.
                _lanHttp = new SimpleLanHttpServer();
                _lanHttp.Start(p);
                _lanHttp.SetWelcomeStyleJson(ExperimentStrokeLanJson.BuildLanHidViewerWelcomeStyleJson(200));
            }
            catch (Exception ex)
            {
                _lanHttp?.Dispose();
                _lanHttp = null;
                MessageBox.Show(this, "无法启动：" + ex.Message + "\n若端口被占用请更换端口；若被防火墙拦截请在 Windows 防火墙中允许本程序或该端口入站。", "启动失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnLanHttpToggle.Content = "停止局域网 HTTP";
            // The port box stays locked while running, so the listed addresses keep matching the
            // live port.
            TxtLanPort.IsEnabled = false;
            TxtLanHttpStatus.Text =
                "已启动。\n在其它电脑浏览器打开下列地址（任选其一），页面会自动连 WebSocket；网页显示来自 USB HID 设备的原始触摸帧（归一化坐标），与主窗口分屏映射无关。\n"
                + LanInterconnectNetworkUtil.FormatLanAccessUrls(p)
                + "\n\n若打不开，请确认同网段并放行本机 TCP " + p + "（防火墙）。";

            var qrUrl = LanInterconnectNetworkUtil.GetPrimaryLanAccessUrlForQr(p);
            // The QR popup is shown only when a primary LAN URL could be found; the text addresses
            // are listed either way.
            if (qrUrl != null)
            {
                ShowLanHttpQrPopup(qrUrl);
            }

            // Subscribing only after a successful start means frames are never serialized for a
            // server that failed to start.
            EnsureHidRawBroadcastSubscription();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removing is done unconditionally; removing a handler that is not attached does
            // nothing for a standard event.
            HidRawLanFrameSideChannel.RawFrame -= OnHidRawFrameBroadcast;
            _hidRawLanSubscribed = false;
            _lanHttp?.Dispose();
            _lanHttp = null;
            // Errors from unregistering are ignored so that the server, preview and dispatcher
            // cleanup below still runs.
            if (_plugIn != null && StylusPlugInHost != null)
            {
                try
                {
                    StylusPlugInHost.UnregisterPlugIn(_plugIn);
                }
                catch
                {
                }

                _plugIn = null;
            }
            if (_inkPreviewDispatcher != null)
            {
                // The preview host is shut down against the dispatcher before that dispatcher is
                // disposed.
                PreviewLineHost?.Shutdown(_inkPreviewDispatcher);
                _inkPreviewDispatcher.Dispose();
                _inkPreviewDispatcher = null;
            }

            base.OnClosed(e);
        }
    }
}
