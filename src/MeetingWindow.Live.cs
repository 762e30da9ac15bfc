/*
 * Streams the meeting ink canvas to live viewers and manages the meeting page preview. While live
 * view is active, strokes added to the hooked stroke collection are serialized and queued one at a
 * time. Removals, eraser drags and changes made during suppression are merged by a 50 ms
 * dispatcher timer into one whole-page snapshot, framed by snapBegin and snapEnd packets. Queued
 * packets pass through an outbox that one pump drains, so each host publish finishes before the
 * next one starts. A QR dialog shows the viewer URL and the viewer count, and it reuses its last
 * on-screen position when reopened. The page members clamp page indexes and show, pin, auto-hide
 * or dismiss the preview window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Ink;
using CalmeFen.Share;

namespace CalmeFen;

public partial class MeetingWindow
{
    private async Task AbandonCancelledLiveStartAsync(ILiveStrokeHost? host)
    {
        // Clearing the keep-place flag before closing stops the QR window's Closed handler from
        // saving its position.
        _liveViewQrKeepPlace = false;
        CloseLiveViewQrWindow();

        if (host is not null)
        {
            // The handler is detached before disposing, so count events raised during teardown no
            // longer reach this window; dispose errors are swallowed.
            host.ViewerCountChanged -= OnLiveViewViewerCountChanged;
            try { await host.DisposeAsync().ConfigureAwait(true); } catch { }
        }

        _liveViewHost = null;
        _liveViewViewerCount = 0;
        UnhookLiveViewStrokes();
        SetLiveViewButtonActive(false);
        UpdateMeetingStatusBadge();
    }

    // ── Lifecycle ──
    private async Task StopLiveViewCoreAsync()
    {
        // Every pending flag is reset and the outbox is emptied first, so a later timer tick or
        // pump pass has nothing left to send.
        _liveViewSnapshotNeeded = false;
        _liveViewEraserHold = false;
        _liveViewEraserDirty = false;
        _liveViewSnapshotTimer?.Stop();
        _liveViewOutbox.Clear();
        _liveViewQrKeepPlace = false;
        CloseLiveViewQrWindow();
        _liveViewQrAt = null;
        UnhookLiveViewStrokes();

        // The field is cleared before the awaited dispose; the pump reads _liveViewHost on each
        // pass and breaks on null, so sending stops at once.
        var host = _liveViewHost;
        _liveViewHost = null;
        if (host is not null)
            host.ViewerCountChanged -= OnLiveViewViewerCountChanged;
        _liveViewViewerCount = 0;
        _liveViewCountLabel = null;

        // Buttons and badges are reset before the await, so the UI shows the stop even if
        // disposing is slow or throws.
        SetLiveViewButtonActive(false);
        UpdateMeetingStatusBadge();
        UpdateVerifiedDependentUI();

        if (host is null) return;
        try
        {
            await host.DisposeAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>观看端页面就绪后下发整页 snapshot。</summary>
    private void NotifyLiveViewPageLoaded()
    {
        // A page-loaded notice only requests a snapshot, which joins the normal timer coalescing.
        if (!IsLiveViewActive)
            return;
        RequestLiveViewSnapshot();
    }

    // ── Stroke sync ──
    private InkCanvas? GetLiveViewInkCanvas()
        => MeetingInkCanvas;

    /// <summary>
    /// Returns the size used to scale stroke coordinates. A live size above 64 in both dimensions
    /// is cached and returned. Otherwise the last cached size is used, and without one the result
    /// is 1920 by 1080. Example: a canvas that was 1280 by 720 collapses to 0 by 0 while minimized;
    /// the result stays (1280, 720), so coordinates keep their scale.
    /// </summary>
    private (double w, double h) GetLiveViewCanvasSize()
    {
        var ic = MeetingInkCanvas;
        if (ic is not null && ic.ActualWidth > 64 && ic.ActualHeight > 64)
        {
            _liveViewLastGoodSize = (ic.ActualWidth, ic.ActualHeight);
            return _liveViewLastGoodSize;
        }

        if (_liveViewLastGoodSize.w > 64 && _liveViewLastGoodSize.h > 64)
            return _liveViewLastGoodSize;

        return (1920, 1080);
    }

    private void HookLiveViewStrokes()
    {
        // Unhooking first keeps the handler from being attached twice. The exact collection is
        // stored because InkCanvas.Strokes can be replaced, and unhooking must detach from the
        // instance that was hooked.
        UnhookLiveViewStrokes();
        var ic = GetLiveViewInkCanvas();
        if (ic?.Strokes is null) return;
        _liveViewHookedStrokes = ic.Strokes;
        _liveViewHookedStrokes.StrokesChanged += OnLiveViewStrokesChanged;
    }

    private void UnhookLiveViewStrokes()
    {
        if (_liveViewHookedStrokes is null) return;
        _liveViewHookedStrokes.StrokesChanged -= OnLiveViewStrokesChanged;
        _liveViewHookedStrokes = null;
    }

    /// <summary>
    /// 增量只覆盖「笔画绘制完成」一类事件（Add 且不是橡皮造成的大变动）。
    /// 笔画大量 Remove / 多笔画同时变动（典型：橡皮、撤销/重做、整页清空）一律用整页
    /// snapshot 替换 —— 它是幂等的，任何丢包或窗口恢复都会在下一次 snapshot 归一。
    /// 这样观看端不需要像画板那样维护一套「按 strokeId 增量擦除」的状态机。
    /// </summary>
    private void OnLiveViewStrokesChanged(object sender, System.Windows.Ink.StrokeCollectionChangedEventArgs e)
    {
        if (!IsLiveViewActive)
            return;

        // While suppression is on, nothing is sent from here; any real change only marks a
        // snapshot as needed.
        if (_liveViewSuppressStrokeHook)
        {
            var addedS = e.Added;
            var removedS = e.Removed;
            if ((addedS?.Count > 0) || (removedS?.Count > 0))
                _liveViewSnapshotNeeded = true;
            return;
        }

        var added = e.Added;
        var removed = e.Removed;
        bool hasRemove = removed is { Count: > 0 };
        bool hasAdd = added is { Count: > 0 };

        // 橡皮按住中：广播交给 Flush，这里只记需要补发一次。
        if (_liveViewEraserHold)
        {
            if (hasRemove || hasAdd)
                _liveViewEraserDirty = true;
            return;
        }

        // 上一次 snapshot 还没真正上门就又来新事件 —— 记一条，发完再补，
        // 免得连环生成 snapshot 把通道塞满（尤其橡皮每一像素都会触发）。
        if (_liveViewSnapshotBusy || _liveViewSnapshotNeeded)
        {
            // 已经由下一次 Flush 覆盖，不用逐条入队。
            _liveViewSnapshotNeeded = true;
            return;
        }

        // Any removal, including a single stroke, takes the snapshot path, so an event with both
        // Added and Removed entries is never sent incrementally.
        if (hasRemove)
        {
            // 单条删除也统一走 snapshot：判定不依赖 Count，单像素橡皮 / 撤销 / 橡皮删整笔都一样。
            RequestLiveViewSnapshot();
            return;
        }

        if (!hasAdd) return;

        // 纯新增（正常画笔、或首次渲染的全部 Add）：增量下发即可。
        var (cw, ch) = GetLiveViewCanvasSize();
        foreach (var st in added!)
        {
            if (LiveStrokeJson.TrySerialize(st, cw, ch, out var json) && json is not null)
                EnqueueLiveViewJson(json);
        }
    }

    // ── 橡皮连续按住：期间整页同步延后到放手 ──
    internal void BeginLiveViewEraserHold()
    {
        // Stopping the timer keeps a snapshot from being built mid-drag; during the hold, stroke
        // events only set the dirty flag.
        if (!IsLiveViewActive) return;
        _liveViewEraserHold = true;
        _liveViewSnapshotTimer?.Stop();
    }

    internal void EndLiveViewEraserHold()
    {
        if (!_liveViewEraserHold) return;
        // The hold flag must be cleared before requesting, because RequestLiveViewSnapshot returns
        // early while a hold is on. One snapshot follows if the hold saw changes or one was
        // already pending.
        _liveViewEraserHold = false;
        bool dirty = _liveViewEraserDirty || _liveViewSnapshotNeeded;
        _liveViewEraserDirty = false;
        if (dirty)
            RequestLiveViewSnapshot();
    }

    // ── 合并触发的整页 snapshot（每秒最多 ~20 次） ──
    private void RequestLiveViewSnapshot()
    {
        if (!IsLiveViewActive) return;
        // The needed flag is set even during a hold, so EndLiveViewEraserHold can pick it up.
        _liveViewSnapshotNeeded = true;

        // 橡皮按住时由 Begin/End 接管，这里只累积脏标记（否则避开 timer 导致无人补发）。
        if (_liveViewEraserHold) return;

        // The timer is created lazily, and removing the Tick handler before adding it keeps
        // exactly one subscription. Stop followed by Start restarts the 50 ms wait on each
        // request: requests every 10 ms give one flush 50 ms after the last request.
        _liveViewSnapshotTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _liveViewSnapshotTimer.Tick -= OnLiveViewSnapshotTimerTick;
        _liveViewSnapshotTimer.Tick += OnLiveViewSnapshotTimerTick;
        _liveViewSnapshotTimer.Stop();
        _liveViewSnapshotTimer.Start();
    }

    private void OnLiveViewSnapshotTimerTick(object? sender, EventArgs e)
    {
        // The timer acts one-shot: it stops on its first tick, and the next request restarts it.
        if (_liveViewSnapshotTimer is not null)
            _liveViewSnapshotTimer.Stop();
        if (!IsLiveViewActive) return;
        FlushLiveViewSnapshot();
    }

    private void FlushLiveViewSnapshot()
    {
        // Reentry guard: while a flush runs, a new request only sets the needed flag, which the
        // running loop checks before it exits.
        if (_liveViewSnapshotBusy)
        {
            _liveViewSnapshotNeeded = true;
            return;
        }

        _liveViewSnapshotBusy = true;
        try
        {
            // Flush 过程中若又有新事件把 needed 置 true，循环再发一次即可。
            do
            {
                // Needed is cleared before building, so a change that arrives while packets are
                // built or queued sets it again and causes another pass. The loop also ends once
                // live view stops.
                _liveViewSnapshotNeeded = false;
                var snapshotPackets = BuildLiveViewSnapshotPackets();
                // Snapshot packets are queued behind any incremental packets already waiting, so
                // the viewer receives earlier adds first and then the snapBegin to snapEnd block.
                foreach (var packet in snapshotPackets)
                    EnqueueLiveViewJson(packet);
            } while (_liveViewSnapshotNeeded && IsLiveViewActive);
        }
        finally
        {
            _liveViewSnapshotBusy = false;
        }
    }

    private async Task PublishLiveViewStyleAsync()
    {
        // The style packet, carrying background, ink color and canvas size, is published straight
        // to the host rather than through the outbox.
        var host = _liveViewHost;
        if (host is null) return;
        var (cw, ch) = GetLiveViewCanvasSize();
        var styleJson = LiveStrokeJson.BuildStyleJson(MeetingSharePageBackground, _meetingInkColor, cw, ch);
        await host.TryPublishJsonAsync(styleJson).ConfigureAwait(true);
    }

    private async Task PublishLiveViewClearAndSnapshotAsync()
    {
        // Builds the same snapBegin to snapEnd list as a timed flush, but awaits each publish on
        // the host in turn instead of queueing it.
        var host = _liveViewHost;
        if (host is null) return;

        var snapshotPackets = BuildLiveViewSnapshotPackets();

        foreach (var packet in snapshotPackets)
            await host.TryPublishJsonAsync(packet).ConfigureAwait(true);
    }

    private List<string> BuildLiveViewSnapshotPackets()
    {
        // snapBegin and snapEnd are both added on every path. With no canvas the pair is empty,
        // and a page of 3 serializable strokes gives 5 packets. Strokes that fail to serialize are
        // left out.
        var list = new List<string>
        {
            "{\"t\":\"snapBegin\"}"
        };
        var ic = GetLiveViewInkCanvas();
        if (ic is null)
        {
            list.Add("{\"t\":\"snapEnd\"}");
            return list;
        }

        var (cw, ch) = GetLiveViewCanvasSize();
        foreach (var st in ic.Strokes)
        {
            if (LiveStrokeJson.TrySerialize(st, cw, ch, out var json) && json is not null)
                list.Add(json);
        }
        list.Add("{\"t\":\"snapEnd\"}");
        return list;
    }

    // ── Outbox：TLS/WebSocket 只允许串行 SendAsync，连续墨迹靠 Add 增量 + 队列 ──
    private void EnqueueLiveViewJson(string json)
    {
        // Nothing is queued when live view is off or the text is null or empty.
        if (!IsLiveViewActive || string.IsNullOrEmpty(json)) return;
        _liveViewOutbox.Enqueue(json);
        PumpLiveViewOutbox();
    }

    private async void PumpLiveViewOutbox()
    {
        // The _liveViewSending flag allows one pump at a time, which keeps SendAsync calls serial.
        // The awaits resume on the captured UI context, so the queue and the flag are read and
        // written there.
        if (_liveViewSending) return;
        _liveViewSending = true;
        try
        {
            while (_liveViewOutbox.Count > 0 && IsLiveViewActive)
            {
                var json = _liveViewOutbox.Dequeue();
                var host = _liveViewHost;
                // Breaking on a null host leaves any remaining packets in the queue.
                if (host is null) break;

                // Publish errors are swallowed per packet, so one failed send does not stop the
                // rest of the queue.
                try
                {
                    await host.TryPublishJsonAsync(json).ConfigureAwait(true);
                }
                catch (Exception)
                {
                }
            }
        }
        finally
        {
            _liveViewSending = false;
            // After the flag is cleared, a new pump starts if packets remain and live view is
            // still on.
            if (_liveViewOutbox.Count > 0 && IsLiveViewActive)
                PumpLiveViewOutbox();
        }
    }

    private void OnLiveViewViewerCountChanged(int count)
    {
        // Count events can arrive off the UI thread, so they are marshalled with BeginInvoke and
        // handled again there. Once the window has closed they are ignored, and negative counts
        // become 0.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnLiveViewViewerCountChanged(count));
            return;
        }
        if (_meetingWindowClosed) return;

        _liveViewViewerCount = count < 0 ? 0 : count;
        ApplyLiveMeetingBadge();
        _desktopOverlayWindow?.ApplyLiveMeetingBadge(IsLiveViewActive, FormatLiveMeetingBadgeText());
    }

    private void SetLiveViewButtonActive(bool on)
        => ChromeBar?.SetLiveViewActive(on);

    private string GetLiveViewModeTitle()
        => Localizer.GetString(_liveViewHost is LanLiveViewHost ? "meeting.live.title_lan" : "meeting.live.title_internet");

    private void ShowLiveViewQrWindow(string viewerUrl)
    {
        if (string.IsNullOrWhiteSpace(viewerUrl))
            return;

        // The reassigned URL is also what the copy button places on the clipboard.
        viewerUrl = WithSignPageLang(viewerUrl);
        // The desktop overlay owns the dialog when overlay mode is on and the overlay exists;
        // otherwise this window does.
        var owner = _meetingDesktopOverlay && _desktopOverlayWindow is not null
            ? (Window)_desktopOverlayWindow
            : this;

        // An open dialog with the same owner is only activated. If the owner has changed, the
        // dialog is closed with keep-place set, so its position is saved and reused for the new
        // one.
        if (_liveViewQrWindow is not null)
        {
            if (ReferenceEquals(_liveViewQrWindow.Owner, owner))
            {
                try
                {
                    _liveViewQrWindow.Activate();
                }
                catch
                {
                }

                return;
            }

            _liveViewQrKeepPlace = true;
            CloseLiveViewQrWindow();
        }

        // The QR image is made from the URL, composed with a center icon, and shown in a 168-unit
        // square border that is clipped to rounded corners whenever its size changes.
        var png = ShareQrHelper.GenerateQrPngBytes(viewerUrl, 10);
        const double qrSlot = 168;

        var qrImage = new Image
        {
            Source = ShareQrHelper.ComposeQrWithCenterIcon(png),
            Width = qrSlot,
            Height = qrSlot,
            Stretch = Stretch.Uniform
        };
        var qrHost = new Border
        {
            Width = qrSlot,
            Height = qrSlot,
            CornerRadius = new CornerRadius(12),
            Child = qrImage
        };
        qrHost.VerticalAlignment = VerticalAlignment.Top;
        qrHost.SizeChanged += (_, _) =>
            ShareDialogChrome.ApplyRoundedClip(qrHost, 12);
        // The count label is stored in a field while the dialog is open and is cleared when the
        // dialog closes or live view stops.
        _liveViewCountLabel = new TextBlock
        {
            Text = FormatLiveViewerStatusText(),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = MeetingGlassDialog.LabelBrush
        };
        var hint = new TextBlock
        {
            Text = Localizer.GetString("meeting.live.hint"),
            FontSize = 13,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Opacity = 0.78,
            Foreground = MeetingGlassDialog.LabelBrush
        };
        var copyBtn = new Button
        {
            Content = Localizer.GetString("meeting.live.copy"),
            Height = 32,
            Margin = new Thickness(0, 0, 6, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        var closeBtn = new Button
        {
            Content = Localizer.GetString("meeting.live.close"),
            Height = 32,
            Margin = new Thickness(6, 0, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        var actionGrid = new Grid { Margin = new Thickness(0, 40, 0, 0) };
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(copyBtn, 0);
        Grid.SetColumn(closeBtn, 1);
        actionGrid.Children.Add(copyBtn);
        actionGrid.Children.Add(closeBtn);
        // IsCancel lets the Escape key raise this button's Click, the same as clicking the close
        // icon.
        var closeIconBtn = new Button { IsCancel = true };
        var textStack = new StackPanel
        {
            Width = SignatureSlotWidth,
            Margin = new Thickness(22, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        textStack.Children.Add(_liveViewCountLabel);
        textStack.Children.Add(hint);
        textStack.Children.Add(actionGrid);

        var qrRow = new Grid();
        qrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        qrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(qrHost, 0);
        Grid.SetColumn(textStack, 1);
        qrRow.Children.Add(qrHost);
        qrRow.Children.Add(textStack);

        var win = MeetingGlassDialog.CreateResult(
            owner,
            GetLiveViewModeTitle(),
            qrRow,
            (Button?)null,
            520,
            15,
            closeIconBtn);

        // The chip text brush comes from the dialog's resources, with LabelBrush as the fallback.
        var chipText = win.TryFindResource("MeetingChipLabelBrush") as Brush ?? MeetingGlassDialog.LabelBrush;
        StyleChipButton(win, copyBtn, Localizer.GetString("meeting.live.copy"), chipText);
        StyleChipButton(win, closeBtn, Localizer.GetString("meeting.live.close"), chipText);

        if (win.TryFindResource("MeetingGlassCloseButtonStyle") is Style closeStyle)
            closeIconBtn.Style = closeStyle;

        copyBtn.Click += (_, _) =>
        {
            try { Clipboard.SetText(viewerUrl); }
            catch (Exception) { }
        };
        // This button stops live view entirely; the close icon and Escape only close the dialog
        // and keep its position.
        closeBtn.Click += (_, _) => { _ = StopLiveViewAsync(); };
        closeIconBtn.Click += (_, _) =>
        {
            _liveViewQrKeepPlace = true;
            // If Close throws, the flag is reset so a later unrelated close does not save a
            // position.
            try { win.Close(); }
            catch { _liveViewQrKeepPlace = false; }
        };
        ClickGuard.AttachMeetingDialog(win, copyBtn, closeBtn, closeIconBtn);

        // A saved position is reused only while it still passes the visibility check; otherwise it
        // is dropped and the dialog opens at its default placement.
        if (_liveViewQrAt is { } savedLiveQr && IsLiveViewQrPlaceVisible(savedLiveQr.X, savedLiveQr.Y))
            PlaceLiveViewQrWindow(win, savedLiveQr);
        else
            _liveViewQrAt = null;

        // The position is saved only for keep-place closes. The fields are cleared only if this
        // dialog is still the current one, so a replacement dialog that is already assigned is
        // left alone.
        win.Closed += (_, _) =>
        {
            if (_liveViewQrKeepPlace)
                RememberLiveViewQrPlace(win);
            _liveViewQrKeepPlace = false;

            if (ReferenceEquals(_liveViewQrWindow, win))
            {
                _liveViewQrWindow = null;
                _liveViewCountLabel = null;
            }
        };

        _liveViewQrWindow = win;
        win.Show();
    }

    private static void PlaceLiveViewQrWindow(Window win, Point at)
    {
        // The position is applied before Show and again once content has rendered, so the saved
        // point wins over placement done during the first layout.
        win.WindowStartupLocation = WindowStartupLocation.Manual;
        win.Left = at.X;
        win.Top = at.Y;
        win.ContentRendered += (_, _) =>
        {
            win.Left = at.X;
            win.Top = at.Y;
        };
    }

    private void RememberLiveViewQrPlace(Window win)
    {
        if (!IsLiveViewQrPlaceVisible(win.Left, win.Top))
        {
            _liveViewQrAt = null;
            return;
        }

        _liveViewQrAt = new Point(win.Left, win.Top);
    }

    private static bool IsLiveViewQrPlaceVisible(double x, double y)
    {
        // NaN or infinite coordinates are rejected. The top-left corner must be at least 40 units
        // inside the right and bottom edges of the virtual screen, and it may lie up to 200 units
        // past the left edge or 40 past the top. On a 0 to 1920 by 0 to 1080 screen, x = 1900
        // fails, x = -150 passes and y = -50 fails.
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y))
            return false;

        double vl = SystemParameters.VirtualScreenLeft;
        double vt = SystemParameters.VirtualScreenTop;
        double vr = vl + SystemParameters.VirtualScreenWidth;
        double vb = vt + SystemParameters.VirtualScreenHeight;
        const double pad = 40;

        return x < vr - pad && y < vb - pad && x > vl - 200 && y > vt - pad;
    }

    private static void StyleChipButton(Window win, Button button, string text, Brush foreground)
    {
        // The chip style is applied only if found. The content is then replaced with a centered
        // TextBlock, and the button is made non-focusable so a click leaves keyboard focus where
        // it was.
        if (win.TryFindResource("MeetingGlassChipButtonStyle") is Style chipStyle)
            button.Style = chipStyle;
        button.Focusable = false;
        button.MinWidth = 0;
        button.Height = 32;
        button.Padding = new Thickness(6, 4, 6, 4);
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.Content = new TextBlock
        {
            Text = text,
            FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = foreground
        };
    }

    private void CloseLiveViewQrWindow()
    {
        // The field is cleared before Close, so the Closed handler's identity check does not match
        // and a reentrant call sees no window; an exception from Close is swallowed.
        var win = _liveViewQrWindow;
        _liveViewQrWindow = null;
        if (win is null) return;

        try
        {
            win.Close();
        }
        catch
        {
            // already closed
        }
    }

    // ── Pages ──
    private int LiveMeetingPageIndex
        => Math.Max(0, _meetingPages.Count - 1);

    /// <summary>
    /// MeetingPageCount is at least 1 even for an empty page list, so the clamp bound below is
    /// never negative.
    /// </summary>
    internal int MeetingPageCount
        => Math.Max(1, _meetingPages.Count);

    /// <summary>
    /// Example: with 3 pages and CurrentIndex 5, the clamped result is 2.
    /// </summary>
    internal int CurrentMeetingPageIndex
        => Math.Clamp(_meetingPages.CurrentIndex, 0, MeetingPageCount - 1);

    /// <summary>
    /// The last page is the live one, so any other current index means a frozen page is being
    /// viewed.
    /// </summary>
    internal bool IsViewingFrozenMeetingPage
        => _meetingPages.CurrentIndex != LiveMeetingPageIndex;

    internal int MeetingLivePageIndex
        => LiveMeetingPageIndex;

    internal double GetTopChromeInset()
    {
        // Returns the bottom of the top chrome in window coordinates, or 0 when it is hidden or
        // under 1 unit tall. It falls back to the chrome's own height when the transform throws or
        // yields 1 or less.
        if (TopChromeHost is null || !TopChromeHost.IsVisible || TopChromeHost.ActualHeight < 1)
            return 0;

        try
        {
            var bottom = TopChromeHost.TransformToAncestor(this).Transform(new Point(0, TopChromeHost.ActualHeight));
            return bottom.Y > 1 ? bottom.Y : TopChromeHost.ActualHeight;
        }
        catch
        {
            return TopChromeHost.ActualHeight;
        }
    }

    internal void ShowMeetingPagePreview()
    {
        // Showing from here pins the preview and cancels auto-hide; nothing happens in desktop
        // overlay mode.
        if (_meetingDesktopOverlay) return;
        _pagePreviewPinned = true;
        StopPagePreviewAutoHide();
        EnsurePagePreviewShown();
    }

    private void RevealPagePreviewForTurn()
    {
        if (_meetingWindowClosed || _meetingDesktopOverlay) return;

        var preview = _pagePreview;
        // A visible pinned preview is only scrolled. A visible unpinned one is scrolled and its
        // auto-hide restarted. A hidden one is shown unpinned and starts auto-hiding.
        if (preview is not null && preview.IsVisible && _pagePreviewPinned)
        {
            _pagePreview!.ScrollCurrentIntoView();
            return;
        }

        preview = _pagePreview;
        if (preview is not null && preview.IsVisible)
        {
            _pagePreview!.ScrollCurrentIntoView();
            StartPagePreviewAutoHide();
            return;
        }

        _pagePreviewPinned = false;
        EnsurePagePreviewShown();
        StartPagePreviewAutoHide();
    }

    internal void PinMeetingPagePreview()
    {
        var preview = _pagePreview;
        // Pinning applies only to a visible preview.
        if (preview is null || !preview.IsVisible) return;
        _pagePreviewPinned = true;
        StopPagePreviewAutoHide();
    }

    private void OnTopChromeHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var preview = _pagePreview;
        if (preview is not null && preview.IsVisible)
            _pagePreview!.PlaceOnHost();
    }

    internal void CloseMeetingPagePreview()
    {
        // The preview is hidden rather than closed, so EnsurePagePreviewShown can reuse the same
        // window; errors while hiding are swallowed.
        CancelPageCollect();
        StopPagePreviewAutoHide();
        _pagePreviewPinned = false;
        try
        {
            _pagePreview?.EndActiveResize();
            _pagePreview?.Hide();
        }
        catch
        {
        }

        ChromeBar?.SetThumbnailOpen(false);
    }

    internal void HidePagePreviewForPen()
    {
        // The confirm, hint and collect states are cancelled even when no preview is showing. Only
        // a visible, enabled preview is closed.
        CancelClearConfirm();
        DismissPageHint();
        CancelPageCollect();
        var preview = _pagePreview;
        if (preview is null || !preview.IsVisible || !preview.IsEnabled) return;
        CloseMeetingPagePreview();
    }

    private void EnsurePagePreviewShown()
    {
        if (_meetingDesktopOverlay) return;

        // The current page is saved first so thumbnails include the latest ink. Stylus capture and
        // any cursor override are released before the preview appears.
        PersistCurrentMeetingPage(true);
        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        try
        {
            Mouse.OverrideCursor = null;
        }
        catch
        {
        }

        if (_pagePreview is null)
        {
            // On first creation the preview is owned by this window and shown without activation.
            // Later calls reposition it, sync it to the current page, and show it if it was
            // hidden.
            var preview = new MeetingPagePreviewWindow(this)
            {
                Owner = this,
                ShowActivated = false
            };
            preview.Closed += OnPagePreviewClosed;
            _pagePreview = preview;
            CloseMoreMenu();
            preview.PlaceOnHost();
            preview.BeginFirstReveal();
            preview.Show();
            ChromeBar?.SetThumbnailOpen(true);
            return;
        }

        CloseMoreMenu();
        bool wasHidden = !_pagePreview.IsVisible;
        _pagePreview.PlaceOnHost();
        _pagePreview.SyncToCurrentPage();
        if (wasHidden)
        {
            _pagePreview.UpdateLayout();
            _pagePreview.Show();
        }

        ChromeBar?.SetThumbnailOpen(true);
    }

    private void OnPagePreviewClosed(object? sender, EventArgs e)
    {
        // A Closed event from a preview that is no longer the current one is ignored.
        if (!ReferenceEquals(sender, _pagePreview)) return;
        CancelPageCollect();
        _pagePreview = null;
        _pagePreviewPinned = false;
        ChromeBar?.SetThumbnailOpen(false);
        StopPagePreviewAutoHide();
    }

    private void StartPagePreviewAutoHide()
    {
        // Starting auto-hide unpins the preview, and restarting the timer gives a full
        // PagePreviewAutoHideMs from the latest call.
        _pagePreviewPinned = false;
        if (_pagePreviewAutoHide is null)
        {
            _pagePreviewAutoHide = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(PagePreviewAutoHideMs)
            };
            _pagePreviewAutoHide.Tick += OnPagePreviewAutoHideTick;
        }

        _pagePreviewAutoHide.Stop();
        _pagePreviewAutoHide.Start();
    }

    private void StopPagePreviewAutoHide()
        => _pagePreviewAutoHide?.Stop();

    private void OnPagePreviewAutoHideTick(object? sender, EventArgs e)
    {
        // The timer fires once; nothing closes if the preview was pinned meanwhile, or if it is
        // hidden or disabled.
        StopPagePreviewAutoHide();
        if (_pagePreviewPinned) return;
        var preview = _pagePreview;
        if (preview is null || !preview.IsVisible || !preview.IsEnabled) return;
        CloseMeetingPagePreview();
    }

    private void WirePagePreviewDismiss()
    {
        // The handlers are wired once and registered with handledEventsToo set, so they see
        // presses even after another element has handled them.
        if (_pagePreviewDismissWired) return;
        _pagePreviewDismissWired = true;
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewDismissPagePreview), true);
        AddHandler(PreviewStylusDownEvent, new StylusDownEventHandler(OnPreviewDismissPagePreview), true);
        AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(OnPreviewTouchDismissPagePreview), true);
    }

    private void OnPreviewTouchDismissPagePreview(object? sender, TouchEventArgs e)
        => OnPreviewDismissPagePreview(sender!, e);

    private void OnPreviewDismissPagePreview(object sender, RoutedEventArgs e)
    {
        var preview = _pagePreview;
        if (preview is null || !preview.IsVisible || !preview.IsEnabled) return;
        if (!TryGetPreviewPosition(e, out var pos)) return;
        // The preview is dismissed only when the press lands where meeting ink is allowed. The
        // close is deferred at Background priority so the press finishes routing first.
        if (!AllowsMeetingInkAt(pos)) return;
        Dispatcher.BeginInvoke(new Action(CloseMeetingPagePreview), System.Windows.Threading.DispatcherPriority.Background);
    }

    private bool IsPointOverPagePreview(Point posInWindow)
    {
        var preview = _pagePreview;
        if (preview is null || !preview.IsVisible) return false;

        try
        {
            // The window point is mapped through screen coordinates into the preview. Edges count
            // as inside, and a failed conversion counts as outside.
            var screen = PointToScreen(posInWindow);
            var local = preview.PointFromScreen(screen);
            return local.X >= 0 && local.Y >= 0 && local.X <= preview.ActualWidth && local.Y <= preview.ActualHeight;
        }
        catch
        {
            return false;
        }
    }

    internal void SwitchToMeetingPage(int index)
    {
        if (_meetingWindowClosed || _meetingDesktopOverlay) return;
        CancelClearConfirm();
        CancelPageCollect();
        // The current page is saved before the index changes, and the target is then clamped; with
        // 3 pages, index -1 becomes 0 and 7 becomes 2.
        PersistCurrentMeetingPage(true);
        int count = MeetingPageCount;
        _meetingPages.CurrentIndex = Math.Clamp(index, 0, count - 1);
        LoadCurrentMeetingPageIntoCanvas(true);
        RefreshMeetingPageLabels();
    }

    /// <summary>
    /// Previous and next pass offsets of -1 and +1 to TurnMeetingPage.
    /// </summary>
    internal void GoToPreviousMeetingPage()
        => TurnMeetingPage(-1);

    internal void GoToNextMeetingPage()
        => TurnMeetingPage(1);
}
