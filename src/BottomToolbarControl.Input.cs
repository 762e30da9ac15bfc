/*
 * Handles the toolbar's input wiring. InitializeInput stores the host's callbacks and hooks five
 * border size events, which re-clip the overlay and notify the host. It also hooks Loaded and
 * touch/stylus preview events, and sets up mouse-only hover once the owner window has loaded. A
 * touch or stylus press releases the canvas capture twice: once immediately and once queued,
 * unless the stylus is the eraser being tracked. HitTestCore lets the control be hit only over a
 * Button inside ClassicToolbarRoot. WireButton filters clicks through ClickGuard before the
 * handler runs.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen;

public partial class BottomToolbarControl
{
    public BottomToolbarControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only the first call does anything. Later calls keep the original callbacks and subscriptions
    /// and ignore their arguments, so handlers are never attached twice.
    /// </summary>
    public void InitializeInput(
        Window ownerWindow,
        Action onToolbarBorderLayoutChanged,
        Func<int, bool>? isTrackingEraserStylus,
        Action? releaseCanvasCapture)
    {
        if (_inputInitialized) return;
        _inputInitialized = true;

        _onToolbarBorderLayoutChanged = onToolbarBorderLayoutChanged;
        _isTrackingEraserStylus = isTrackingEraserStylus;
        _releaseCanvasCapture = releaseCanvasCapture;

        LeftToolbarBorder.SizeChanged += OnToolbarBorderSizeChanged;
        CenterToolbarBorder.SizeChanged += OnToolbarBorderSizeChanged;
        RightToolbarBorder.SizeChanged += OnToolbarBorderSizeChanged;
        MirrorToolbarToggleHostLeft.SizeChanged += OnToolbarBorderSizeChanged;
        MirrorToolbarToggleHostRight.SizeChanged += OnToolbarBorderSizeChanged;
        // Stylus gesture flags are set on Loaded rather than here, so they apply to the loaded
        // control.
        Loaded += OnLoadedDisableStylusGestures;
        PreviewTouchDown += OnPreviewTouchDownReleaseCanvasCapture;
        PreviewStylusDown += OnPreviewStylusDownReleaseCanvasCapture;

        // The hover wiring needs a loaded owner window, so it runs now or is deferred to that
        // window's Loaded event.
        if (ownerWindow.IsLoaded)
            WireOwnerMouseOnlyHover(ownerWindow);
        else
            ownerWindow.Loaded += (_, _) => WireOwnerMouseOnlyHover(ownerWindow);
    }

    /// <summary>
    /// A click runs the handler only if ClickGuard has no pending block to consume and lets the
    /// button enter its business click. The finally block pairs ExitBusinessClick with a successful
    /// enter, even when the handler throws.
    /// </summary>
    public static void WireButton(Button button, RoutedEventHandler clickHandler)
    {
        // A null button is ignored, so callers can pass optional buttons unchecked.
        if (button is null) return;
        ClickGuard.Attach(button, clickHandler);
        button.Click += (s, e) =>
        {
            if (s is not Button b)
                return;
            if (ClickGuard.ConsumeBlock(b))
                return;
            if (!ClickGuard.TryEnterBusinessClick(b))
                return;
            try
            {
                clickHandler(s, e);
            }
            finally
            {
                ClickGuard.ExitBusinessClick(b);
            }
        };
    }

    /// <summary>
    /// Lists buttons from the bloom overlay when expanded, otherwise from ClassicToolbarRoot in
    /// visual-tree order, then appends the non-null extras. Example: expanded, overlay null, extras
    /// (a, null, b) gives [a, b].
    /// </summary>
    internal static IReadOnlyList<Button> EnumerateToolbarTouchTargets(
        BottomToolbarControl host,
        ToolbarBloomOverlay? bloomOverlay,
        params Button?[] additional)
    {
        var ordered = new List<Button>();
        if (host.IsBloomExpanded)
            bloomOverlay?.CollectTouchTargetButtons(ordered);
        else if (host.ClassicToolbarRoot != null)
            CollectToolbarButtons(host.ClassicToolbarRoot, ordered);

        foreach (Button? button in additional)
        {
            if (button != null)
                ordered.Add(button);
        }

        return ordered;
    }

    /// <summary>
    /// Unlike the touch-target variant, this always reads ClassicToolbarRoot whatever the bloom
    /// state.
    /// </summary>
    internal static IReadOnlyList<Button> EnumerateToolbarButtons(
        BottomToolbarControl host,
        params Button?[] additional)
    {
        var ordered = new List<Button>();
        if (host.ClassicToolbarRoot != null)
            CollectToolbarButtons(host.ClassicToolbarRoot, ordered);

        foreach (Button? button in additional)
        {
            if (button != null)
                ordered.Add(button);
        }

        return ordered;
    }

    /// <summary>
    /// Pre-order depth-first walk: a button is added before any buttons nested inside its template.
    /// </summary>
    private static void CollectToolbarButtons(DependencyObject node, List<Button> list)
    {
        if (node is Button button)
            list.Add(button);

        int childCount = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < childCount; i++)
            CollectToolbarButtons(VisualTreeHelper.GetChild(node, i), list);
    }

    private void OnToolbarBorderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only Border senders get clipped; the host callback still fires after each clip.
        if (sender is not Border border) return;
        ApplyToolbarBorderClip(border);
        _onToolbarBorderLayoutChanged?.Invoke();
    }

    /// <summary>
    /// Acts only when the border has a nonzero laid-out size and its child is a Grid whose second
    /// child is a Border. That overlay is clipped to a rounded rectangle of its own RenderSize
    /// (radius 6 by default), so it cannot paint past the rounded corners.
    /// </summary>
    internal static void ApplyToolbarBorderClip(Border border, double cornerRadius = 6)
    {
        if (border.ActualWidth <= 0 || border.ActualHeight <= 0) return;
        if (border.Child is Grid grid)
        {
            var children = grid.Children;
            if (children is { Count: > 1 })
            {
                if (grid.Children[1] is Border overlay)
                {
                    overlay.Clip = new RectangleGeometry(
                        new Rect(overlay.RenderSize),
                        cornerRadius,
                        cornerRadius);
                }
            }
        }
    }

    private void WireOwnerMouseOnlyHover(Window ownerWindow)
    {
        ToolbarMouseOnlyHover.WireWindow(ownerWindow);
        ToolbarMouseOnlyHover.WireToolbarHost(this);
    }

    private void OnPreviewTouchDownReleaseCanvasCapture(object sender, TouchEventArgs e)
    {
        ReleaseCanvasCaptureUnlessEraserStylus();
    }

    private void OnPreviewStylusDownReleaseCanvasCapture(object sender, StylusDownEventArgs e)
    {
        // Touch gives no id, so touch always releases; a stylus passes its device id so an eraser
        // stylus already being tracked keeps the capture.
        ReleaseCanvasCaptureUnlessEraserStylus(e.StylusDevice?.Id);
    }

    private void ReleaseCanvasCaptureUnlessEraserStylus(int? stylusId = null)
    {
        if (stylusId.HasValue && _isTrackingEraserStylus?.Invoke(stylusId.Value) == true)
            return;

        // The release runs now and again after the current input has been dispatched, at Input
        // priority. The queued call is skipped once dispatcher shutdown has begun.
        _releaseCanvasCapture?.Invoke();
        var dispatcher = Dispatcher;
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;
        dispatcher.BeginInvoke(
            () => _releaseCanvasCapture?.Invoke(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The bloom canvas gets the same capture-release handlers, so presses on bloom buttons behave
    /// like presses on the classic bars.
    /// </summary>
    public void WireBloomOverlayInput(BloomOverlayCanvas bloomHost)
    {
        bloomHost.PreviewTouchDown += OnPreviewTouchDownReleaseCanvasCapture;
        bloomHost.PreviewStylusDown += OnPreviewStylusDownReleaseCanvasCapture;
    }

    /// <summary>
    /// Gaps between buttons return null, so input there reaches whatever lies below the toolbar. A
    /// hidden or non-hit-testable control, a missing root, or a failed transform also yields null.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        if (!IsHitTestVisible || Visibility != Visibility.Visible)
            return null;
        if (ClassicToolbarRoot == null)
            return null;

        try
        {
            // The transform maps root coordinates into this control; its inverse brings the hit
            // point into root coordinates. The raw point is used when there is no inverse.
            GeneralTransform? toToolbar = ClassicToolbarRoot.TransformToVisual(this);
            Point pointInToolbar =
                toToolbar?.Inverse != null
                    ? toToolbar.Inverse.Transform(hitTestParameters.HitPoint)
                    : hitTestParameters.HitPoint;

            var hit = VisualTreeHelper.HitTest(ClassicToolbarRoot, pointInToolbar);
            if (hit?.VisualHit == null
                || FindToolbarButtonAncestor(hit.VisualHit) == null)
            {
                return null;
            }

            return hit;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the node itself if it is a Button, else the nearest Button up the visual tree, or
    /// null at the root.
    /// </summary>
    private static Button? FindToolbarButtonAncestor(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is Button b)
                return b;
            node = VisualTreeHelper.GetParent(node);
        }

        return null;
    }
}
