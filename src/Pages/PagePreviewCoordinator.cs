/*
 * Builds and drives a dropdown of page thumbnails. A refresh rebuilds one vertical cell per page
 * inside the chrome's thumbnail host, and each cell holds a framed thumbnail button, dashed
 * divider lines, an optional delete button and text labels. The current page's frame is
 * highlighted and its thumbnail is scrolled into view. Input elsewhere on the main screen closes
 * the dropdown. For the page-landing animation, the current thumbnail is hidden and its screen
 * rectangle is reported. All UI access goes through the IPagePreviewChrome passed to the
 * constructor, while scroll-gesture work is forwarded to PagePreviewDigitizerScroll. Calls made
 * off the UI thread are re-posted to the owner's dispatcher. Height and scroll fixes are deferred
 * to ContextIdle so they run after the rebuilt cells have been laid out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CalmeFen.Pages
{
    /// <summary>
    /// 翻页下拉预览：侧栏缩略图、翻页书本黑边消息、缩略图 HID 虚线。
    /// </summary>
    internal sealed class PagePreviewCoordinator
    {
        /// <summary>
        /// Every thumbnail frame shares these brushes. They are frozen in CreateFrozenBrush, so the
        /// static instances are immutable and can be used by any instance without being modified.
        /// </summary>
        private static readonly SolidColorBrush PreviewCurrentBorderBrush = CreateFrozenBrush(
            Color.FromRgb(0x7A, 0xB8, 0x8A));
        private static readonly SolidColorBrush PreviewIdleBorderBrush = CreateFrozenBrush(
            Color.FromArgb(48, 0, 0, 0));

        /// <summary>
        /// Fallback top edge used by UpdatePagePreviewPanelMaxHeight when the root border has no
        /// Canvas.Top value.
        /// </summary>
        public const double PagePreviewPopupLayoutMarginTopDip = 100;
        public const double PagePreviewPopupLayoutMarginRightDip = 18;
        public const double PagePreviewPopupLayoutMarginLeftDip = 18;
        /// <summary>底栏上缘与预览面板之间的间隙。</summary>
        private const double PagePreviewGapAboveBottomToolbar = 20;
        /// <summary>侧栏外边距 + ScrollViewer 上下 Padding 等纵向边距之和。</summary>
        private const double PagePreviewScrollChromeVertical = 16;
        /// <summary>
        /// Lower bound for the computed panel MaxHeight. With it, the inner ScrollViewer gets at
        /// least 120 − 16 = 104, which is above its own 80 floor.
        /// </summary>
        private const double PagePreviewMaxHeightMin = 120;

        private readonly IPagePreviewChrome _chrome;
        private readonly PagePreviewDigitizerScroll _digitizerScroll;
        /// <summary>
        /// Set the first time RegisterPagePreviewDismissHandlers runs. Nothing in this class clears
        /// it, so the dismiss handlers are attached once per coordinator.
        /// </summary>
        private bool _pagePreviewDismissHandlersRegistered;
        // 缩略图外框线宽与内边距
        private const double PreviewFrameIdle = 2;
        private const double PreviewFrameCurrent = 3;
        /// <summary>
        /// ApplyPreviewFrame sets the padding to the inset minus the border thickness, so border
        /// plus padding is always 5 DIP (idle 2 + 3, current 3 + 2). Because of this, the thumbnail
        /// does not move when the highlight passes from one page to another.
        /// </summary>
        private const double PreviewFrameInset = 5;

        private static SolidColorBrush CreateFrozenBrush(Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        /// <summary>翻页槽淡化时临时隐藏的当前页缩略图（换页后恢复）。</summary>
        private FrameworkElement _collectHiddenThumb;

        /// <summary>
        /// The digitizer scroll helper is built on the same chrome, so both objects act on the same
        /// panel and ScrollViewer.
        /// </summary>
        public PagePreviewCoordinator(IPagePreviewChrome chrome)
        {
            _chrome = chrome;
            _digitizerScroll = new PagePreviewDigitizerScroll(chrome);
        }

        public void ApplyPagePreviewScrollBarSide()
        {
            _digitizerScroll.ApplyPagePreviewScrollBarSide();
        }

        public void WirePagePreviewScrollForDigitizer()
        {
            _digitizerScroll.WirePagePreviewScrollForDigitizer();
        }

        /// <summary>写笔按下落在预览侧栏上方时终止侧栏垂直拖拽，改为主画布笔迹处理。</summary>
        public void AbortPagePreviewScrollGesture()
        {
            _digitizerScroll.AbortPagePreviewScrollGesture();
        }

        /// <summary>按底栏实测位置限制面板高度，避免在缩放/侧栏变化时与底栏重叠。</summary>
        public void UpdatePagePreviewPanelMaxHeight()
        {
            // The panel must end 20 DIP above the measured top of the page toolbar. For example,
            // with the toolbar at Y 700 in the root, a Canvas.Top of 40 and a top padding of 8,
            // topY is 48 and MaxHeight is 700 − 20 − 48 = 632. The ScrollViewer then gets 632 − 16
            // = 616. If the toolbar sits at 200 and topY is 100, the result of 80 is raised to
            // 120.
            var panel = _chrome.Panel;
            var root = _chrome.RootGrid;
            var toolbar = _chrome.PageToolbar;
            if (panel == null || root == null || toolbar == null) return;
            if (!_chrome.IsFlyoutOpen) return;

            try
            {
                // Forces a layout pass so the toolbar position and Canvas.Top read below reflect
                // the current size and zoom rather than the previous frame.
                root.UpdateLayout();
                double topY = PagePreviewPopupLayoutMarginTopDip;
                if (_chrome.RootBorder is FrameworkElement fe)
                {
                    double cv = Canvas.GetTop(fe);
                    // When Canvas.Top is unset (NaN), topY keeps the 100 DIP default. Otherwise it
                    // is the border's canvas top plus its own top padding.
                    if (!double.IsNaN(cv)) topY = cv + _chrome.RootBorder.Padding.Top;
                }

                Point toolbarTopInRoot = toolbar.TransformToVisual(root).Transform(new Point(0, 0));
                double desired = toolbarTopInRoot.Y
                    - PagePreviewGapAboveBottomToolbar
                    - topY;
                if (desired < PagePreviewMaxHeightMin) desired = PagePreviewMaxHeightMin;
                panel.MaxHeight = desired;
                if (_chrome.ScrollViewer != null)
                {
                    double inner = desired - PagePreviewScrollChromeVertical;
                    _chrome.ScrollViewer.MaxHeight = Math.Max(80, inner);
                }
            }
            catch (Exception ex)
            {
                _ = ex;
                // 布局尚未就绪时保持 XAML 默认上限
            }
        }

        /// <summary>页面预览下拉打开后：点主界面墨水区即收起（书写、写笔、触控）。</summary>
        public void RegisterPagePreviewDismissHandlers()
        {
            if (_pagePreviewDismissHandlersRegistered) return;
            // The flag is set before any subscription. A repeated call returns at the top even if
            // some chrome elements were null the first time.
            _pagePreviewDismissHandlersRegistered = true;
            if (_chrome.RootGrid != null)
            {
                // Tunneling Preview events on the root grid run before the target element handles
                // the input. A press anywhere in the window is therefore seen here, even on
                // controls that mark their own events handled.
                _chrome.RootGrid.PreviewMouseLeftButtonDown += RootGrid_OnPreviewPointerForPagePreviewDismiss;
                _chrome.RootGrid.PreviewStylusDown += RootGrid_OnPreviewStylusForPagePreviewDismiss;
                _chrome.RootGrid.PreviewTouchDown += RootGrid_OnPreviewTouchForPagePreviewDismiss;
            }
            if (_chrome.MainInkCanvas != null)
                _chrome.MainInkCanvas.StrokeCollected += (_, _) =>
                    TryHidePagePreviewPanelForMainScreenInput(null);
            if (_chrome.HidBackgroundInkCanvas != null)
                _chrome.HidBackgroundInkCanvas.StrokeCollected += (_, _) =>
                    TryHidePagePreviewPanelForMainScreenInput(null);
        }

        private void RootGrid_OnPreviewPointerForPagePreviewDismiss(object sender, MouseButtonEventArgs e)
        {
            TryHidePagePreviewPanelForMainScreenInput(e.OriginalSource as DependencyObject);
        }

        private void RootGrid_OnPreviewStylusForPagePreviewDismiss(object sender, StylusDownEventArgs e)
        {
            TryHidePagePreviewPanelForMainScreenInput(e.OriginalSource as DependencyObject);
        }

        private void RootGrid_OnPreviewTouchForPagePreviewDismiss(object sender, TouchEventArgs e)
        {
            TryHidePagePreviewPanelForMainScreenInput(e.OriginalSource as DependencyObject);
        }

        internal void TryHidePagePreviewPanelForMainScreenInput(DependencyObject originalSource)
        {
            // While a page is being collected the dropdown stays open. After that, presses whose
            // source lies inside the panel or the bottom toolbar are ignored, so only input
            // elsewhere closes it.
            if (_chrome.IsCollectingPage) return;
            if (!_chrome.IsFlyoutOpen || _chrome.Panel == null) return;
            if (originalSource != null)
            {
                if (IsVisualDescendantOf(_chrome.Panel, originalSource)) return;
                if (_chrome.BottomToolbar != null &&
                    IsVisualDescendantOf(_chrome.BottomToolbar, originalSource))
                    return;
            }
            _chrome.SetFlyoutOpen(false);
        }

        private static bool IsVisualDescendantOf(DependencyObject ancestor, DependencyObject node)
        {
            // Walks up visual parents starting with the node itself. A press directly on the
            // ancestor element therefore also counts as inside.
            while (node != null)
            {
                if (node == ancestor) return true;
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        public void TogglePagePreviewPanel()
        {
            // The other flyout is dismissed first on both opening and closing, so the two are
            // never left open together by this toggle.
            _chrome.DismissMoreFlyout();
            if (_chrome.RootGrid == null) return;
            if (_chrome.IsFlyoutOpen)
            {
                _chrome.SetFlyoutOpen(false);
                return;
            }
            _chrome.SetFlyoutOpen(true);
            // Opening always rebuilds the thumbnails and centers the current page's cell in the
            // viewport.
            RefreshPageThumbnails(PreviewScroll.Center);
        }

        private enum PreviewScroll
        {
            /// <summary>刷新后保持原视口滚动量（上下翻页、删页）。</summary>
            Keep,
            /// <summary>把当前页缩略图滚动到预览区中央（顶栏 ⊟ 打开时）。</summary>
            Center,
            /// <summary>仅当所在列越界时才滚动，并带约 8 DIP 边距。</summary>
            Reveal,
        }

        public void RefreshPageThumbnails()
        {
            RefreshPageThumbnails(PreviewScroll.Keep);
        }

        /// <summary>
        /// 刷新缩略图。
        /// <paramref name="scrollCurrentIntoView"/> 为 true：把当前页缩略图滚动到可视区域（顶栏 ⊟ 打开时用）；
        /// false：仅翻页/删页后同步列表，保持原视口滚动量不咔射跳动。
        /// </summary>
        public void RefreshPageThumbnails(bool scrollCurrentIntoView)
        {
            RefreshPageThumbnails(scrollCurrentIntoView ? PreviewScroll.Center : PreviewScroll.Keep);
        }

        private void RefreshPageThumbnails(PreviewScroll scroll)
        {
            if (_chrome.ThumbnailHost == null) return;
            // Off the UI thread the whole rebuild is re-posted to the owner's dispatcher. The
            // requested scroll mode is copied into a local, so the queued call uses the mode from
            // this call.
            if (!_chrome.Owner.CheckAccess())
            {
                PreviewScroll jump = scroll;
                _chrome.Owner.Dispatcher.BeginInvoke(
                    new Action(() => RefreshPageThumbnails(jump)),
                    DispatcherPriority.Normal);
                return;
            }
            _chrome.UpdatePageNavigationUi();
            // The offset is read before the children are cleared, because clearing shrinks the
            // content and the ScrollViewer would clamp its offset. Keep mode restores this value
            // later.
            double savedScroll = _chrome.ScrollViewer != null
                ? _chrome.ScrollViewer.VerticalOffset
                : 0;
            _chrome.ThumbnailHost.Children.Clear();
            _chrome.PersistDisplayedPages();
            var bgBrush = new SolidColorBrush(_chrome.BoardBackgroundColor);
            // Every cell is 196 × 104 DIP. GetPageFit returns the scale k, the offset (ox, oy) of
            // the fitted page inside the cell and the background size. The divider lines below are
            // mapped into the cell with these values.
            const double iw = 196, ih = 104;
            _chrome.GetPageFit(iw, ih,
                out double k,
                out double ox, out double oy,
                out double bgW, out double bgH);
            var dividerLines = _chrome.CopyHidDividerLines();
            var dividerBrush = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255));
            _chrome.SyncBackgroundCount();
            // Each divider pos is a fraction of the background size. For example, with bgW 1920, k
            // 0.05 and ox 2, a vertical line at pos 0.5 is drawn at x = 2 + 0.5 × 1920 × 0.05 = 50
            // and runs from oy to oy + bgH × k.
            double lineW = bgW * k;
            double lineH = bgH * k;
            // Stroke width and dash length scale with k but have floors. At k = 0.05, 1.5k = 0.075
            // becomes 0.35 and 4k = 0.2 becomes 0.75, so the lines stay visible in small
            // thumbnails.
            double strokeThick = Math.Max(0.35, 1.5 * k);
            double dashLen = Math.Max(0.75, 4.0 * k);

            for (int i = 0; i < _chrome.PageCount; i++)
            {
                // A C# for-loop variable is shared by all iterations. The click lambdas below
                // capture this per-iteration copy, so each cell acts on its own page index rather
                // than on PageCount.
                int pageIdx = i;
                bool isCur = i == _chrome.CurrentIndex;
                var stack = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(0, 0, 0, 14)
                };

                // 外层加边框以表示选中状态（当前页额外加粗）。
                var outer = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = Brushes.Transparent
                };
                ApplyPreviewFrame(outer, isCur);
                // 整格 Grid：底色 + 书本
                var grid = new Grid { Width = iw, Height = ih, Cursor = Cursors.Hand };
                var deepDarkBg = new Border
                {
                    Background = bgBrush,
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true
                };
                // The children are stacked in a fixed order: background, thumbnail, divider
                // canvas, then the delete button last. The delete button is drawn on top, and the
                // two non-hit-testable layers let presses fall through to it or to the enclosing
                // button.
                grid.Children.Add(deepDarkBg);
                // 缩略图不响应点击，点格子时由外层 thumbBtn 统一处理切页/收起。
                var bookThumb = new Border
                {
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                _chrome.FillThumbnail(bookThumb, i, iw, ih);
                grid.Children.Add(bookThumb);
                bool suppressDividers = _chrome.PageSuppressesHidDividers(i);
                var matchCanvas = new Canvas
                {
                    Width = iw,
                    Height = ih,
                    IsHitTestVisible = false
                };
                if (!suppressDividers)
                {
                    foreach (var (isV, pos) in dividerLines)
                    {
                        var ln = new Line
                        {
                            Stroke = dividerBrush,
                            StrokeThickness = strokeThick,
                            StrokeDashArray = new DoubleCollection { dashLen, dashLen }
                        };
                        if (isV)
                        {
                            double x = ox + pos * bgW * k;
                            ln.X1 = ln.X2 = x;
                            ln.Y1 = oy;
                            ln.Y2 = oy + lineH;
                        }
                        else
                        {
                            double y = oy + pos * bgH * k;
                            ln.Y1 = ln.Y2 = y;
                            ln.X1 = ox;
                            ln.X2 = ox + lineW;
                        }
                        matchCanvas.Children.Add(ln);
                    }
                }
                grid.Children.Add(matchCanvas);
                // 删除叉：绝对定位右下角，点击只删该页
                // 正在写入的页不可删（否则笔画会写到被删的页上）。
                if (!_chrome.IsHidRecordingFirstPage(pageIdx))
                {
                    // A minimal template, a transparent rounded Border around a centered
                    // ContentPresenter, replaces the default button chrome so that only the icon
                    // shows.
                    var infoTemplate = new ControlTemplate(typeof(Button));
                    var infoBorder = new FrameworkElementFactory(typeof(Border));
                    infoBorder.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                    infoBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
                    var infoPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
                    infoPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    infoPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                    infoBorder.AppendChild(infoPresenter);
                    infoTemplate.VisualTree = infoBorder;

                    var delBtn = new Button
                    {
                        Width = 32, Height = 32,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 4, 4),
                        BorderThickness = new Thickness(0),
                        Cursor = Cursors.Hand,
                        Template = infoTemplate,
                        Content = new FluentIcon
                        {
                            Icon = "delete",
                            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0x55)),
                            FontSize = 14,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    delBtn.Click += (_, e) =>
                    {
                        // Click is a bubbling routed event, and this button sits inside thumbBtn's
                        // content. Marking it handled keeps thumbBtn's Click handler from also
                        // switching to the page being deleted.
                        e.Handled = true;
                        _chrome.RequestDeletePage(pageIdx);
                    };
                    grid.Children.Add(delBtn);
                }
                var thumbBtn = new Button();
                // If the host style resource resolves to a Style it is used. Otherwise a bare,
                // transparent, non-focusable button is built whose template only presents the
                // grid.
                var hostBtnStyle = _chrome.FindResource("MenuFlyoutHostButtonStyle") as Style;
                if (hostBtnStyle != null)
                {
                    thumbBtn.Style = hostBtnStyle;
                }
                else
                {
                    thumbBtn.Background = Brushes.Transparent;
                    thumbBtn.BorderThickness = new Thickness(0);
                    thumbBtn.Padding = new Thickness(0);
                    thumbBtn.Margin = new Thickness(0);
                    thumbBtn.Cursor = Cursors.Hand;
                    thumbBtn.Focusable = false;
                    thumbBtn.Template = new ControlTemplate(typeof(Button))
                    {
                        VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
                    };
                }
                thumbBtn.Content = grid;
                thumbBtn.Click += (_, e) =>
                {
                    // A press on a cell cancels the collect auto-hide first, then asks the chrome
                    // to switch to that page. The dropdown itself is not closed here.
                    e.Handled = true;
                    _chrome.CancelCollectPreviewAutoHide();
                    _chrome.RequestSwitchPage(pageIdx);
                };
                // Each cell always has the same shape: a stack whose first child is the outer
                // Border, whose Child is the Button, whose Content is the grid. FindCollectThumb
                // and ApplyCurrentPageHighlight both depend on this exact nesting.
                outer.Child = thumbBtn;
                stack.Children.Add(outer);

                // 当前 HID 正在写入的页 → 下方绿字"正在写入..."
                if (_chrome.IsHidRecordingFirstPage(pageIdx))
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = Localizer.GetString("page.hid_writing"),
                        Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x8A, 0x4C)),
                        FontSize = 13,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 8, 0, 0)
                    });
                }
                // The page label is 1-based, so index 0 is formatted as page 1.
                stack.Children.Add(new TextBlock
                {
                    Text = string.Format(Localizer.GetString("page.nth"), i + 1),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22)),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    // "正在写入..."已占一行（约 22 DIP）——压紧到 2，防止第 3 个缩略图滑出列。
                    Margin = new Thickness(0, _chrome.IsHidRecordingFirstPage(pageIdx) ? 2 : 8, 0, 0)
                });

                _chrome.ThumbnailHost.Children.Add(stack);
            }
            if (_chrome.ScrollViewer != null)
            {
                double savedOffset = savedScroll;
                PreviewScroll jumpToCurrent = scroll;
                // Runs at ContextIdle so the new cells have been measured before the height and
                // scroll are computed. In Keep mode the saved offset is clamped to the new
                // ScrollableHeight. For example, a saved 900 after a deletion leaves 760
                // scrollable becomes 760.
                _chrome.Owner.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_chrome.IsFlyoutOpen) UpdatePagePreviewPanelMaxHeight();
                    if (jumpToCurrent != PreviewScroll.Keep)
                        ScrollCurrentThumbnailIntoView(center: jumpToCurrent == PreviewScroll.Center);
                    else
                    {
                        if (_chrome.ScrollViewer == null) return;
                        double maxScroll = Math.Max(0, _chrome.ScrollViewer.ScrollableHeight);
                        _chrome.ScrollViewer.ScrollToVerticalOffset(Math.Min(savedOffset, maxScroll));
                    }
                }), DispatcherPriority.ContextIdle);
            }
            else if (_chrome.IsFlyoutOpen)
            {
                // Without a ScrollViewer there is no scroll to restore, and only the panel height
                // is recomputed, and only while the dropdown is open.
                _chrome.Owner.Dispatcher.BeginInvoke(
                    new Action(UpdatePagePreviewPanelMaxHeight),
                    DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// 将当前页缩略图滚动到预览区⑯。
        /// <paramref name="center"/> 为 true：把该缩略图列滚到预览区正中央（顶栏 ⊟ 打开）；
        /// false（默认）：保持原"仅越界才滚、带 8 DIP 边距"行为（上下翻页、删页后的刷新）。
        /// </summary>
        private void ScrollCurrentThumbnailIntoView(bool center = false)
        {
            var sv = _chrome.ScrollViewer;
            var host = _chrome.ThumbnailHost;
            if (sv == null || host == null)
                return;
            // Host child index equals page index, because a refresh adds exactly one cell per page
            // in order. An index outside the current children is skipped.
            int idx = _chrome.CurrentIndex;
            if (idx < 0 || idx >= host.Children.Count)
                return;
            if (host.Children[idx] is not FrameworkElement item)
                return;

            // Layout is forced from the viewer down to the cell so that ActualHeight,
            // ViewportHeight and the cell's offset in the host reflect the latest rebuild.
            sv.UpdateLayout();
            host.UpdateLayout();
            item.UpdateLayout();

            // 视口高度为 0（首次打开 ⊟ 的布局竞争窗口）时属正常；直接退出免写 0 像素滚动。
            if (sv.ViewportHeight < 1 || item.ActualHeight < 1)
            {
                // When sizes are not yet known, center mode falls back to BringIntoView. Reveal
                // mode simply does nothing.
                if (center) item.BringIntoView();
                return;
            }

            double itemTop = item.TranslatePoint(new Point(0, 0), host).Y;
            // 向下夹到 0：scrollable 极小/内容短于视口时，负偏移会触发 SV 内部 infinity
            // 循环（落返 layout 时 ScrollableHeight=0、滚动区域膨胀），表现为显示错乱。
            double maxScroll = Math.Max(0, sv.ScrollableHeight);

            if (center)
            {
                // 等价 BringIntoView，但 item 尚未测量/布局时 ActualHeight=0 会静默返回，
                // 这里做数学方法以即刻执行：
                // offset = itemTop − (viewport − actualHeight) / 2
                //（列小于视口时为缩略图页成第一个可见）。
                double centered = itemTop - (sv.ViewportHeight - item.ActualHeight) / 2.0;
                sv.ScrollToVerticalOffset(Math.Clamp(centered, 0, maxScroll));
            }
            else
            {
                // top and bottom are measured relative to the visible viewport. Example: offset
                // 200 and itemTop 150 give top −50, which is below the 8 DIP margin. The new
                // offset is then 200 + (−50 − 8) = 142, leaving the cell 8 DIP below the
                // viewport's top edge.
                double top = itemTop - sv.VerticalOffset;
                double bottom = top + item.ActualHeight;
                const double margin = 8;
                if (top < margin)
                {
                    sv.ScrollToVerticalOffset(Math.Clamp(
                        sv.VerticalOffset + (top - margin), 0, maxScroll));
                }
                else if (bottom > sv.ViewportHeight - margin)
                {
                    sv.ScrollToVerticalOffset(Math.Clamp(
                        sv.VerticalOffset
                        + (bottom - (sv.ViewportHeight - margin)), 0, maxScroll));
                }
            }
        }

        /// <summary>翻页下沉动画：当前页缩略图滚入预览视口并隐藏，待淡出清 overlay 后恢复显示。</summary>
        public bool TryPrepareCollectLanding(int pageIndex, out Rect screenDip)
        {
            screenDip = Rect.Empty;
            // Any thumbnail hidden by an earlier call is shown again first, so at most one
            // thumbnail is hidden at a time.
            RestoreCollectThumb();

            var host = _chrome.ThumbnailHost;
            if (host == null || pageIndex < 0 || pageIndex >= host.Children.Count)
                return false;
            if (host.Children[pageIndex] is not FrameworkElement item)
                return false;

            _chrome.Panel?.UpdateLayout();
            ScrollThumbnailColumnIntoView(item);

            var thumb = FindCollectThumb(pageIndex);
            // The grid must have a real size (at least 2 DIP each way) and a usable screen
            // rectangle. Otherwise the method returns false and nothing is hidden.
            if (thumb == null || thumb.ActualWidth < 2 || thumb.ActualHeight < 2)
                return false;
            if (!TryElementScreenDip(thumb, out screenDip))
                return false;

            // Hidden with Opacity rather than Visibility, so the cell keeps its layout space and
            // the reported rectangle stays where the grid is drawn.
            thumb.Opacity = 0;
            _collectHiddenThumb = thumb;
            return true;
        }

        public void RestoreCollectThumb()
        {
            // Can be called when nothing is hidden. It then only clears the field.
            if (_collectHiddenThumb != null)
                _collectHiddenThumb.Opacity = 1;
            _collectHiddenThumb = null;
        }

        /// <summary>仅纵向滚动，使整列缩略图（含「第 n 页」）可见。</summary>
        private void ScrollThumbnailColumnIntoView(FrameworkElement item)
        {
            var sv = _chrome.ScrollViewer;
            var host = _chrome.ThumbnailHost;
            if (sv == null || host == null)
                return;

            // Uses the same reveal rule with an 8 DIP margin as the non-centering branch of
            // ScrollCurrentThumbnailIntoView. This version takes the cell directly and has no
            // centering fallback.
            sv.UpdateLayout();
            host.UpdateLayout();
            item.UpdateLayout();

            if (sv.ViewportHeight < 1 || item.ActualHeight < 1)
                return;

            double itemTop = item.TranslatePoint(new Point(0, 0), host).Y;
            double maxScroll = Math.Max(0, sv.ScrollableHeight);
            double top = itemTop - sv.VerticalOffset;
            double bottom = top + item.ActualHeight;
            const double margin = 8;

            if (top < margin)
            {
                sv.ScrollToVerticalOffset(Math.Clamp(
                    sv.VerticalOffset + (top - margin), 0, maxScroll));
            }
            else if (bottom > sv.ViewportHeight - margin)
            {
                sv.ScrollToVerticalOffset(Math.Clamp(
                    sv.VerticalOffset + (bottom - (sv.ViewportHeight - margin)), 0, maxScroll));
            }

            // A second layout pass applies the new offset, so the screen position that
            // TryPrepareCollectLanding reads afterwards matches the scrolled viewport.
            sv.UpdateLayout();
        }

        private FrameworkElement FindCollectThumb(int pageIndex)
        {
            var host = _chrome.ThumbnailHost;
            if (host == null || pageIndex < 0 || pageIndex >= host.Children.Count)
                return null;
            // Follows the fixed cell nesting from the refresh loop and returns the grid. That grid
            // holds the background, the thumbnail, the dividers and any delete button. A null
            // result means the cell does not have the expected shape.
            if (host.Children[pageIndex] is not Panel stack || stack.Children.Count == 0)
                return null;
            if (stack.Children[0] is not Border outer || outer.Child is not Button thumbBtn)
                return null;
            if (thumbBtn.Content is FrameworkElement fe)
                return fe;
            return null;
        }

        private static bool TryElementScreenDip(FrameworkElement element, out Rect dip)
        {
            dip = Rect.Empty;
            try
            {
                var dpi = VisualTreeHelper.GetDpi(element);
                double sx = dpi.DpiScaleX > 0.01 ? dpi.DpiScaleX : 1.0;
                double sy = dpi.DpiScaleY > 0.01 ? dpi.DpiScaleY : 1.0;
                // PointToScreen returns device pixels, so both corners are divided by the DPI
                // scale. At 150 %, a corner at (300, 600) becomes (200, 400) DIP. A scale at or
                // below 0.01 is treated as 1.
                Point p0 = element.PointToScreen(new Point(0, 0));
                Point p1 = element.PointToScreen(new Point(
                    element.ActualWidth, element.ActualHeight));
                dip = new Rect(
                    new Point(p0.X / sx, p0.Y / sy),
                    new Point(p1.X / sx, p1.Y / sy));
                return dip.Width > 2 && dip.Height > 2
                    && !double.IsNaN(dip.X) && !double.IsNaN(dip.Y);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 翻页后跟随当前页。下拉不收起，仅高亮外框随当前页移动。
        /// </summary>
        public void FollowCurrentPageIfOpen()
        {
            if (!_chrome.IsFlyoutOpen || _chrome.ThumbnailHost == null) return;
            if (!_chrome.Owner.CheckAccess())
            {
                _chrome.Owner.Dispatcher.BeginInvoke(
                    new Action(FollowCurrentPageIfOpen),
                    DispatcherPriority.Normal);
                return;
            }
            // When the number of cells no longer matches PageCount, a page was added or removed,
            // and the list is rebuilt with Reveal scrolling. Otherwise only the frames are updated
            // in place and the current cell is revealed, without rebuilding any cells.
            if (_chrome.ThumbnailHost.Children.Count != _chrome.PageCount)
            {
                RefreshPageThumbnails(PreviewScroll.Reveal);
                return;
            }
            ApplyCurrentPageHighlight();
            ScrollCurrentThumbnailIntoView();
        }

        /// <summary>原地更新当前页外框高亮（当前页 3/绿，其他 2/半透明黑）。</summary>
        private static void ApplyPreviewFrame(Border outer, bool on)
        {
            double t = on ? PreviewFrameCurrent : PreviewFrameIdle;
            outer.BorderBrush = on ? PreviewCurrentBorderBrush : PreviewIdleBorderBrush;
            outer.BorderThickness = new Thickness(t);
            outer.Padding = new Thickness(PreviewFrameInset - t);
        }

        private void ApplyCurrentPageHighlight()
        {
            var host = _chrome.ThumbnailHost;
            if (host == null) return;
            int cur = _chrome.CurrentIndex;
            // Walks every cell. Entries that are not a panel whose first child is a Border are
            // skipped. Each remaining frame is set to current or idle, so the previous highlight
            // is cleared without having to track it.
            for (int i = 0; i < host.Children.Count; i++)
            {
                if (host.Children[i] is not Panel stack || stack.Children.Count == 0) continue;
                if (stack.Children[0] is not Border outer) continue;
                ApplyPreviewFrame(outer, i == cur);
            }
        }
    }
}
