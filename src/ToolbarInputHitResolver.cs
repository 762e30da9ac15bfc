/*
 * Decides which input surface lies under a window-coordinate point in a WPF window: a tool flyout,
 * the bloom overlay, floating or classic toolbar buttons, the ruler chrome, an ink canvas, or
 * something else. It also decides whether ink may be drawn there. The Configure, Set, Add and
 * Remove methods fill instance fields, and Resolve then checks those surfaces in a fixed priority
 * order before falling through to ResolveInkHostContent. Button lookups first run WPF InputHitTest
 * and walk up the visual tree, then fall back to inflated layout rectangles. The static
 * AllowsInkInputForWindow combines a direct hit test on one canvas with whichever resolver it
 * finds for the canvas's window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen;

/// <summary>
/// Window 级工具栏输入判定：弹出菜单 &gt; 悬浮气泡 &gt; 底栏经典按钮 &gt; 尺子 &gt; 画布。
/// </summary>
public sealed class ToolbarInputHitResolver  {
    /// <summary>
    /// Per-thread nesting count of window-level visual hit tests, shared by every instance on the
    /// thread. ResolveInkHostContent raises it around its hit test. While it is above zero, both
    /// ResolveInkHostContent and IsPointOnAdditionalInkCanvasHost switch to layout geometry, so a
    /// nested resolution never starts another window hit test.
    /// </summary>
    [ThreadStatic]
    private static int _windowVisualHitDepth;
    /// <summary>
    /// Root whose coordinate space every posInWindow argument is measured in; while it is null,
    /// Resolve returns Other and the hit helpers return null or false.
    /// </summary>
    private UIElement _windowRoot;
    /// <summary>
    /// Host of the main ink canvas; a visual hit anywhere inside it resolves to InkCanvas.
    /// </summary>
    private DependencyObject _inkCanvasHost;
    private ToolFlyoutOverlayCanvas _flyoutOverlay;
    private BloomOverlayCanvas _bloomOverlay;
    /// <summary>
    /// Bottom toolbar host; when it is a BottomToolbarControl, the same object is also kept in
    /// _bottomToolbarControl.
    /// </summary>
    private FrameworkElement _bottomToolbarHost;
    /// <summary>
    /// Gap area beside the bottom toolbar; visual hits inside it resolve to InkCanvas rather than
    /// Other.
    /// </summary>
    private FrameworkElement _bottomToolbarGapHost;
    private FrameworkElement _bloomToolbarToggleHost;
    private FrameworkElement _bloomToolbarToggleHostRight;
    private BottomToolbarControl _bottomToolbarControl;
    /// <summary>
    /// Optional probe in window coordinates; when it returns true, BlocksInkViaBloomOverlay rejects
    /// ink even if Resolve reported InkCanvas.
    /// </summary>
    private Func<Point, bool> _isPointOnBloomCore;
    /// <summary>
    /// A non-null list switches Resolve to the floating-toolbar order, which never checks the ruler
    /// or the classic toolbar.
    /// </summary>
    private IReadOnlyList<Button> _floatingToolbarButtons;
    /// <summary>
    /// Extra buttons tested before the classic toolbar; they use the same hit rules as floating
    /// buttons, including the IsEnabled requirement.
    /// </summary>
    private IReadOnlyList<Button> _additionalClassicToolbarButtons;
    private FrameworkElement _floatingIconEllipseHost;
    private ScrollViewer _pagePreviewScrollViewer;
    /// <summary>
    /// Registered extra ink hosts, exclusion hosts and blocking panels; the Add methods keep each
    /// entry at most once.
    /// </summary>
    private readonly List<DependencyObject> _additionalInkCanvasHosts = new();
    private readonly List<FrameworkElement> _additionalInkExclusionHosts = new();
    private readonly List<FrameworkElement> _inkBlockingPanels = new();
    private Canvas _rulerOverlay;
    /// <summary>
    /// Ruler probes are supplied by the owner and are only consulted while the ruler overlay is
    /// visible and hit-testable (chrome) or directly (edge band).
    /// </summary>
    private Func<Point, bool> _isPointOnRulerChromeInWindow;
    private Func<Point, bool> _isPointInRulerEdgeInkBandInWindow;

    /// <summary>
    /// Process-wide resolver set by Install. AllowsInkInputForWindow falls back to it for the
    /// arbiter window, and HitBloomToggleButtonOnHost always takes its root from here.
    /// </summary>
    public static ToolbarInputHitResolver Current { get; private set; }

    public static void Install(ToolbarInputHitResolver resolver)
    {
        // Replaces any earlier resolver; there is no separate uninstall, so installing null clears
        // it.
        Current = resolver;
    }

  /// <summary>
  /// Assigning a non-null list here changes which branch Resolve takes on its next call.
  /// </summary>
  public void SetFloatingToolbarButtons(IReadOnlyList<Button> buttons){_floatingToolbarButtons = buttons;}

  public void SetAdditionalClassicToolbarButtons(IReadOnlyList<Button> buttons){_additionalClassicToolbarButtons = buttons;}

    /// <summary>白板列表浮动面板专用（气泡按钮列表 + 按钮悬停弹出气泡）。</summary>
    public void ConfigureFloating(
        UIElement windowRoot,
        IReadOnlyList<Button> buttons,
        FrameworkElement floatingIconEllipse = null,
        ToolFlyoutOverlayCanvas flyoutOverlay = null)
    {
        // Only these four fields are assigned; ink host, bloom overlay and bottom toolbar fields
        // keep whatever earlier calls set.
        _windowRoot = windowRoot;
        _floatingToolbarButtons = buttons;
        _floatingIconEllipseHost = floatingIconEllipse;
        _flyoutOverlay = flyoutOverlay;
    }

    /// <summary>
    /// 桌面标注窗专用: bottomToolbarHost=null + Bloom 气泡 + 按钮列表 + InkCanvas。
    /// </summary>
    public void ConfigureDesktopAnnotation(
        UIElement windowRoot,
        DependencyObject inkCanvasHost,
        InkCanvas inkCanvas,
        IReadOnlyList<Button> buttons,
        FrameworkElement iconEllipse = null,
        ToolFlyoutOverlayCanvas flyoutOverlay = null,
        BloomOverlayCanvas bloomOverlay = null)
    {
        // The inkCanvas argument is not stored; hit tests rely on inkCanvasHost. Bottom toolbar
        // and toggle fields are left unchanged.
        _windowRoot = windowRoot;
        _inkCanvasHost = inkCanvasHost;
        _floatingToolbarButtons = buttons;
        _floatingIconEllipseHost = iconEllipse;
        _flyoutOverlay = flyoutOverlay;
        _bloomOverlay = bloomOverlay;
    }

    /// <summary>GarreRa.Pro：完整 Chrome + 经典工具栏。</summary>
    public void Configure(
        UIElement windowRoot,
        DependencyObject inkCanvasHost,
        InkCanvas inkCanvas,
        ToolFlyoutOverlayCanvas flyoutOverlay,
        BloomOverlayCanvas bloomOverlay,
        FrameworkElement bottomToolbarHost,
        FrameworkElement bottomToolbarGapHost = null,
        FrameworkElement bloomToolbarToggleHost = null,
        FrameworkElement bloomToolbarToggleHostRight = null)
    {
        // Floating buttons are not reset here, so Resolve uses this classic order only while
        // _floatingToolbarButtons is still null.
        _windowRoot = windowRoot;
        _inkCanvasHost = inkCanvasHost;
        _flyoutOverlay = flyoutOverlay;
        _bloomOverlay = bloomOverlay;
        _bottomToolbarHost = bottomToolbarHost;
        // Null when the host is some other FrameworkElement; bloom-expanded and mirroring checks
        // then behave as collapsed and not mirrored.
        _bottomToolbarControl = bottomToolbarHost as BottomToolbarControl;
        _bottomToolbarGapHost = bottomToolbarGapHost;
        _bloomToolbarToggleHost = bloomToolbarToggleHost;
        _bloomToolbarToggleHostRight = bloomToolbarToggleHostRight;
    }

    public void SetBloomCoreInkExclusion(Func<Point, bool> isPointOnBloomCore)
    {
        _isPointOnBloomCore = isPointOnBloomCore;
    }

    /// <summary>页面预览区：滚轮走系统 ScrollViewer。</summary>
    public void SetPagePreviewScrollViewer(ScrollViewer scrollViewer)
    {
        _pagePreviewScrollViewer = scrollViewer;
    }

    /// <summary>
    /// 注册额外的可见 InkCanvas 容器 Host（如并排第二块画布），
    /// 其区域内视为墨迹层。
    /// </summary>
    public void AddAdditionalInkCanvasHost(DependencyObject host)
    {
        // Null is ignored and the Contains check prevents duplicate entries, so one Remove call is
        // enough to unregister.
        if (host == null) return;
        if (!_additionalInkCanvasHosts.Contains(host))
            _additionalInkCanvasHosts.Add(host);
    }

    public void RemoveAdditionalInkCanvasHost(DependencyObject host)
    {
        if (host == null) return;
        // Removing a host that was never added is a no-op.
        _additionalInkCanvasHosts.Remove(host);
    }

    /// <summary>
    /// 注册额外不可画墨迹区域（如窗口内 Edge 浏览器）。
    /// 用于把“浏览器占位区”纳入已有 ink gate 语义，避免逐通道改造。
    /// </summary>
    public void AddAdditionalInkExclusionHost(FrameworkElement host)
    {
        // Exclusion hosts win over additional ink hosts: IsPointOnAdditionalInkCanvasHost returns
        // false whenever the point lies inside one.
        if (host == null) return;
        if (!_additionalInkExclusionHosts.Contains(host))
            _additionalInkExclusionHosts.Add(host);
    }

    public void RemoveAdditionalInkExclusionHost(FrameworkElement host)
    {
        if (host == null) return;
        // Removing an unregistered host leaves the list unchanged.
        _additionalInkExclusionHosts.Remove(host);
    }

    /// <summary>
    /// 注册同窗口内拦截墨迹的面板（白板列表面板、工具栏等）。
    /// 面板可见且命中时拒绝墨迹。
    /// </summary>
    public void AddInkBlockingPanel(FrameworkElement panel)
    {
        if (panel == null) return;
        // Same dedupe rule as the other registration lists.
        if (!_inkBlockingPanels.Contains(panel))
            _inkBlockingPanels.Add(panel);
    }

    public void RemoveInkBlockingPanel(FrameworkElement panel)
    {
        if (panel == null) return;
        // Removing an unregistered panel does nothing.
        _inkBlockingPanels.Remove(panel);
    }

    /// <summary>
    /// 点落在「非本 inkCanvas 所属」的拦墨面板矩形内时返回 true。
    /// </summary>
    public bool IsPointInForeignInkBlockingPanel(Point posInWindow, DependencyObject inkCanvas)
    {
        // With no root or no panels, nothing can block, so the answer is false.
        if (_windowRoot == null || _inkBlockingPanels.Count == 0)
            return false;

        for (var i = 0; i < _inkBlockingPanels.Count; i++)
        {
            var panel = _inkBlockingPanels[i];
            // Collapsed, hidden or non-hit-testable panels never block.
            if (!panel.IsVisible || !panel.IsHitTestVisible)
                continue;
            // A panel that contains this canvas is the canvas's own panel, so it is not foreign;
            // IsPointInOwnBlockingPanelOutsideInk handles that case.
            if (IsDescendantOrSelf(inkCanvas, panel))
                continue;
            // The test uses the panel's axis-aligned layout rectangle, so anything drawn over the
            // panel inside that rectangle is still treated as blocked.
            if (TryGetElementRectInWindow(_windowRoot, panel, out var rect) && rect.Contains(posInWindow))
                return true;
        }

        return false;
    }

    public void SetRulerOverlay(Canvas rulerOverlay)
    {
        _rulerOverlay = rulerOverlay;
    }

    /// <summary>尺子 Chrome 命中探针（窗口坐标）。</summary>
    public void SetRulerChromeProbeInWindow(Func<Point, bool> probe)
    {
        _isPointOnRulerChromeInWindow = probe;
    }

    /// <summary>
    /// 尺子边缘笔迹带探针（窗口坐标）。
    /// </summary>
    public void SetRulerEdgeInkBandProbeInWindow(Func<Point, bool> probe)
    {
        _isPointInRulerEdgeInkBandInWindow = probe;
    }

    public bool IsPointInRulerEdgeInkBand(Point posInWindow)
    {
        // Without a probe the edge band never matches.
        return _isPointInRulerEdgeInkBandInWindow?.Invoke(posInWindow) ?? false;
    }

    /// <summary>
    /// 判定指针是否落在尺子 Chrome 上。
    /// </summary>
    public bool IsPointOnRulerChrome(Point posInWindow)
    {
        // Returns false whenever the ruler overlay is missing, hidden or not hit-testable,
        // whatever the probe would say.
        return TryResolveRulerChrome(posInWindow);
    }

    /// <summary>尺子 Chrome 按钮命中；拖柄不算按钮。</summary>
    public ButtonBase HitRulerChromeButton(Point posInWindow)
    {
        // Both fields are needed to transform the point into each ruler's coordinates.
        if (_rulerOverlay == null || _windowRoot == null)
            return null;
        // Buttons are only searched once the chrome probe agrees that the point is on ruler
        // chrome.
        if (!TryResolveRulerChrome(posInWindow))
            return null;
        try
        {
            // Rulers are checked top-most first, so where rulers overlap, the upper one's button
            // is returned.
            foreach (var rulerControl in GetVisibleRulerControlsTopFirst(_rulerOverlay))
            {
                var pos = _windowRoot.TransformToVisual(rulerControl).Transform(posInWindow);
                var hit = rulerControl.InputHitTest(pos);
                // Walks from the hit element up through its visual parents until it finds a button
                // or reaches the ruler control itself.
                for (DependencyObject cur = hit as DependencyObject; cur != null; cur = VisualTreeHelper.GetParent(cur))
                {
                    if (cur is ButtonBase button)
                    {
                        // A drag handle on the hit path ends the whole lookup with null, skipping
                        // both the lower rulers and the layout fallback.
                        if (Ruler.StraightRulerControl.IsDragHandleTag(button.Tag))
                            return null;
                        return button;
                    }

                    // Stopping at the ruler keeps buttons outside this ruler from being returned
                    // through an ancestor match.
                    if (ReferenceEquals(cur, rulerControl))
                        break;
                }
            }
        }
        catch
        {
            // 跨树 TransformToVisual 可能抛出，忽略
        }

        // Reached when no ruler's hit path contained a button, or when a transform threw.
        return TryHitRulerChromeButtonViaLayoutBounds(posInWindow);
    }

    private ButtonBase TryHitRulerChromeButtonViaLayoutBounds(Point posInWindow)
    {
        if (_rulerOverlay == null || _windowRoot == null)
            return null;

        // Every button rectangle grows by this many DIPs on each side, so touches slightly outside
        // a button still count.
        var inflate = ToolbarPointerMetrics.ClassicToolbarBoundsInflateDip(Window.GetWindow(_windowRoot));
        ButtonBase best = null;
        double bestDist = double.MaxValue;

        foreach (var rulerControl in GetVisibleRulerControlsTopFirst(_rulerOverlay))
        {
            var buttons = new List<ButtonBase>();
            CollectButtonBaseRecursive(rulerControl, buttons);
            // Candidates from all visible rulers compete only by distance; strict less-than keeps
            // the earlier (upper) ruler on exact ties.
            foreach (var b in buttons)
            {
                if (b.Visibility != Visibility.Visible || !b.IsHitTestVisible || b.Opacity <= 0)
                    continue;
                if (Ruler.StraightRulerControl.IsDragHandleTag(b.Tag))
                    continue;
                if (!TryGetElementRectInWindow(_windowRoot, b, out var rect))
                    continue;
                // Rect.Inflate grows each side, so a 40x40 button with inflate 6 becomes 52x52.
                rect.Inflate(inflate, inflate);
                if (!rect.Contains(posInWindow))
                    continue;

                var center = new Point(rect.X + rect.Width * 0.5, rect.Y + rect.Height * 0.5);
                // Squared distance to the center is enough for comparison. For centers at (120,20)
                // and (150,20), the point (137,20) gives 289 and 169, so the second button wins.
                var dist = (posInWindow - center).LengthSquared;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = b;
                }
            }
        }

        return best;
    }

    private static List<FrameworkElement> GetVisibleRulerControlsTopFirst(Canvas overlay)
    {
        var list = new List<FrameworkElement>();
        for (var i = 0; i < overlay.Children.Count; i++)
        {
            // Only FrameworkElement children can be ruler controls here; other children are
            // skipped.
            if (overlay.Children[i] is not FrameworkElement fe)
                continue;
            if (fe.Visibility != Visibility.Visible || !fe.IsHitTestVisible)
                continue;
            list.Add(fe);
        }

        // 按 ZIndex 降序：最上层优先判定
        list.Sort((a, b) => System.Windows.Controls.Panel.GetZIndex(b).CompareTo(System.Windows.Controls.Panel.GetZIndex(a)));
        return list;
    }

    /// <summary>指针是否落在页面预览 ScrollViewer 活跃区（系统滚轮承接）。</summary>
    public bool IsPointInPagePreviewScrollViewer(Point posInWindow)
    {
        // The test uses the viewer's layout rectangle in window coordinates, and only while the
        // viewer and its ancestors are visible and hit-testable.
        return TryGetPagePreviewScrollViewerRectInWindow(out var rect) && rect.Contains(posInWindow);
    }

    public bool IsPointInPagePreviewVerticalScrollBarBand(Point posInWindow)
    {
        if (_pagePreviewScrollViewer == null || !TryGetPagePreviewScrollViewerRectInWindow(out var viewerRect))
            return false;

        // With nothing to scroll there is no scroll bar band, so touches there are not passed
        // through as scroll bar drags.
        if (_pagePreviewScrollViewer.ScrollableHeight <= 0)
            return false;

        var inflate = ToolbarPointerMetrics.PagePreviewScrollBarTouchInflateDip(Window.GetWindow(_windowRoot));
        // Band width is the system scroll bar width plus the inflate on both sides. With a width
        // of 17 and an inflate of 6, the band is 29 DIPs wide.
        var barW = SystemParameters.VerticalScrollBarWidth + inflate * 2;
        var mirrored = _bottomToolbarControl?.IsToolbarMirrored ?? false;
        // A mirrored toolbar puts the band on the viewer's left edge; otherwise it sits on the
        // right edge.
        var barRect = mirrored
            ? new Rect(viewerRect.Left, viewerRect.Top, barW, viewerRect.Height)
            : new Rect(viewerRect.Right - barW, viewerRect.Top, barW, viewerRect.Height);
        return barRect.Contains(posInWindow);
    }

    /// <summary>预览区内：滚动条带放行；弹出菜单按钮以外的指针走系统滚动。</summary>
    public bool ShouldAllowPagePreviewScrollPassthrough(Point posInWindow)
    {
        if (!IsPointInPagePreviewScrollViewer(posInWindow))
            return false;

        // The scroll bar band always passes through, even when a flyout button overlaps it.
        if (IsPointInPagePreviewVerticalScrollBarBand(posInWindow))
            return true;

        // Inside the viewer, only a flyout button keeps the pointer from going to system
        // scrolling.
        return HitFlyoutToolbarButton(posInWindow) == null;
    }

    private bool TryGetPagePreviewScrollViewerRectInWindow(out Rect rectInWindow)
    {
        rectInWindow = default;

        if (_pagePreviewScrollViewer == null || _windowRoot == null)
            return false;

        // IsEffectivelyVisible also checks ancestors, so a collapsed parent hides the preview
        // area.
        if (!IsEffectivelyVisible(_pagePreviewScrollViewer))
            return false;

        return TryGetElementRectInWindow(_windowRoot, _pagePreviewScrollViewer, out rectInWindow);
    }

    /// <summary>
    /// Returns the single surface under the point using a fixed priority. Overlays come first
    /// because they draw above everything else, and ink is the final fallback.
    /// </summary>
    public ToolbarInputSurface Resolve(Point posInWindow)
    {
        if (_windowRoot == null)
            return ToolbarInputSurface.Other;

        // Floating layout: flyout, then bloom, then floating buttons, then icon ellipse, then ink
        // host. A floating button hit is reported as BottomToolbar.
        if (_floatingToolbarButtons != null)
        {
            if (TryResolveOverlay(_flyoutOverlay, posInWindow))
                return ToolbarInputSurface.ToolFlyout;
            if (TryResolveOverlay(_bloomOverlay, posInWindow))
                return ToolbarInputSurface.BloomToolbar;
            if (HitFloatingToolbarButton(posInWindow) != null)
                return ToolbarInputSurface.BottomToolbar;
            if (IsPointOnFloatingIconEllipse(posInWindow))
                return ToolbarInputSurface.FloatingIconEllipse;
            // Without an ink host the floating layout has no ink surface, so anything left over is
            // Other.
            if (_inkCanvasHost != null)
                return ResolveInkHostContent(posInWindow);
            return ToolbarInputSurface.Other;
        }

        // Classic layout order: flyout, bloom, bottom toolbar, ruler chrome, then ink host
        // content.
        if (TryResolveOverlay(_flyoutOverlay, posInWindow))
            return ToolbarInputSurface.ToolFlyout;
        if (TryResolveOverlay(_bloomOverlay, posInWindow))
            return ToolbarInputSurface.BloomToolbar;
        if (TryResolveBottomToolbar(posInWindow, out var bottomSurface))
            return bottomSurface;
        if (TryResolveRulerChrome(posInWindow))
            return ToolbarInputSurface.RulerChrome;

        // Whatever no foreground surface claimed is sorted into ink or Other by hit testing
        // against the registered hosts.
        return ResolveInkHostContent(posInWindow);
    }

    /// <summary>当前坐标是否允许墨迹输入（工具与手势共用）。</summary>
    public bool AllowsInkInput(Point posInWindow)
    {
        // Resolve maps hits on the bloom overlay to InkCanvas, so a second check is needed to
        // reject the bloom core, buttons and petal areas.
        if (Resolve(posInWindow) != ToolbarInputSurface.InkCanvas)
            return false;
        if (BlocksInkViaBloomOverlay(posInWindow))
            return false;
        return true;
    }

    /// <summary>气泡中心核内，或气泡按钮命中。</summary>
    public bool BlocksInkViaBloomOverlay(Point posInWindow)
    {
        // Comparing with true treats a missing probe as not blocking.
        if (_isPointOnBloomCore?.Invoke(posInWindow) == true)
            return true;
        if (HitBloomButtonViaWpfRouting(posInWindow) != null)
            return true;
        // Last resort: the overlay's own layout-bounds test, which catches petals that WPF hit
        // testing missed.
        return IsPointInBloomToolbarPetalLayoutBounds(posInWindow);
    }

    /// <summary>经 WPF InputHitTest 的气泡按钮命中。</summary>
    public Button HitBloomButtonViaWpfRouting(Point posInWindow)
    {
        if (_windowRoot == null || _bloomOverlay == null)
            return null;
        // A hidden or non-hit-testable overlay can never report a routed button hit.
        if (_bloomOverlay.Visibility != Visibility.Visible || !_bloomOverlay.IsHitTestVisible)
            return null;

        try
        {
            // The window point is converted into overlay coordinates before InputHitTest.
            var pos = _windowRoot.TransformToVisual(_bloomOverlay).Transform(posInWindow);
            var hit = _bloomOverlay.InputHitTest(pos);
            // Walks up from the hit element and returns the first Button found on the path.
            for (DependencyObject cur = hit as DependencyObject; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is Button btn)
                    return btn;
            }
        }
        catch
        {
            // ignore cross-tree transform errors
        }
        return null;
    }

    /// <summary>
    /// 气泡图层内 InputHitTest 失败时按按钮布局矩形兜底。
    /// </summary>
    public Button HitBloomButtonViaLayoutBounds(Point posInWindow)
    {
        if (_windowRoot == null || _bloomOverlay == null)
            return null;
        // Only Visibility is required here, not IsHitTestVisible, so this path can still find
        // petals when the overlay's hit testing is off.
        if (_bloomOverlay.Visibility != Visibility.Visible)
            return null;

        var inflate = ToolbarPointerMetrics.ClassicToolbarBoundsInflateDip(Window.GetWindow(_windowRoot));
        try
        {
            // Children are copied first, then scanned from the last child back, so later-added
            // children that draw above earlier ones win.
            var children = new List<UIElement>();
            for (var i = 0; i < _bloomOverlay.Children.Count; i++)
            {
                if (_bloomOverlay.Children[i] is { } child)
                    children.Add(child);
            }

            for (var i = children.Count - 1; i >= 0; i--)
            {
                // Only buttons that are direct children of the overlay are considered; nested
                // buttons are ignored here.
                if (children[i] is not Button btn)
                    continue;
                if (btn.Visibility != Visibility.Visible || btn.Opacity <= 0)
                    continue;
                if (!TryGetElementRectInWindow(_windowRoot, btn, out var rect))
                    continue;
                rect.Inflate(inflate, inflate);
                // Unlike the ruler and flyout fallbacks, the first containing rectangle wins, not
                // the one with the nearest center.
                if (rect.Contains(posInWindow))
                    return btn;
            }
        }
        catch
        {
            // ignore
        }
        return null;
    }

    /// <summary>
    /// 先走 WPF 路由命中，失败后可选布局兜底。
    /// </summary>
    public Button HitBloomButtonForPetalDispatch(Point posInWindow, bool allowLayoutBoundsFallback = true)
    {
        var btn = HitBloomButtonViaWpfRouting(posInWindow);
        if (btn != null)
            return btn;
        // With the fallback disabled, a miss by routed hit testing yields null.
        return allowLayoutBoundsFallback ? HitBloomButtonViaLayoutBounds(posInWindow) : null;
    }

    /// <summary>Window 级静态判定，供 InkCanvas 子类直接调用。</summary>
    public static bool AllowsInkInputForWindow(UIElement windowRoot, DependencyObject inkCanvasHost, DependencyObject inkCanvas, Point posInWindow)
    {
        // True when the top visible element at the point lies inside the given host, or inside the
        // canvas when no host is given.
        var hitThisCanvas = FallbackAllowsInkInput(windowRoot, inkCanvasHost, inkCanvas, posInWindow);

        ToolbarInputHitResolver hitResolver = null;
        // The resolver comes from the arbiter's dispatch context for this window. If there is
        // none, Current is used, but only for the arbiter window.
        var win = Window.GetWindow(windowRoot);
        if (win != null &&
            ToolbarPointerArbiter.TryGetToolbarDispatchContext(win, out var ctx, out _, out _) &&
            ctx != null)
        {
            hitResolver = ctx;
        }
        else if (ReferenceEquals(win, ToolbarPointerArbiter.ArbiterWindow))
        {
            hitResolver = Current;
        }

        bool allow;
        string reason;
        // A foreign blocking panel overrides everything, including a direct hit on this canvas.
        if (hitResolver != null && hitResolver.IsPointInForeignInkBlockingPanel(posInWindow, inkCanvas))
        {
            allow = false;
            reason = "foreignBlockingPanel";
        }
        else if (hitThisCanvas)
        {
            // 命中本画布时仍需排除弹出菜单与气泡。
            if (hitResolver != null &&
                (hitResolver.IsPointInOpenToolFlyout(posInWindow) || hitResolver.BlocksInkViaBloomOverlay(posInWindow)))
            {
                allow = false;
                reason = "flyoutOrBloom";
            }
            else
            {
                allow = true;
                reason = "hitThisCanvas";
            }
        }
        else if (hitResolver != null)
        {
            // The point is over another registered ink host. Ink is allowed only if this canvas
            // belongs to one of those hosts and no flyout or bloom covers it.
            if (hitResolver.IsPointOnAdditionalInkCanvasHost(posInWindow))
            {
                if (hitResolver.IsPointInOpenToolFlyout(posInWindow) ||
                    hitResolver.BlocksInkViaBloomOverlay(posInWindow))
                {
                    allow = false;
                    reason = "flyoutOrBloom";
                }
                else
                {
                    allow = hitResolver.IsCanvasOwnedByAdditionalInkHost(inkCanvas);
                    reason = allow ? "additionalHostOwnCanvas" : "additionalInkHost";
                }
            }
            else if (hitResolver.IsPointInOwnBlockingPanelOutsideInk(posInWindow, inkCanvas))
            {
                allow = false;
                reason = "ownPanelChrome";
            }
            else
            {
                // Everything else defers to the resolver's full surface resolution.
                allow = hitResolver.AllowsInkInput(posInWindow);
                reason = allow ? "resolverAllows" : "resolverDeny";
            }
        }
        else
        {
            // Without a resolver, any point that missed this canvas is denied.
            allow = false;
            reason = "noResolver";
        }

        // Logging only; it does not change the result.
        if (BoardInBoardInkDebug.ShouldLogInkGate(allow))
        {
            if (reason == "resolverDeny")
                reason = $"resolverDeny:{hitResolver.Resolve(posInWindow)}";
            // Falls back to the type name when the canvas is not a FrameworkElement.
            var canvasName = (inkCanvas as FrameworkElement)?.Name ?? inkCanvas.GetType().Name;
            BoardInBoardInkDebug.Log(
                $"InkGate canvas={canvasName} allow={allow} reason={reason} " +
                $"hitThis={hitThisCanvas} pos=({posInWindow.X:F0},{posInWindow.Y:F0}) " +
                $"visualHit={BoardInBoardInkDebug.VisualHitTag(windowRoot, posInWindow)} " +
                $"inputHit={BoardInBoardInkDebug.Fe(HitTestInputVisible(windowRoot, posInWindow)?.VisualHit as FrameworkElement)}");
        }

        return allow;
    }

    public bool IsPointOnAdditionalInkCanvasHost(Point posInWindow)
    {
        // With no additional hosts registered, the answer is always false.
        if (_windowRoot == null || _additionalInkCanvasHosts.Count == 0)
            return false;
        // Exclusion hosts win, so a browser area lying over an extra canvas is never treated as
        // ink.
        if (IsPointOnAdditionalInkExclusionHost(posInWindow))
            return false;

        // 重入时跳过 Window 级视觉命中，改用布局几何命中
        if (_windowVisualHitDepth <= 0)
        {
            try
            {
                var visualHit = HitTestInputVisible(_windowRoot, posInWindow)?.VisualHit;
                if (IsAdditionalInkCanvasHostHit(visualHit))
                    return true;
            }
            catch
            {
                // ignore
            }
        }

        // Used during nested resolution and whenever the visual hit did not match. It returns true
        // if the point is anywhere inside a host's layout rectangle, even when another element is
        // drawn above it.
        return IsPointOnAdditionalInkCanvasHostByLayout(posInWindow);
    }

    public bool IsCanvasOwnedByAdditionalInkHost(DependencyObject inkCanvas)
    {
        if (inkCanvas == null)
            return false;

        // The canvas counts as owned when it is the host itself or any visual descendant of it.
        for (var i = 0; i < _additionalInkCanvasHosts.Count; i++)
        {
            if (IsDescendantOrSelf(inkCanvas, _additionalInkCanvasHosts[i]))
                return true;
        }

        return false;
    }

    public bool IsPointInOwnBlockingPanelOutsideInk(Point posInWindow, DependencyObject inkCanvas)
    {
        if (_windowRoot == null || inkCanvas == null || _inkBlockingPanels.Count == 0)
            return false;
        // A point on an additional ink host is ink, not panel chrome, so it never counts as being
        // on the panel.
        if (IsPointOnAdditionalInkCanvasHost(posInWindow))
            return false;

        for (var i = 0; i < _inkBlockingPanels.Count; i++)
        {
            var panel = _inkBlockingPanels[i];
            // Only visible, hit-testable panels that contain this canvas are considered; foreign
            // panels are handled elsewhere.
            if (!panel.IsVisible || !panel.IsHitTestVisible || !IsDescendantOrSelf(inkCanvas, panel))
                continue;
            if (TryGetElementRectInWindow(_windowRoot, panel, out var rect) && rect.Contains(posInWindow))
                return true;
        }

        return false;
    }

    public bool IsPointInOpenToolFlyout(Point posInWindow)
    {
        // Runs the full Resolve, so this is true only when no higher-priority check claimed the
        // point first; here the flyout is the first check in both branches.
        return Resolve(posInWindow) == ToolbarInputSurface.ToolFlyout;
    }

    public bool IsPointOverMenuFlyoutRoot(Point posInWindow) => IsPointInOpenToolFlyout(posInWindow);

    /// <summary>
    /// Also true for floating buttons and additional classic buttons, because Resolve reports those
    /// as BottomToolbar.
    /// </summary>
    public bool IsPointInBottomToolbar(Point posInWindow) =>
        Resolve(posInWindow) == ToolbarInputSurface.BottomToolbar;

    public bool IsPointInBloomToolbar(Point posInWindow) =>
        Resolve(posInWindow) == ToolbarInputSurface.BloomToolbar;

    public Button HitClassicToolbarButton(Point posInWindow)
    {
        // Additional classic buttons are tested first and are not suppressed by blocking panels or
        // the ink check.
        var additional = TryHitAdditionalClassicToolbarButton(posInWindow);
        if (additional != null)
            return additional;

        // 点在可见拦墨面板内或允许墨迹时不命中按钮。
        if (IsPointInAnyVisibleInkBlockingPanel(posInWindow))
            return null;
        if (AllowsInkInput(posInWindow))
            return null;

        var ctrl = _bottomToolbarControl;
        // While the bloom is expanded, the classic buttons report no hit.
        if (ctrl != null && ctrl.IsBloomExpanded)
            return null;
        return TryHitClassicToolbarButtonAtWindowPoint(posInWindow);
    }

    public Button HitFloatingToolbarButton(Point posInWindow)
    {
        if (_windowRoot == null || _floatingToolbarButtons == null)
            return null;

        // Buttons are checked in list order, and the first hit wins even where buttons overlap.
        foreach (var button in _floatingToolbarButtons)
        {
            var hit = TryHitFloatingToolbarButtonAtWindowPoint(button, posInWindow);
            if (hit != null)
                return hit;
        }

        return null;
    }

    public bool IsPointOnFloatingIconEllipse(Point posInWindow)
    {
        return TryGetFloatingIconEllipsePoint(posInWindow, out _);
    }

    public bool TryGetFloatingIconEllipsePoint(Point posInWindow, out Point posInEllipse)
    {
        posInEllipse = default;

        if (_windowRoot == null || _floatingIconEllipseHost == null)
            return false;
        if (_floatingIconEllipseHost.Visibility != Visibility.Visible ||
            !_floatingIconEllipseHost.IsHitTestVisible ||
            _floatingIconEllipseHost.Opacity <= 0)
            return false;

        try
        {
            // Requires the point to be inside the host's bounds and on a visible, hit-testable
            // part of it before converting coordinates.
            if (!InterceptsInputWithinHost(_windowRoot, _floatingIconEllipseHost, posInWindow))
                return false;
            // The caller receives the point in the ellipse host's own coordinates.
            posInEllipse = _windowRoot.TransformToVisual(_floatingIconEllipseHost).Transform(posInWindow);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool IsPointOverToolbarButtonBounds(FrameworkElement button, Point posInWindow)
    {
        if (_windowRoot == null)
            return false;
        // Same inflated-bounds rule as the classic toolbar fallback; only the given element is
        // tested.
        var inflate = ToolbarPointerMetrics.ClassicToolbarBoundsInflateDip(Window.GetWindow(_windowRoot));
        if (!TryGetElementRectInWindow(_windowRoot, button, out var rect))
            return false;
        rect.Inflate(inflate, inflate);
        return rect.Contains(posInWindow);
    }

    public Button HitBloomToolbarButton(Point posInWindow)
    {
        // Requires Resolve to name the bloom surface first, so petals covered by a flyout are not
        // returned.
        if (Resolve(posInWindow) != ToolbarInputSurface.BloomToolbar)
            return null;
        return HitBloomButtonViaWpfRouting(posInWindow);
    }

    /// <summary>Hover probe: WPF hit-test with layout-bounds fallback.</summary>
    public Button HitBloomToolbarButtonForRealMouseHover(Point posInWindow)
    {
        // Always allows the layout fallback, so hover still finds a petal when routed hit testing
        // misses.
        return HitBloomButtonForPetalDispatch(posInWindow, allowLayoutBoundsFallback: true);
    }

    public ButtonBase HitFlyoutToolbarButton(Point posInWindow)
    {
        // Resolve runs here (inside AllowsInkInput) and again on the next check; only points
        // outside ink that resolve to the flyout continue.
        if (AllowsInkInput(posInWindow))
            return null;
        if (Resolve(posInWindow) != ToolbarInputSurface.ToolFlyout)
            return null;
        if (_windowRoot == null || _flyoutOverlay == null)
            return null;

        try
        {
            var pos = _windowRoot.TransformToVisual(_flyoutOverlay).Transform(posInWindow);
            var hit = _flyoutOverlay.InputHitTest(pos);
            // Walks up from the hit element to the first ButtonBase, so toggle buttons and other
            // ButtonBase types qualify.
            for (DependencyObject cur = hit as DependencyObject; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is ButtonBase button)
                    return button;
            }
        }
        catch
        {
            // ignore cross-tree transform errors
        }

        // Reached when the routed hit found no button, or when a transform threw.
        return TryHitFlyoutButtonViaLayoutBounds(posInWindow);
    }

    private ButtonBase TryHitFlyoutButtonViaLayoutBounds(Point posInWindow)
    {
        if (_windowRoot == null || _flyoutOverlay == null)
            return null;

        var inflate = ToolbarPointerMetrics.ClassicToolbarBoundsInflateDip(Window.GetWindow(_windowRoot));
        var buttons = new List<ButtonBase>();
        // Every ButtonBase in the flyout's visual tree is a candidate, including buttons nested
        // inside other buttons' templates.
        CollectButtonBaseRecursive(_flyoutOverlay, buttons);

        ButtonBase best = null;
        var bestDist = double.MaxValue;
        foreach (var b in buttons)
        {
            // IsEffectivelyVisible rejects buttons whose ancestors are collapsed or not
            // hit-testable.
            if (!IsEffectivelyVisible(b) || b.Opacity <= 0)
                continue;
            if (!TryGetElementRectInWindow(_windowRoot, b, out var rect))
                continue;
            rect.Inflate(inflate, inflate);
            if (!rect.Contains(posInWindow))
                continue;

            var center = new Point(rect.X + rect.Width * 0.5, rect.Y + rect.Height * 0.5);
            // As in the ruler fallback, the nearest center among the containing inflated
            // rectangles wins.
            var dist = (posInWindow - center).LengthSquared;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = b;
            }
        }

        return best;
    }

    private static void CollectButtonBaseRecursive(DependencyObject node, List<ButtonBase> list)
    {
        // The node itself is included, and recursion continues below a button.
        if (node is ButtonBase b)
            list.Add(b);

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            CollectButtonBaseRecursive(child, list);
        }
    }

    private static bool IsEffectivelyVisible(FrameworkElement fe)
    {
        // The walk stops at the first parent that is not a FrameworkElement; anything above that
        // is not checked.
        for (FrameworkElement? cur = fe; cur != null; cur = VisualTreeHelper.GetParent(cur) as FrameworkElement)
        {
            if (cur.Visibility != Visibility.Visible)
                return false;
            if (cur is UIElement u && !u.IsHitTestVisible)
                return false;
        }

        return true;
    }

    public Button HitBloomToggleButton(Point posInWindow)
    {
        // The left host is tried first; the right host is only tried when the left one gives no
        // button.
        return HitBloomToggleButtonOnHost(_bloomToolbarToggleHost, posInWindow)
               ?? HitBloomToggleButtonOnHost(_bloomToolbarToggleHostRight, posInWindow);
    }

    private static Button HitBloomToggleButtonOnHost(FrameworkElement host, Point posInWindow)
    {
        if (host == null)
            return null;

        // The root comes from the installed Current resolver, not from the instance that owns the
        // host field.
        var root = Current?._windowRoot;
        if (root == null)
            return null;

        // Hidden, non-hit-testable or fully transparent toggle hosts never report a button.
        if (host.Visibility != Visibility.Visible || !host.IsHitTestVisible || host.Opacity <= 0)
            return null;

        try
        {
            if (!InterceptsInputWithinHost(root, host, posInWindow))
                return null;

            var pos = root.TransformToVisual(host).Transform(posInWindow);
            var hit = host.InputHitTest(pos);
            // Returns the first Button on the hit path, which may be an ancestor of the element
            // actually under the pointer.
            for (DependencyObject cur = hit as DependencyObject; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is Button btn)
                    return btn;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    public ButtonBase HitToolbarButtonForHover(Point posInWindow)
    {
        // Each probe runs only when the earlier ones returned null, so bloom petals take priority
        // over toggles, classic buttons and flyout buttons.
        return HitBloomToolbarButton(posInWindow)
               ?? HitBloomButtonViaLayoutBounds(posInWindow)
               ?? HitBloomToggleButton(posInWindow)
               ?? HitClassicToolbarButton(posInWindow)
               ?? HitFlyoutToolbarButton(posInWindow);
    }

    /// <summary>Window 级命中测试：跳过不可见 / 不可命中的元素，返回最上层命中。</summary>
    public static HitTestResult HitTestInputVisible(Visual root, Point pos)
    {
        if (root == null)
            return null;

        HitTestResult result = null;
        try
        {
            VisualTreeHelper.HitTest(
                root,
                potential =>
                {
                    // Skipping self and children prunes the whole subtree, so hidden panels cannot
                    // hide their visible children from this filter.
                    if (potential is UIElement u &&
                        (!u.IsVisible || !u.IsHitTestVisible))
                    {
                        return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
                    }

                    return HitTestFilterBehavior.Continue;
                },
                hit =>
                {
                    result = hit;
                    // WPF reports hits front to back, so stopping at the first result gives the
                    // top-most element.
                    return HitTestResultBehavior.Stop;
                },
                new PointHitTestParameters(pos));
        }
        catch
        {
            // An exception during the walk returns whatever was found before it, which may be
            // null.
            return result;
        }

        return result;
    }

    public static bool FallbackAllowsInkInput(
        UIElement windowRoot,
        DependencyObject inkCanvasHost,
        DependencyObject inkCanvas,
        Point posInWindow)
    {
        try
        {
            var hitVisual = HitTestInputVisible(windowRoot, posInWindow)?.VisualHit;
            // The host, when given, defines the ink area; otherwise only hits inside the canvas
            // itself count.
            if (inkCanvasHost != null)
                return IsDescendantOrSelf(hitVisual, inkCanvasHost);
            return IsDescendantOrSelf(hitVisual, inkCanvas);
        }
        catch
        {
            // An unexpected failure allows ink rather than blocking it.
            return true;
        }
    }

    private bool TryResolveOverlay(Canvas overlay, Point posInWindow)
    {
        if (overlay == null || _windowRoot == null)
            return false;
        // A hidden or non-hit-testable overlay never intercepts input.
        if (!overlay.IsHitTestVisible || overlay.Visibility != Visibility.Visible)
            return false;

        try
        {
            var pos = _windowRoot.TransformToVisual(overlay).Transform(posInWindow);

            // Each overlay type supplies its own test in overlay-local coordinates; any other
            // Canvas never intercepts.
            return overlay switch
            {
                ToolFlyoutOverlayCanvas flyout => flyout.InterceptsInputAt(pos),
                BloomOverlayCanvas bloom => bloom.InterceptsInputViaWpfRouting(pos),
                _ => false
            };
        }
        catch
        {
            return false;
        }
    }

    private bool TryResolveRulerChrome(Point posInWindow)
    {
        if (_rulerOverlay == null)
            return false;
        if (!_rulerOverlay.IsHitTestVisible || _rulerOverlay.Visibility != Visibility.Visible)
            return false;

        // Without a chrome probe the ruler never claims the point.
        return _isPointOnRulerChromeInWindow?.Invoke(posInWindow) ?? false;
    }

    private bool TryResolveBottomToolbar(Point posInWindow, out ToolbarInputSurface surface)
    {
        // On true the surface is always BottomToolbar; the out value is also set when the method
        // returns false.
        surface = ToolbarInputSurface.BottomToolbar;
        if (_windowRoot == null)
            return false;

        // Additional classic buttons count as toolbar even while the bloom is expanded.
        if (TryHitAdditionalClassicToolbarButton(posInWindow) != null)
            return true;

        var ctrl = _bottomToolbarControl;
        // While the bloom is expanded, only the toggle hosts belong to the toolbar; the classic
        // buttons are not tested.
        if (ctrl != null && ctrl.IsBloomExpanded)
        {
            if (IsPointOnBloomToggleHost(_bloomToolbarToggleHost, posInWindow) ||
                IsPointOnBloomToggleHost(_bloomToolbarToggleHostRight, posInWindow))
                return true;
            return false;
        }

        return IsPointOnClassicToolbarButton(posInWindow);
    }

    private bool IsPointOnBloomToggleHost(FrameworkElement host, Point posInWindow)
    {
        if (_windowRoot == null || host == null)
            return false;

        // A hit counts only when a visible, hit-testable element of the host lies under the point.
        return InterceptsInputWithinHost(_windowRoot, host, posInWindow);
    }

    private bool IsPointOnClassicToolbarButton(Point posInWindow)
    {
        // Blocking panels take priority over classic buttons that sit beneath them.
        if (IsPointInAnyVisibleInkBlockingPanel(posInWindow))
            return false;
        return TryHitClassicToolbarButtonAtWindowPoint(posInWindow) != null;
    }

    private Button TryHitClassicToolbarButtonAtWindowPoint(Point posInWindow)
    {
        if (_windowRoot == null)
            return null;
        var ctrl = _bottomToolbarControl;
        var toolbarRoot = ctrl?.ClassicToolbarRoot;
        if (toolbarRoot == null)
            return null;

        // The routed hit test is tried first, and the inflated layout bounds only when it finds no
        // button.
        var visualHit = TryClassicToolbarVisualHit(posInWindow);
        if (visualHit != null)
            return visualHit;

        return TryClassicToolbarLayoutBoundsHit(posInWindow);
    }

    private Button TryHitAdditionalClassicToolbarButton(Point posInWindow)
    {
        if (_additionalClassicToolbarButtons == null || _windowRoot == null)
            return null;

        foreach (var button in _additionalClassicToolbarButtons)
        {
            // Uses the floating-button rules, so disabled buttons are never hit.
            var hit = TryHitFloatingToolbarButtonAtWindowPoint(button, posInWindow);
            if (hit != null)
                return hit;
        }

        return null;
    }

    private bool IsPointInAnyVisibleInkBlockingPanel(Point posInWindow)
    {
        if (_windowRoot == null || _inkBlockingPanels.Count == 0)
            return false;

        for (var i = 0; i < _inkBlockingPanels.Count; i++)
        {
            var panel = _inkBlockingPanels[i];
            if (!panel.IsVisible || !panel.IsHitTestVisible)
                continue;
            // Any visible, hit-testable panel counts here, whether or not it owns a canvas.
            if (TryGetElementRectInWindow(_windowRoot, panel, out var rect) && rect.Contains(posInWindow))
                return true;
        }

        return false;
    }

    private Button TryClassicToolbarVisualHit(Point posInWindow)
    {
        if (_windowRoot == null)
            return null;
        var ctrl = _bottomToolbarControl;
        var toolbarRoot = ctrl?.ClassicToolbarRoot;
        if (toolbarRoot == null)
            return null;

        try
        {
            var pos = _windowRoot.TransformToVisual(toolbarRoot).Transform(posInWindow);
            var hit = toolbarRoot.InputHitTest(pos);
            // Returns the first Button found walking up from the hit element; the walk is not
            // limited to the toolbar root.
            for (DependencyObject cur = hit as DependencyObject; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is Button btn)
                    return btn;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    private Button TryClassicToolbarLayoutBoundsHit(Point posInWindow)
    {
        if (_windowRoot == null)
            return null;
        var ctrl = _bottomToolbarControl;
        var toolbarRoot = ctrl?.ClassicToolbarRoot;
        if (toolbarRoot == null)
            return null;

        var inflate = ToolbarPointerMetrics.ClassicToolbarBoundsInflateDip(Window.GetWindow(_windowRoot));
        var buttons = new List<Button>();
        // Collects every Button below the classic toolbar root, including buttons nested in
        // templates.
        CollectClassicToolbarButtons(toolbarRoot, buttons);

        Button best = null;
        var bestDist = double.MaxValue;
        foreach (var button in buttons)
        {
            // The button's own visibility, hit-test flag and opacity are required; the rect helper
            // also demands IsVisible.
            if (button.Visibility != Visibility.Visible || !button.IsHitTestVisible || button.Opacity <= 0)
                continue;
            if (!TryGetElementRectInWindow(_windowRoot, button, out var rect))
                continue;
            rect.Inflate(inflate, inflate);
            if (!rect.Contains(posInWindow))
                continue;

            var center = new Point(rect.X + rect.Width * 0.5, rect.Y + rect.Height * 0.5);
            // The nearest center wins when inflated rectangles overlap, and strict less-than keeps
            // the first one on ties.
            var dist = (posInWindow - center).LengthSquared;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = button;
            }
        }

        return best;
    }

    private Button TryHitFloatingToolbarButtonAtWindowPoint(Button button, Point posInWindow)
    {
        // Hidden, transparent, non-hit-testable or disabled buttons are rejected before any
        // geometry.
        if (_windowRoot == null || !IsFloatingToolbarButtonHittable(button))
            return null;

        try
        {
            var pos = _windowRoot.TransformToVisual(button).Transform(posInWindow);
            var hit = button.InputHitTest(pos);
            for (DependencyObject cur = hit as DependencyObject; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                // Only a hit path that reaches this exact button counts; hits on its content
                // qualify because the walk goes upward.
                if (ReferenceEquals(cur, button))
                    return button;
            }
        }
        catch
        {
            // ignore cross-tree transform errors
        }

        // Runs when the routed hit misses, for example on a transparent part of the button. The
        // inflated rectangle then decides.
        var inflate = ToolbarPointerMetrics.ClassicToolbarBoundsInflateDip(Window.GetWindow(_windowRoot));
        if (TryGetElementRectInWindow(_windowRoot, button, out var rect))
        {
            rect.Inflate(inflate, inflate);
            if (rect.Contains(posInWindow))
                return button;
        }

        return null;
    }

    private static bool IsFloatingToolbarButtonHittable(Button button)
    {
        // IsVisible also covers collapsed ancestors, while Visibility checks only the button
        // itself.
        return button.IsVisible &&
               button.Visibility == Visibility.Visible &&
               button.IsHitTestVisible &&
               button.Opacity > 0 &&
               button.IsEnabled;
    }

    private static void CollectClassicToolbarButtons(DependencyObject node, List<Button> list)
    {
        if (node is Button button)
            list.Add(button);

        // Walks the visual tree depth first, so buttons come out in visual-tree order.
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            CollectClassicToolbarButtons(child, list);
        }
    }

    private static bool TryGetElementRectInWindow(UIElement windowRoot, FrameworkElement element, out Rect rectInWindow)
    {
        rectInWindow = default;
        try
        {
            // Zero-size or invisible elements have no usable rectangle.
            if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return false;

            var transform = element.TransformToVisual(windowRoot);
            var tl = transform.Transform(new Point(0, 0));
            var br = transform.Transform(new Point(element.ActualWidth, element.ActualHeight));
            // Rect(Point, Point) orders the two corners, so a mirrored element still gives a
            // positive-size rectangle.
            rectInWindow = new Rect(tl, br);
            // A transform that collapses the element to zero width or height is rejected.
            return rectInWindow.Width > 0 && rectInWindow.Height > 0;
        }
        catch (InvalidOperationException)
        {
            // detached visual
            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool InterceptsInputWithinHost(UIElement windowRoot, FrameworkElement host, Point posInWindow)
    {
        if (!host.IsVisible ||
            host.Visibility != Visibility.Visible ||
            host.Opacity <= 0 ||
            !host.IsHitTestVisible)
        {
            return false;
        }

        // An element that has not been laid out yet cannot intercept input.
        if (host.ActualWidth <= 0 || host.ActualHeight <= 0)
            return false;

        try
        {
            var local = windowRoot.TransformToVisual(host).Transform(posInWindow);
            // Points outside the host's own bounds are rejected before the more costly hit test.
            if (local.X < 0 || local.Y < 0 || local.X > host.ActualWidth || local.Y > host.ActualHeight)
                return false;

            // Hit testing starts at the host, so only the host's own visible, hit-testable content
            // counts.
            return HitTestInputVisible(host, local) != null;
        }
        catch
        {
            return false;
        }
    }

    private ToolbarInputSurface ResolveInkHostContent(Point posInWindow)
    {
        // Without an ink host or root, the remaining area is treated as ink everywhere.
        if (_inkCanvasHost == null || _windowRoot == null)
            return ToolbarInputSurface.InkCanvas;

        // Inside a nested call, layout-only geometry is used instead of another window hit test.
        if (_windowVisualHitDepth > 0)
            return ResolveInkHostContentWithoutVisualHit(posInWindow);

        try
        {
            // The counter goes up inside try, and finally brings it back down on every return and
            // exception path.
            _windowVisualHitDepth++;
            var visualHit = HitTestInputVisible(_windowRoot, posInWindow)?.VisualHit;
            if (IsDescendantOrSelf(visualHit, _inkCanvasHost))
                return ToolbarInputSurface.InkCanvas;
            if (IsAdditionalInkCanvasHostHit(visualHit))
                return ToolbarInputSurface.InkCanvas;
            // Bloom overlay hits count as ink here; AllowsInkInput rejects the bloom core, buttons
            // and petals afterwards.
            if (_bloomOverlay != null && IsDescendantOrSelf(visualHit, _bloomOverlay))
                return ToolbarInputSurface.InkCanvas;
            // IsDescendantOrSelf returns false for a null gap host, so no null check is needed.
            if (IsDescendantOrSelf(visualHit, _bottomToolbarGapHost))
                return ToolbarInputSurface.InkCanvas;
            if (_bottomToolbarHost != null && IsDescendantOrSelf(visualHit, _bottomToolbarHost))
            {
                var ctrl = _bottomToolbarControl;
                // The && binds before the ||. Toolbar background counts as ink while the bloom is
                // expanded, or when no classic button is under the point; a point on a classic
                // button falls through.
                if (ctrl != null && ctrl.IsBloomExpanded || !IsPointOnClassicToolbarButton(posInWindow))
                    return ToolbarInputSurface.InkCanvas;
            }
        }
        catch
        {
            // A failed hit test resolves to ink.
            return ToolbarInputSurface.InkCanvas;
        }
        finally
        {
            _windowVisualHitDepth--;
        }

        // Runs after the counter is lowered, so this additional-host check can still use a real
        // window hit test.
        if (IsPointOnAdditionalInkCanvasHost(posInWindow))
            return ToolbarInputSurface.InkCanvas;

        return ToolbarInputSurface.Other;
    }

    private ToolbarInputSurface ResolveInkHostContentWithoutVisualHit(Point posInWindow)
    {
        // The extra-host check is layout-only here because the counter is still above zero.
        if (IsPointOnAdditionalInkCanvasHost(posInWindow))
            return ToolbarInputSurface.InkCanvas;

        if (_bottomToolbarHost != null &&
            InterceptsInputWithinHost(_windowRoot, _bottomToolbarHost, posInWindow))
        {
            var ctrl = _bottomToolbarControl;
            // Same precedence as the visual path: an expanded bloom, or no button under the point,
            // means ink.
            if (ctrl != null && ctrl.IsBloomExpanded || !IsPointOnClassicToolbarButton(posInWindow))
                return ToolbarInputSurface.InkCanvas;
        }

        if (_bloomOverlay != null &&
            InterceptsInputWithinHost(_windowRoot, _bloomOverlay, posInWindow))
        {
            var local = _windowRoot.TransformToVisual(_bloomOverlay).Transform(posInWindow);
            // Inside the bloom overlay's area, only spots the overlay does not intercept count as
            // ink; intercepted spots fall through.
            if (!_bloomOverlay.InterceptsInputAt(local))
                return ToolbarInputSurface.InkCanvas;
        }

        // Plain windows with neither a bottom toolbar nor floating buttons: anything inside the
        // ink host is ink.
        if (_bottomToolbarHost == null && _floatingToolbarButtons == null &&
            _inkCanvasHost is FrameworkElement inkHost &&
            InterceptsInputWithinHost(_windowRoot, inkHost, posInWindow))
        {
            return ToolbarInputSurface.InkCanvas;
        }

        if (_floatingToolbarButtons != null && _windowRoot != null &&
            _inkCanvasHost is FrameworkElement floatingInkHost &&
            InterceptsInputWithinHost(_windowRoot, floatingInkHost, posInWindow))
        {
            // In the floating layout, the icon ellipse and petal layout areas are excluded from
            // the ink host.
            if (!IsPointOnFloatingIconEllipse(posInWindow) &&
                !IsPointInBloomToolbarPetalBounds(posInWindow))
            {
                return ToolbarInputSurface.InkCanvas;
            }
        }

        return ToolbarInputSurface.Other;
    }

    private bool IsPointInBloomToolbarPetalBounds(Point posInWindow) =>
        IsPointInBloomToolbarPetalLayoutBounds(posInWindow);

    internal bool IsPointInBloomToolbarPetalLayoutBounds(Point posInWindow)
    {
        if (_windowRoot == null || _bloomOverlay == null)
            return false;
        if (_bloomOverlay.Visibility != Visibility.Visible || !_bloomOverlay.IsHitTestVisible)
            return false;

        try
        {
            // The overlay's layout-bounds test works in overlay-local coordinates, so the point is
            // converted first.
            var local = _windowRoot.TransformToVisual(_bloomOverlay).Transform(posInWindow);
            return _bloomOverlay?.InterceptsInputAtLayoutBounds(local)
                   ?? ToolbarOverlayHitTest.InterceptsInputAtLayoutBoundsOnly(_bloomOverlay, local);
        }
        catch
        {
            return false;
        }
    }

    private bool IsAdditionalInkCanvasHostHit(DependencyObject hitVisual)
    {
        for (var i = 0; i < _additionalInkCanvasHosts.Count; i++)
        {
            var host = _additionalInkCanvasHosts[i];
            // Hosts that are not UIElements are always checked; UIElement hosts must be visible
            // and hit-testable.
            if (host is not UIElement ue || (ue.IsVisible && ue.IsHitTestVisible))
            {
                if (IsDescendantOrSelf(hitVisual, host))
                    return true;
            }
        }

        return false;
    }

    private bool IsPointOnAdditionalInkCanvasHostByLayout(Point posInWindow)
    {
        if (_windowRoot == null)
            return false;

        for (var i = 0; i < _additionalInkCanvasHosts.Count; i++)
        {
            // Hosts without a layout size cannot be checked by rectangle and are skipped.
            if (_additionalInkCanvasHosts[i] is not FrameworkElement fe)
                continue;
            if (!fe.IsVisible || !fe.IsHitTestVisible)
                continue;

            if (IsPointInElementLayout(_windowRoot, fe, posInWindow))
                return true;
        }

        return false;
    }

    private bool IsPointOnAdditionalInkExclusionHost(Point posInWindow)
    {
        if (_windowRoot == null || _additionalInkExclusionHosts.Count == 0)
            return false;

        for (var i = 0; i < _additionalInkExclusionHosts.Count; i++)
        {
            var fe = _additionalInkExclusionHosts[i];
            // Only IsVisible is required, so an exclusion host still excludes ink while its hit
            // testing is off.
            if (!fe.IsVisible)
                continue;
            if (IsPointInElementLayout(_windowRoot, fe, posInWindow))
                return true;
        }

        return false;
    }

    private static bool IsPointInElementLayout(UIElement windowRoot, FrameworkElement element, Point posInWindow)
    {
        // Transparent or hidden elements have no layout area for this check.
        if (!element.IsVisible ||
            element.Visibility != Visibility.Visible ||
            element.Opacity <= 0)
        {
            return false;
        }

        if (!TryGetElementRectInWindow(windowRoot, element, out var rect))
            return false;

        return rect.Contains(posInWindow);
    }

    private static bool IsDescendantOrSelf(DependencyObject child, DependencyObject ancestor)
    {
        if (ancestor == null || child == null)
            return false;

        // Walks visual parents only; logical-only relationships such as popup content are not
        // followed.
        for (var cur = child; cur != null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (ReferenceEquals(cur, ancestor))
                return true;
        }

        return false;
    }
}

/// <summary>工具条输入命中面。</summary>
public enum ToolbarInputSurface
{
    /// <summary>
    /// The only surface for which AllowsInkInput can return true.
    /// </summary>
    InkCanvas,
    /// <summary>
    /// Returned when there is no root, or when nothing claimed the point and no ink host covers it.
    /// </summary>
    Other,
    ToolFlyout,
    BloomToolbar,
    /// <summary>
    /// Also reported for floating buttons and additional classic toolbar buttons.
    /// </summary>
    BottomToolbar,
    /// <summary>
    /// Only produced in the floating-toolbar branch of Resolve.
    /// </summary>
    FloatingIconEllipse,
    BloomToggle,
    /// <summary>
    /// Only produced in the classic branch, after the flyout, the bloom and the bottom toolbar have
    /// all declined the point.
    /// </summary>
    RulerChrome
}
