/*
 * Hosts a second whiteboard as a panel on a parent Canvas, shown either windowed (centered,
 * draggable and clamped) or fullscreen (filling the host). The constructor wires the chrome and
 * creates the ink adapter and the wet-ink plug-in. Loaded sizes the logical canvas to the host,
 * loads the session's current page and hooks the host, window and feedback. ShowForUser and
 * HideKeepingSession arm and disarm ink, and ClosePermanently tears it down. Strokes live per page
 * in the shared session, each committed change is persisted and pushed as a before/after undo
 * snapshot, and canvas resizes rescale strokes, snapshots and stored pages together.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CalmeFen.Ink;
using CalmeFen.Toolbar;
using CalmeFen.Toolbar.Pointer;
using CalmeFen.Undo;

using WpfCursors = System.Windows.Input.Cursors;
using WpfMouseCursor = System.Windows.Input.Cursor;

namespace CalmeFen.BoardInBoard;

/// <summary>Embedded whiteboard-in-whiteboard panel.</summary>
public partial class BoardInBoardPanel : UserControl
{
    /// <summary>
    /// Tag value that marks a selected Pen or Eraser toggle; the tag is cleared to null otherwise.
    /// </summary>
    private const string ToolbarToggleSelectedTag = "ToolbarSelected";

    /// <summary>
    /// Default windowed size as a share of the host: a 1920×1080 host gives 864×594, centered at
    /// (528, 243).
    /// </summary>
    private const double DefaultWidthFraction = 0.45;
    private const double DefaultHeightFraction = 0.55;
    /// <summary>
    /// Corner radius of the windowed frame, its shadow and its clip; fullscreen uses square
    /// corners.
    /// </summary>
    private const double WindowedCornerRadius = 8d;
    /// <summary>
    /// Toolbar cluster corner radius in the compact windowed layout, next to the larger fullscreen
    /// radius.
    /// </summary>
    private const double CompactToolbarCornerRadius = 3d;
    private const double FullscreenToolbarCornerRadius = 6d;
    /// <summary>
    /// Fixed square button size in the compact layout; the full layout uses resource sizes instead.
    /// </summary>
    private const double CompactToolbarButtonDip = 32d;

    /// <summary>
    /// Session that holds the pages, the current index and the canvas size; it is kept across hides
    /// of this panel.
    /// </summary>
    private readonly BoardInBoardSession _session;
    private Brush? _boardBrush;
    /// <summary>
    /// Set only by ApplyFullscreenChrome; chrome, layout, clamping and hit tests all read it.
    /// </summary>
    private bool _isFullscreen;
    /// <summary>
    /// Last windowed left, top and size, restored after fullscreen. _hasWindowedBounds says whether
    /// it has been set yet.
    /// </summary>
    private Rect _windowedBounds;
    private bool _hasWindowedBounds;
    /// <summary>
    /// Set while EnterWindowed restores bounds, so SizeChanged events fired during that restore do
    /// not overwrite the saved bounds.
    /// </summary>
    private bool _suppressWindowedBoundsPersist;
    /// <summary>
    /// Windowed bounds captured on entering fullscreen; EnterWindowed prefers them over
    /// _windowedBounds.
    /// </summary>
    private Rect _windowedBoundsBeforeFullscreen;
    private bool _hasWindowedBoundsBeforeFullscreen;

    // ---- Pen / eraser state ----

    /// <summary>Instrument pen DIP width at the Full HD reference size.</summary>
    private float _penWidth = 4f;
    private Color _penColor = Colors.White;
    private float _highlighterWidth = 16f;
    private Color _highlighterColor = Color.FromArgb(80, 253, 216, 53);
    /// <summary>
    /// Eraser radius at the Full HD reference, scaled the same way as the pen width.
    /// </summary>
    private float _eraserRadius = 52f;
    private bool _highlighterEnabled;
    private bool _rotateObjectEraser;
    private bool _allowSystemTouch;
    /// <summary>
    /// Size threshold for large-contact auto erase; the window erase path clamps it to 1..2000
    /// where it is used.
    /// </summary>
    private int _largeTouchEraserThreshold = 20;
    private readonly UndoController _undoController = new();
    private InkCanvasStrokeAdapter? _inkAdapter;
    /// <summary>
    /// Private copy of the connected touch product names, handed to the adapter and to the wet-ink
    /// style snapshot.
    /// </summary>
    private IReadOnlyList<string> _connectedTouchProductNames = Array.Empty<string>();

    // Window-level stroke fallback for pen and touch contacts.
    private const int WindowInkSourceDeviceId = 0x5B10;
    private const double WindowTouchStylusAdoptMaxDistancePx = 80.0;
    /// <summary>
    /// Maps a contact id to the wet-ink key of its window-fed stroke; a contact is inking exactly
    /// when it has an entry here.
    /// </summary>
    private readonly Dictionary<int, int> _windowInkHwByContact = new();
    /// <summary>
    /// Last canvas position of each window-fed contact, shared by ink and erase, and used to find
    /// the touch contact nearest a pen down.
    /// </summary>
    private readonly Dictionary<int, Point> _windowInkLastCanvas = new();
    /// <summary>
    /// Contacts whose stroke came from touch events rather than the stylus path.
    /// </summary>
    private readonly HashSet<int> _windowInkFromTouch = new();
    /// <summary>
    /// Contacts currently in a host-fed erase session.
    /// </summary>
    private readonly HashSet<int> _windowEraseByContact = new();
    private readonly HashSet<int> _windowEraseFromTouch = new();

    // ---- Wet ink (live preview) ----

    private InkPreviewDispatcherManager? _wetInkPreviewDispatcher;
    private FloatingLineVisualHost? _wetPreviewHost;
    private XsWetInkStylusPlugIn? _wetInkPlugIn;
    /// <summary>
    /// Guards SetupWetInk so it runs once; TeardownWetInk clears it again.
    /// </summary>
    private bool _wetInkInitialized;
    private bool _inkStrokeScaleHooked;
    /// <summary>
    /// Canvas size that the current stroke coordinates belong to; a value below 1 means no baseline
    /// exists yet.
    /// </summary>
    private double _inkStrokeScaleLastCanvasW;
    private double _inkStrokeScaleLastCanvasH;
    private bool _inkMouseArrowHooked;
    private bool _touchHidesCursorHooked;
    /// <summary>
    /// Physical board size provider handed to the adapter, kept so an adapter created later also
    /// receives it.
    /// </summary>
    private Func<TouchBoardPhysicalMmQuery, (int Width, int Height)>? _boardMmProvider;

    /// <summary>
    /// Needs a session and starts collapsed until ShowForUser. InkClipHost is pointed at InkCanvas
    /// first, and chrome is wired before ink is initialized.
    /// </summary>
    internal BoardInBoardPanel(BoardInBoardSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        InitializeComponent();
        if (InkClipHost is not null)
            InkClipHost.InkTarget = InkCanvas;
        Visibility = Visibility.Collapsed;
        Loaded += BoardInBoardPanel_Loaded;
        Unloaded += BoardInBoardPanel_Unloaded;
        // Each size change of the panel tries to record the windowed bounds, subject to the checks
        // in RememberWindowedBoundsIfNeeded.
        SizeChanged += (_, _) => RememberWindowedBoundsIfNeeded();
        WireChromeButtons();
        WireChromePointerFallback();
        InitializeInk();
    }

    /// <summary>
    /// Raised with the new state on chrome changes, with the current state when shown, and with
    /// false on hide and on close.
    /// </summary>
    internal event Action<bool>? FullscreenChanged;
    internal event Action? PenMenuRequested;
    internal event Action? EraserMenuRequested;
    /// <summary>
    /// Raised after the panel is clamped into the host or laid out fullscreen.
    /// </summary>
    internal event Action? ChromeLayoutChanged;

    internal bool IsFullscreen => _isFullscreen;

    /// <summary>
    /// Element that callers use as the ink hit-test target.
    /// </summary>
    internal FrameworkElement InkHitTestHost => InkClipHost;

    /// <summary>
    /// Stores a copy of the names and passes it on to the adapter; a null or empty list becomes an
    /// empty array.
    /// </summary>
    internal void SetConnectedTouchProductNames(IReadOnlyList<string> names)
    {
        _connectedTouchProductNames = CopyConnectedTouchProductNames(names);
        _inkAdapter?.SetConnectedTouchProductNames(_connectedTouchProductNames);
    }

    /// <summary>
    /// The copy keeps later changes to the caller's list out of this panel, and null entries become
    /// empty strings.
    /// </summary>
    private static IReadOnlyList<string> CopyConnectedTouchProductNames(IReadOnlyList<string>? names)
    {
        if (names is null || names.Count == 0)
            return Array.Empty<string>();
        var copy = new string[names.Count];
        for (int i = 0; i < names.Count; i++)
            copy[i] = names[i] ?? string.Empty;
        return copy;
    }

    /// <summary>
    /// Wires pen rescaling on host resize, creates the adapter and wet ink, then hooks stroke
    /// rescaling and cursor handling. Called once, from the constructor.
    /// </summary>
    private void InitializeInk()
    {
        // Refresh pen widths when the ink host is resized.
        if (InkHost is not null)
            InkHost.SizeChanged += (_, _) =>
            {
                ApplyPenToAdapter();
            };

        EnsureInkAdapter();

        // Scale existing strokes when the canvas size changes.
        WireInkStrokeScaleOnCanvasSize();

        WireMouseArrowCursor();
        WireTouchHidesCursorUntilMouse();
    }

    /// <summary>
    /// Full configuration from the main board. Values are stored first so an adapter created later
    /// picks them up, an existing adapter gets them right away, and the background is applied in
    /// either case.
    /// </summary>
    internal void ConfigureInkFromMain(
        float penWidth,
        Color penColor,
        float eraserRadius,
        Color background,
        bool allowSystemTouch,
        bool rotateObjectEraser,
        int largeTouchEraserThreshold,
        Func<TouchBoardPhysicalMmQuery, (int Width, int Height)> boardMmProvider)
    {
        _penWidth = penWidth;
        _penColor = penColor;
        _eraserRadius = eraserRadius;
        _allowSystemTouch = allowSystemTouch;
        _rotateObjectEraser = rotateObjectEraser;
        _largeTouchEraserThreshold = largeTouchEraserThreshold;
        _boardMmProvider = boardMmProvider;

        ApplyBoardBackground(background);
        if (_inkAdapter is not null)
        {
            _inkAdapter.AcceptSystemTouch = allowSystemTouch;
            _inkAdapter.RotateObjectEraserEnabled = rotateObjectEraser;
            _inkAdapter.SetLargeTouchEraserThreshold(largeTouchEraserThreshold);
            _inkAdapter.BoardPhysicalSizeMmProvider = boardMmProvider;
            ApplyPenToAdapter();
        }
    }

    /// <summary>Applies the verified system-touch capability; aborts transient wet strokes when touch is disallowed.</summary>
    internal void SyncVerifiedTouchCapability(bool allow)
    {
        _allowSystemTouch = allow;
        if (_inkAdapter is not null)
            _inkAdapter.AcceptSystemTouch = allow;
        if (!allow)
            _wetInkPlugIn?.AbortTransientWetStrokes();
    }

    /// <summary>
    /// Stores the option and forwards it to the adapter if one exists.
    /// </summary>
    internal void SyncRotateObjectEraser(bool enabled)
    {
        _rotateObjectEraser = enabled;
        if (_inkAdapter is not null)
            _inkAdapter.RotateObjectEraserEnabled = enabled;
    }

    internal void SyncLargeTouchEraserThreshold(int pixels)
    {
        _largeTouchEraserThreshold = pixels;
        _inkAdapter?.SetLargeTouchEraserThreshold(pixels);
    }

    // ---- Ink adapter ----

    private void EnsureInkAdapter()
    {
        // The preview shapes get their fill on every call, even when the adapter already exists.
        if (EraserPreviewEllipse is not null)
            EraserPreviewEllipse.Fill = InkEraserPreviewChrome.FillBrush;
        if (EraserPreviewRect is not null)
            EraserPreviewRect.Fill = InkEraserPreviewChrome.FillBrush;

        // The adapter is created only once, and only when a canvas exists.
        if (_inkAdapter is not null || InkCanvas is null) return;

        // The adapter commits strokes through PushStrokeToUndoWithCap, filters strokes through the
        // undo controller and reports erase sessions as before/after lists for undo.
        _inkAdapter = new InkCanvasStrokeAdapter(
            InkCanvas,
            PushStrokeToUndoWithCap,
            strokes => _undoController.FilterRemoveAddStrokes(strokes),
            OnEraserUndoSessionCommitted,
            true);

        // Starts in pen mode with the stored settings, so configuration that arrived before the
        // adapter existed still applies.
        _inkAdapter.IsPenMode = true;
        _inkAdapter.ToolEraserMode = false;
        _inkAdapter.SelectToolMode = false;
        _inkAdapter.CaptureDigitizerDuringStroke = true;
        _inkAdapter.AcceptSystemTouch = _allowSystemTouch;
        _inkAdapter.SetLargeTouchEraserThreshold(_largeTouchEraserThreshold);
        _inkAdapter.RotateObjectEraserEnabled = _rotateObjectEraser;
        _inkAdapter.BoardPhysicalSizeMmProvider = _boardMmProvider;
        _inkAdapter.SetConnectedTouchProductNames(_connectedTouchProductNames);

        _inkAdapter.EraserPreviewChanged += InkAdapter_EraserPreviewChanged;
        _inkAdapter.EraserPreviewEnded += InkAdapter_EraserPreviewEnded;

        ApplyPenToAdapter();
        // Wet ink is set up after the adapter because it reads adapter modes and installs adapter
        // callbacks.
        SetupWetInk();

        if (_inkAdapter is not null && EraserPreviewCanvas is not null)
        {
            // The adapter's dry visual root is shown in the eraser preview canvas, stretched to
            // fill it and kept out of hit testing.
            var adapterDryHost = new DryLiveVisualHostElement(
                _inkAdapter.DryLiveVisualRoot)
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false
            };
            EraserPreviewCanvas.Children.Add(adapterDryHost);
        }
    }

    private void SetupWetInk()
    {
        // Runs once, and only when both the canvas and the adapter exist.
        if (_wetInkInitialized || InkCanvas is null || _inkAdapter is null)
            return;

        // Park built-in dynamic ink before cloning plugins.
        InkCanvasBuiltInDynamicInkSuppressor.TryStop(InkCanvas);

        _wetPreviewHost = new FloatingLineVisualHost();
        _wetInkPreviewDispatcher = new InkPreviewDispatcherManager();

        // The preview host starts with the canvas's default attributes; ApplyPenToAdapter replaces
        // them later.
        _wetPreviewHost.SetFrozenDrawingAttributes(InkCanvas.DefaultDrawingAttributes);
        _wetPreviewHost.AttachToInkPresenter(InkCanvas);
        _wetPreviewHost.AttachInkThread(_wetInkPreviewDispatcher, Dispatcher);

        // Finished wet strokes are committed to InkCanvas and recorded for undo through the same
        // path as adapter strokes.
        var commitTarget = new InkCanvasStrokeCommitTarget(
            InkCanvas,
            PushStrokeToUndoWithCap);

        _wetInkPlugIn = new XsWetInkStylusPlugIn(
            _wetPreviewHost,
            _wetInkPreviewDispatcher,
            commitTarget,
            () =>
            {
                // The plug-in queries this callback: it gives pen strokes without an adapter, and
                // none when system touch is off, in select mode, or while an eraser contact or the
                // eraser tool is active.
                if (_inkAdapter is null)
                    return WetInkPresentationMode.PenStroke;
                if (!_inkAdapter.AcceptSystemTouch)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.SelectToolMode)
                    return WetInkPresentationMode.None;
                if (_inkAdapter.IsEraserContactActive || _inkAdapter.ToolEraserMode)
                    return WetInkPresentationMode.None;
                return WetInkPresentationMode.PenStroke;
            });

        _wetInkPlugIn.SkipDryCommitWhenTargetUnverified = false;

        _wetInkPlugIn.BindCommitTargetCanvas(InkCanvas);

        // These callbacks let the adapter abort transient wet strokes and ask whether wet strokes
        // are active, optionally excluding one stylus id.
        _inkAdapter.RequestAbortTransientWetInk = () =>
            _wetInkPlugIn?.AbortTransientWetStrokes();
        _inkAdapter.HasActiveWetInkDrawing = excludeStylusId => excludeStylusId is { } ex
            ? _wetInkPlugIn?.HasActiveWetStrokesOtherThan(ex) == true
            : _wetInkPlugIn?.HasActiveWetStrokes == true;

        _wetInkInitialized = true;
        // Prewarming is queued at Loaded priority instead of running inside the constructor.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
            () => _wetPreviewHost?.PrewarmInkVisualPipeline());
    }

    /// <summary>
    /// Disarms ink input while the panel is hidden: ends window-fed contacts and transient
    /// wet strokes, disables the wet-ink plug-in, removes the built-in dynamic ink plug-ins
    /// and takes the ink surfaces out of hit testing.
    /// </summary>
    private void DisarmInkWhileHidden()
    {
        // Any exception is logged and swallowed so that hiding can continue.
        try
        {
            // Flush window-fed ink before disarming so no contact keeps a capture.
            AbortAllWindowInk();
            _wetInkPlugIn?.AbortTransientWetStrokes();
            if (_wetInkPlugIn is not null)
                _wetInkPlugIn.Enabled = false;
            // The count of removed built-in plug-ins is only used in the debug log.
            int removed = InkCanvas is not null
                ? InkCanvasBuiltInDynamicInkSuppressor.RemoveAll(InkCanvas)
                : 0;
            if (InkClipHost is not null)
            {
                InkClipHost.IsHitTestVisible = false;
                InkClipHost.Visibility = Visibility.Collapsed;
            }
            if (InkHost is not null)
                InkHost.IsHitTestVisible = false;
            if (EraserPreviewCanvas is not null)
                EraserPreviewCanvas.Visibility = Visibility.Collapsed;
            if (InkCanvas is not null)
            {
                InkCanvas.IsHitTestVisible = false;
                InkCanvas.IsEnabled = false;
            }

            // Adapter input is suspended after the surfaces are disabled, and then any interrupted
            // pointer session is recovered.
            _inkAdapter?.SetHostInputSuspended(true);
            _inkAdapter?.RecoverFromInterruptedPointerSession(false);

            if (BoardInBoardInkDebug.Enabled)
            {
                BoardInBoardInkDebug.Log(
                    $"Disarm after removed={removed} {BoardInBoardInkDebug.DescribePlugins(InkCanvas)} " +
                    $"adapterSuspended=true canvasEn={InkCanvas?.IsEnabled}");
            }
        }
        catch (Exception ex)
        {
            BoardInBoardInkDebug.Log(() => $"DisarmInkWhileHidden EX: {ex.Message}");
        }
    }

    /// <summary>Re-arms the overlay's ink input when shown.</summary>
    private void ArmInkWhenShown()
    {
        // Surfaces are made visible and hit-testable before adapter input resumes, reversing the
        // steps of DisarmInkWhileHidden.
        if (InkClipHost is not null)
        {
            InkClipHost.Visibility = Visibility.Visible;
            InkClipHost.IsHitTestVisible = true;
        }
        if (InkHost is not null)
            InkHost.IsHitTestVisible = true;
        if (EraserPreviewCanvas is not null)
            EraserPreviewCanvas.Visibility = Visibility.Visible;
        if (InkCanvas is not null)
        {
            InkCanvas.IsEnabled = true;
            InkCanvas.IsHitTestVisible = true;
        }

        _inkAdapter?.SetHostInputSuspended(false);

        if (_wetInkPlugIn is not null && InkCanvas is not null)
        {
            // Stop built-in dynamic ink again and rebind the commit target before re-enabling.
            InkCanvasBuiltInDynamicInkSuppressor.TryStop(InkCanvas);
            _wetInkPlugIn.BindCommitTargetCanvas(InkCanvas);
            _wetInkPlugIn.Enabled = true;
        }

        if (BoardInBoardInkDebug.Enabled)
        {
            BoardInBoardInkDebug.Log(
                $"ArmInk {BoardInBoardInkDebug.DescribePlugins(InkCanvas)} " +
                $"canvasEn={InkCanvas?.IsEnabled} clipHit={InkClipHost?.IsHitTestVisible}");
        }
    }

    /// <summary>
    /// Clears the global cursor override, removes wet ink, then disposes the adapter. Errors are
    /// ignored because ClosePermanently calls this as its final ink step.
    /// </summary>
    private void TeardownInk()
    {
        try
        {
            Mouse.OverrideCursor = null;
            TeardownWetInk();
            _inkAdapter?.Dispose();
            _inkAdapter = null;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The plug-in is removed from the canvas, and the preview host is shut down before its
    /// dispatcher is disposed. Each step swallows its own exception so the later steps still run.
    /// </summary>
    private void TeardownWetInk()
    {
        _wetInkInitialized = false;

        if (InkCanvas is not null && _wetInkPlugIn is not null)
        {
            try { InkCanvasBuiltInDynamicInkSuppressor.RemoveStylusPlugIn(InkCanvas, _wetInkPlugIn); }
            catch (Exception) { }
            _wetInkPlugIn = null;
        }

        if (_wetPreviewHost is not null && _wetInkPreviewDispatcher is not null)
        {
            try { _wetPreviewHost.Shutdown(_wetInkPreviewDispatcher); }
            catch (Exception) { }
            try { _wetInkPreviewDispatcher.Dispose(); }
            catch (Exception) { }
            _wetInkPreviewDispatcher = null;
            _wetPreviewHost = null;
        }
    }

    // ---- InkCanvas size change → scale stroke coordinates ----

    private void WireInkStrokeScaleOnCanvasSize()
    {
        // Hooked once, and only when a canvas exists.
        if (_inkStrokeScaleHooked || InkCanvas is null) return;
        _inkStrokeScaleHooked = true;
        InkCanvas.SizeChanged += (_, _) => TryScaleInkStrokesToMatchCanvasSize();
    }

    /// <summary>
    /// Rescales every stroke when the canvas size changes, so drawings keep the same relative place
    /// on the board.
    /// </summary>
    private void TryScaleInkStrokesToMatchCanvasSize()
    {
        if (InkCanvas is null) return;

        double nw = InkCanvas.ActualWidth;
        double nh = InkCanvas.ActualHeight;
        if (nw < 1 || nh < 1) return;

        // Once a logical size is known, sizes more than 1 DIP away from it are ignored as passing
        // layout states, and the baseline stays until a matching size arrives.
        if (_logicalCanvasDip.Width >= 1 && _logicalCanvasDip.Height >= 1)
        {
            if (Math.Abs(nw - _logicalCanvasDip.Width) > 1 ||
                Math.Abs(nh - _logicalCanvasDip.Height) > 1)
                return;
        }

        // The first usable size only becomes the baseline.
        if (_inkStrokeScaleLastCanvasW < 1 || _inkStrokeScaleLastCanvasH < 1)
        {
            _inkStrokeScaleLastCanvasW = nw;
            _inkStrokeScaleLastCanvasH = nh;
            return;
        }

        // Example: a baseline of 800×600 and a new size of 1200×900 give sx = sy = 1.5.
        double sx = nw / _inkStrokeScaleLastCanvasW;
        double sy = nh / _inkStrokeScaleLastCanvasH;
        // A ratio within 0.0001 of 1 only refreshes the baseline.
        if (Math.Abs(sx - 1) < 0.0001 && Math.Abs(sy - 1) < 0.0001)
        {
            _inkStrokeScaleLastCanvasW = nw;
            _inkStrokeScaleLastCanvasH = nh;
            return;
        }

        // One set is handed to every scaling call below, covering the canvas strokes, the undo
        // snapshots and the other pages.
        var touched = new HashSet<Stroke>();
        InkCanvasStrokeCoordinateScaler.ScaleAllStrokes(InkCanvas, sx, sy, touched);
        _undoController.ScaleAllSnapshots(sx, sy, touched);

        for (int i = 0; i < _session.Pages.Count; i++)
        {
            // The current page is skipped because its strokes are the canvas strokes, which
            // PersistCurrentPage saves below.
            if (i == _session.CurrentPageIndex)
                continue;
            InkCanvasStrokeCoordinateScaler.ScaleStrokes(_session.Pages[i], sx, sy, touched);
        }

        PersistCurrentPage();
        _session.CanvasWidthDip = nw;
        _session.CanvasHeightDip = nh;
        _inkStrokeScaleLastCanvasW = nw;
        _inkStrokeScaleLastCanvasH = nh;
        // Pen widths depend on the canvas size, so they are applied again.
        ApplyPenToAdapter();
    }

    /// <summary>
    /// Updates pen, eraser and highlighter style from the main board, pushes flyout options and
    /// product names to the adapter, reapplies widths, and hands the wet-ink plug-in a frozen style
    /// snapshot.
    /// </summary>
    internal void SyncInkStyleFromMain(
        float penWidth,
        Color penColor,
        float eraserRadius,
        bool enableDualPenByContact,
        float largePenWidth,
        Color largePenColor,
        double? largePenContactDiameterThreshold,
        bool fingerAzimuthUsesLargePen,
        bool fingerFlyoutErase,
        bool highlighter = false,
        float highlighterWidth = 16f,
        Color? highlighterColor = null,
        IReadOnlyList<string>? connectedTouchProductNames = null)
    {
        _penWidth = penWidth;
        _penColor = penColor;
        _eraserRadius = eraserRadius;
        _highlighterEnabled = highlighter;
        _highlighterWidth = highlighterWidth;
        if (highlighterColor.HasValue)
        {
            // The highlighter color passes through WithHighlighterAlpha; without a color the
            // previous one is kept.
            _highlighterColor = InkPenDrawingAttributes.WithHighlighterAlpha(
                highlighterColor.Value);
        }
        if (connectedTouchProductNames is not null)
            _connectedTouchProductNames = CopyConnectedTouchProductNames(connectedTouchProductNames);

        if (_inkAdapter is not null)
        {
            _inkAdapter.PenFlyoutFingerTouchEraseMode = fingerFlyoutErase;
            // The select and page finger modes are always switched off in this panel.
            _inkAdapter.PenFlyoutFingerTouchSelectMode = false;
            _inkAdapter.PenFlyoutFingerTouchPageMode = false;
            _inkAdapter.SetConnectedTouchProductNames(_connectedTouchProductNames);
        }

        ApplyPenToAdapter();

        if (_wetInkPlugIn is not null && InkCanvas is not null)
        {
            // The large pen width is scaled by the same Full HD factor as the normal pen: at a
            // factor of 0.5, a width of 12 becomes 6.
            double sx = GetLayoutScaleVsFhd();
            var frozenPen = InkPenDrawingAttributes.CreatePen(
                GetEffectivePenWidth(),
                _penColor);
            DrawingAttributes? frozenHl = null;
            if (_highlighterEnabled)
            {
                frozenHl = InkPenDrawingAttributes.CreateHighlighter(
                    GetEffectiveHighlighterWidth(),
                    _highlighterColor);
            }
            // Dual pen by contact is off whenever the highlighter is on.
            var snap = new WetInkPenStyleSnapshot(
                frozenPen,
                largePenContactDiameterThreshold,
                GetEffectivePenWidth(),
                _penColor,
                (float)(largePenWidth * sx),
                largePenColor,
                enableDualPenByContact && !_highlighterEnabled,
                fingerAzimuthUsesLargePen,
                fingerFlyoutErase,
                false,
                false,
                frozenHl is not null,
                frozenHl,
                _connectedTouchProductNames);
            _wetInkPlugIn.UpdatePenStyleSnapshot(snap);
        }
    }

    /// <summary>Baseline for stroke rescale after we reload strokes with pre-scaled widths.</summary>
    private void SyncInkStrokeScaleBaselineFromCanvas()
    {
        if (InkCanvas is null) return;
        double nw = InkCanvas.ActualWidth;
        double nh = InkCanvas.ActualHeight;
        if (nw < 1 || nh < 1) return;
        _inkStrokeScaleLastCanvasW = nw;
        _inkStrokeScaleLastCanvasH = nh;
    }

    /// <summary>
    /// Scale versus Full HD is taken from the InkCanvas size, else from the InkHost size, else 1.0
    /// before layout.
    /// </summary>
    private double GetLayoutScaleVsFhd()
    {
        if (InkCanvas is not null &&
            InkCanvas.ActualWidth >= 1 &&
            InkCanvas.ActualHeight >= 1)
        {
            return InkLayoutScale.GetScaleVsFhd(
                InkCanvas.ActualWidth,
                InkCanvas.ActualHeight);
        }
        if (InkHost is not null &&
            InkHost.ActualWidth >= 1 &&
            InkHost.ActualHeight >= 1)
        {
            return InkLayoutScale.GetScaleVsFhd(
                InkHost.ActualWidth,
                InkHost.ActualHeight);
        }
        return 1.0;
    }

    /// <summary>
    /// Example: a 4 DIP pen at a scale of 1.5 gives a width of 6.
    /// </summary>
    private float GetEffectivePenWidth() => (float)(_penWidth * GetLayoutScaleVsFhd());

    private float GetEffectiveHighlighterWidth() => (float)(_highlighterWidth * GetLayoutScaleVsFhd());

    private float GetEffectiveEraserRadius() => (float)(_eraserRadius * GetLayoutScaleVsFhd());

    /// <summary>
    /// Pushes the effective width and color to the adapter, as highlighter or pen, always sets the
    /// instrument pen and the eraser radius, and gives the wet preview the same attributes.
    /// </summary>
    private void ApplyPenToAdapter()
    {
        if (_inkAdapter is null) return;

        if (_highlighterEnabled)
        {
            _inkAdapter.ApplyPen(
                GetEffectiveHighlighterWidth(),
                _highlighterColor,
                true);
        }
        else
        {
            _inkAdapter.ApplyPen(GetEffectivePenWidth(), _penColor, false);
        }
        // The instrument pen always uses the plain pen, even while the highlighter is active.
        _inkAdapter.SetInstrumentPen(GetEffectivePenWidth(), _penColor);
        _inkAdapter.SetEraserRadius(GetEffectiveEraserRadius());

        if (InkCanvas is not null && _wetPreviewHost is not null)
        {
            var attrs = _highlighterEnabled
                ? InkPenDrawingAttributes.CreateHighlighter(
                    GetEffectiveHighlighterWidth(),
                    _highlighterColor)
                : InkPenDrawingAttributes.CreatePen(
                    GetEffectivePenWidth(),
                    _penColor);
            _wetPreviewHost.SetFrozenDrawingAttributes(attrs);
        }
    }

    // ---- Tool selection ----

    private void EnterPenTool()
    {
        // Pen and eraser modes are always set together and opposite to each other, and the toggle
        // visuals follow.
        if (_inkAdapter is null) return;
        _inkAdapter.IsPenMode = true;
        _inkAdapter.ToolEraserMode = false;
        ApplyToolSelectionVisuals();
    }

    private void EnterEraserTool()
    {
        if (_inkAdapter is null) return;
        _inkAdapter.IsPenMode = false;
        _inkAdapter.ToolEraserMode = true;
        ApplyToolSelectionVisuals();
    }

    /// <summary>
    /// Clicking Pen while the eraser is active only switches back to the pen; clicking it again in
    /// pen mode opens the pen menu.
    /// </summary>
    private void OnPenChromeClick()
    {
        bool wasEraser = _inkAdapter?.ToolEraserMode == true;
        EnterPenTool();
        if (wasEraser)
            return;
        PenMenuRequested?.Invoke();
    }

    /// <summary>
    /// The first Eraser click selects the eraser; a click while it is active opens the eraser menu.
    /// </summary>
    private void OnEraserChromeClick()
    {
        if (_inkAdapter?.ToolEraserMode == true)
        {
            EraserMenuRequested?.Invoke();
            return;
        }

        EnterEraserTool();
    }

    /// <summary>Tool flyout open/close notification for the ink adapter.</summary>
    internal void SetToolPopupIsOpen(bool open) => _inkAdapter?.SetToolPopupIsOpen(open);

    internal void BeginTouchDismissFromToolPopup() => _inkAdapter?.BeginTouchDismissFromToolPopup();

    /// <summary>
    /// The nine toolbar buttons in a fixed order, skipping any that are null. Hit tests use this
    /// list so buttons always win over chrome and ink.
    /// </summary>
    internal IReadOnlyList<Button> GetToolbarButtons()
    {
        var list = new List<Button>(9);
        void Add(Button? button)
        {
            if (button is not null)
                list.Add(button);
        }

        Add(HideButton);
        Add(WindowedModeButton);
        Add(PenButton);
        Add(EraserButton);
        Add(UndoButton);
        Add(RedoButton);
        Add(AddPageButton);
        Add(PrevPageButton);
        Add(NextPageButton);
        return list;
    }

    /// <summary>
    /// Toolbar clusters and the windowed bottom bar, which callers keep out of ink.
    /// </summary>
    internal IReadOnlyList<FrameworkElement> GetInkExclusionHosts()
    {
        var list = new List<FrameworkElement>(4);
        void Add(FrameworkElement? element)
        {
            if (element is not null)
                list.Add(element);
        }

        Add(LeftToolbarBorder);
        Add(CenterToolbarBorder);
        Add(RightToolbarBorder);
        Add(WindowedBottomChrome);
        return list;
    }

    /// <summary>
    /// Hit test by layout bounds: toolbar buttons first, then windowed chrome, toolbar clusters,
    /// the ink surface, and finally the panel itself.
    /// </summary>
    internal HitTestResult? HitTestByLayout(Point posInPanel)
    {
        // Returns null when the panel is hidden, unmeasured or the point is outside it;
        // HitTestCore then falls back to the base hit test.
        if (!IsVisible || Visibility != Visibility.Visible || !IsHitTestVisible)
            return null;
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return null;
        // Edges count as inside: X from 0 to ActualWidth inclusive.
        if (posInPanel.X < 0 || posInPanel.Y < 0 ||
            posInPanel.X > ActualWidth || posInPanel.Y > ActualHeight)
            return null;

        foreach (var button in GetToolbarButtons())
        {
            if (TryLayoutHit(button, posInPanel, out var local))
                return new PointHitTestResult(button, local);
        }

        // Grips, handle and bottom bar only act as chrome in windowed mode.
        if (!_isFullscreen)
        {
            foreach (var chrome in new FrameworkElement?[] { ResizeGripLeft, ResizeGripRight, DragHandle, WindowedBottomChrome })
            {
                if (TryLayoutHit(chrome, posInPanel, out var local))
                    return new PointHitTestResult(chrome!, local);
            }
        }

        foreach (var cluster in new FrameworkElement?[] { CenterToolbarBorder, LeftToolbarBorder, RightToolbarBorder })
        {
            if (TryLayoutHit(cluster, posInPanel, out var local))
                return new PointHitTestResult(cluster!, local);
        }

        // An ink-surface hit is reported on InkCanvas with the point in the canvas's own
        // coordinates, or with the panel point if the transform fails.
        if (InkCanvas is { IsHitTestVisible: true } && TryLayoutHit(InkClipHost, posInPanel, out _))
        {
            Point posInInk;
            try
            {
                posInInk = TransformToVisual(InkCanvas).Transform(posInPanel);
            }
            catch
            {
                posInInk = posInPanel;
            }
            return new PointHitTestResult(InkCanvas, posInInk);
        }

        // Any other point inside the panel hits the panel itself, so input never passes through to
        // elements below it.
        return new PointHitTestResult(this, posInPanel);
    }

    /// <summary>
    /// Layout-based hit testing takes over whenever the point lies within a visible panel.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) =>
        HitTestByLayout(hitTestParameters.HitPoint) ?? base.HitTestCore(hitTestParameters);

    /// <summary>
    /// Hit test by layout rectangle: the element must be visible, not fully transparent and
    /// measured, and the point transformed into its coordinates must lie within 0..ActualWidth and
    /// 0..ActualHeight inclusive. A failed transform counts as a miss; on a hit, local holds the
    /// transformed point.
    /// </summary>
    private bool TryLayoutHit(FrameworkElement? element, Point posInPanel, out Point local)
    {
        local = default;
        if (element is null ||
            !element.IsVisible ||
            element.Visibility != Visibility.Visible ||
            element.Opacity <= 0 ||
            element.ActualWidth <= 0 ||
            element.ActualHeight <= 0)
        {
            return false;
        }

        try
        {
            local = TransformToVisual(element).Transform(posInPanel);
            return local.X >= 0 && local.Y >= 0 &&
                   local.X <= element.ActualWidth && local.Y <= element.ActualHeight;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Clears all strokes on the current page as one undoable step.</summary>
    internal void ClearAllStrokesWithUndo()
    {
        if (InkCanvas is null) return;
        // The current strokes are copied before clearing so the undo step can restore them.
        var page = new List<Stroke>(InkCanvas.Strokes.Count);
        foreach (var stroke in InkCanvas.Strokes)
            page.Add(stroke);
        InkCanvas.Strokes.Clear();
        _undoController.Push(
            new CanvasSnapshotUndoStep(
                page,
                new List<Stroke>(),
                SnapshotCanvasKind.Main));
        // Adapter drawing tracking is reset because the strokes it tracked are gone.
        _inkAdapter?.ClearActiveDrawingTracking();
        PersistCurrentPage();
    }

    internal void EnterPenToolAfterClear() => EnterPenTool();

    private void ApplyToolSelectionVisuals()
    {
        bool eraser = _inkAdapter?.ToolEraserMode == true;
        SetToolbarToggleSelected(PenButton, !eraser);
        SetToolbarToggleSelected(EraserButton, eraser);
    }

    /// <summary>
    /// Marks a toggle by its Tag and background. FindResource throws when the brush key is missing,
    /// so the fallback paints a fixed color instead.
    /// </summary>
    private void SetToolbarToggleSelected(Button? button, bool selected)
    {
        if (button is null) return;

        button.Tag = selected ? ToolbarToggleSelectedTag : null;
        try
        {
            button.Background = selected
                ? (System.Windows.Media.Brush)FindResource("ToolbarButtonSelectedBrush")
                : System.Windows.Media.Brushes.Transparent;
        }
        catch
        {
            button.Background = selected
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(122, 184, 138))
                : System.Windows.Media.Brushes.Transparent;
        }
    }

    // ---- Undo / Redo ----

    private void PushStrokeToUndoWithCap(Stroke stroke)
    {
        // Called after a stroke is committed to the canvas; it builds a before/after snapshot step
        // and saves the page.
        if (InkCanvas is null) return;

        var strokeColl = InkCanvas.Strokes;
        int count = strokeColl.Count;

        // The "before" snapshot excludes the committed stroke.
        var before = new List<Stroke>(Math.Max(0, count - 1));
        var after = new List<Stroke>(count);
        // Example: canvas strokes A, B and C with C just committed give before A, B and after A,
        // B, C.
        foreach (var s in strokeColl)
        {
            after.Add(s);
            if (s != stroke)
                before.Add(s);
        }

        _undoController.Push(
            new CanvasSnapshotUndoStep(
                before,
                after,
                SnapshotCanvasKind.Main));
        PersistCurrentPage();
    }

    /// <summary>
    /// Erase sessions arrive as before/after lists, and copies of them are pushed as one undo step.
    /// </summary>
    private void OnEraserUndoSessionCommitted(
        IReadOnlyList<Stroke> before,
        IReadOnlyList<Stroke> after)
    {
        _undoController.Push(
            new CanvasSnapshotUndoStep(
                before.ToList(),
                after.ToList(),
                SnapshotCanvasKind.Main));
        PersistCurrentPage();
    }

    /// <summary>
    /// Restores the undo snapshot and moves the step to the redo stack; with no step it does
    /// nothing.
    /// </summary>
    private void UndoLast()
    {
        if (InkCanvas is null) return;
        if (!_undoController.TryPopUndo(out var step)) return;

        ApplyCanvasSnapshot(step, useUndo: true);
        _undoController.PushToRedo(step);
    }

    /// <summary>
    /// Redo mirrors undo: it applies the redo snapshot and moves the step back to the undo stack.
    /// </summary>
    private void RedoLast()
    {
        if (InkCanvas is null) return;
        if (!_undoController.TryPopRedo(out var step)) return;

        ApplyCanvasSnapshot(step, useUndo: false);
        _undoController.PushToUndo(step);
    }

    /// <summary>
    /// Replaces all canvas strokes with the chosen snapshot in one Add, resets adapter tracking and
    /// saves the page. Steps of any other type leave the canvas untouched.
    /// </summary>
    private void ApplyCanvasSnapshot(IUndoStep step, bool useUndo)
    {
        if (step is not CanvasSnapshotUndoStep snap || InkCanvas is null) return;

        var targetSnap = useUndo ? snap.UndoSnapshot : snap.RedoSnapshot;
        InkCanvas.Strokes.Clear();
        if (targetSnap.Count > 0)
        {
            var coll = new StrokeCollection();
            foreach (var s in targetSnap) coll.Add(s);
            InkCanvas.Strokes.Add(coll);
        }

        _inkAdapter?.ClearActiveDrawingTracking();
        PersistCurrentPage();
    }

    // ---- Page management ----

    internal void PersistCurrentPage()
    {
        if (InkCanvas is null) return;
        // The slot is ensured first so the index write below is in range.
        _session.EnsurePageSlot(_session.CurrentPageIndex);

        // The page receives a new list holding the same stroke objects, so later changes to the
        // canvas collection do not change the page list, while edits to a stroke itself show in
        // both.
        var list = new List<Stroke>(InkCanvas.Strokes.Count);
        foreach (var s in InkCanvas.Strokes) list.Add(s);
        _session.Pages[_session.CurrentPageIndex] = list;

        // Keep the session in logical canvas DIPs.
        if (_logicalCanvasDip.Width >= 1 && _logicalCanvasDip.Height >= 1)
        {
            _session.CanvasWidthDip = _logicalCanvasDip.Width;
            _session.CanvasHeightDip = _logicalCanvasDip.Height;
        }
    }

    /// <summary>
    /// Scales every stored page from the session's canvas size into the current logical
    /// canvas before a page is reloaded.
    /// </summary>
    private void ScaleSessionToLogicalCanvas()
    {
        // Uses the logical canvas size, or the live canvas size when no logical size is known yet;
        // with neither, nothing happens.
        double w = _logicalCanvasDip.Width;
        double h = _logicalCanvasDip.Height;
        if ((w < 1 || h < 1) &&
            InkCanvas is not null &&
            InkCanvas.ActualWidth >= 1 &&
            InkCanvas.ActualHeight >= 1)
        {
            w = InkCanvas.ActualWidth;
            h = InkCanvas.ActualHeight;
        }
        if (w < 1 || h < 1) return;

        double sessW = _session.CanvasWidthDip;
        double sessH = _session.CanvasHeightDip;
        // A session without a size adopts the current one, and its strokes are left as they are.
        if (sessW < 1 || sessH < 1)
        {
            _session.CanvasWidthDip = w;
            _session.CanvasHeightDip = h;
            return;
        }

        // Example: a session of 1000×500 and a canvas of 1500×750 give sx = sy = 1.5, applied to
        // every page. Sizes within 1 DIP are only adopted.
        double sx = w / sessW;
        double sy = h / sessH;
        if (Math.Abs(w - sessW) <= 1 && Math.Abs(h - sessH) <= 1)
        {
            _session.CanvasWidthDip = w;
            _session.CanvasHeightDip = h;
            return;
        }

        var touched = new HashSet<Stroke>();
        foreach (var page in _session.Pages)
            InkCanvasStrokeCoordinateScaler.ScaleStrokes(page, sx, sy, touched);
        _session.CanvasWidthDip = w;
        _session.CanvasHeightDip = h;
    }

    /// <summary>
    /// Loads the current page onto the canvas after scaling the stored pages to the current canvas,
    /// then sets the rescale baseline and the page label.
    /// </summary>
    private void LoadCurrentPageFromSession()
    {
        if (InkCanvas is null) return;

        ScaleSessionToLogicalCanvas();

        _session.EnsurePageSlot(_session.CurrentPageIndex);
        InkCanvas.Strokes.Clear();

        var list = _session.Pages[_session.CurrentPageIndex];
        if (list.Count > 0)
        {
            var coll = new StrokeCollection();
            foreach (var s in list) coll.Add(s);
            InkCanvas.Strokes.Add(coll);
        }

        _inkAdapter?.ClearActiveDrawingTracking();

        // Before layout, the session canvas size is the rescale baseline; otherwise the live canvas.
        if (InkCanvas.ActualWidth < 1 || InkCanvas.ActualHeight < 1)
        {
            // Before layout, the baseline becomes the session size that
            // ScaleSessionToLogicalCanvas has just brought up to date; without one it stays as it
            // was.
            if (_session.CanvasWidthDip >= 1 && _session.CanvasHeightDip >= 1)
            {
                _inkStrokeScaleLastCanvasW = _session.CanvasWidthDip;
                _inkStrokeScaleLastCanvasH = _session.CanvasHeightDip;
            }
        }
        else
        {
            SyncInkStrokeScaleBaselineFromCanvas();
        }
        UpdatePageNavigationUi();
    }

    /// <summary>
    /// Saves the current page, loads the target page and clears undo, whose steps belong to the old
    /// page. Out-of-range targets are ignored, so Prev on the first page does nothing.
    /// </summary>
    private void SwitchToPage(int newIndex)
    {
        if (newIndex < 0 || newIndex >= _session.Pages.Count || InkCanvas is null) return;
        PersistCurrentPage();
        _session.CurrentPageIndex = newIndex;
        LoadCurrentPageFromSession();
        _undoController.ClearAll();
    }

    private void TryAddPage()
    {
        // At the session's page limit a prompt is shown and no page is added.
        if (_session.Pages.Count >= BoardInBoardSession.MaxPages)
        {
            CalmeFen.Prompt.AppPrompt.Show(Window.GetWindow(this), string.Format(
                Localizer.GetString("message.max_pages_reached"),
                BoardInBoardSession.MaxPages),
                Localizer.GetString("app.name"),
                MessageBoxButton.OK, MessageBoxImage.Information,
                CalmeFen.Prompt.PromptVisualTone.Standard);
            return;
        }
        // The current page is saved before the new empty page becomes current.
        PersistCurrentPage();
        _session.Pages.Add(new List<Stroke>());
        _session.CurrentPageIndex = _session.Pages.Count - 1;
        LoadCurrentPageFromSession();
        _undoController.ClearAll();
    }

    private void UpdatePageNavigationUi()
    {
        if (PageNumberText is not null)
            PageNumberText.Text = $"{_session.CurrentPageIndex + 1} / {_session.Pages.Count}";
    }

    // ---- Eraser preview ----

    private void InkAdapter_EraserPreviewChanged(object? sender, InkEraserPreviewInfo info)
    {
        UpdateEraserPreviewVisual(info);
    }

    /// <summary>
    /// Places the eraser preview under the eraser in overlay coordinates: a rotated rectangle for
    /// rectangle erasers, otherwise a circle.
    /// </summary>
    private void UpdateEraserPreviewVisual(InkEraserPreviewInfo info)
    {
        if (EraserPreviewCanvas is null || InkCanvas is null) return;

        if (info.IsRectangle && EraserPreviewRect is not null && EraserPreviewEllipse is not null)
        {
            EraserPreviewEllipse.Visibility = Visibility.Collapsed;
            EraserPreviewRect.Visibility = Visibility.Visible;

            InkEraserRectPreviewChrome.SetSizeIfChanged(
                EraserPreviewRect,
                info.RectangleWidth,
                info.RectangleHeight);
            InkEraserRectPreviewChrome.ApplyCornerRadius(
                EraserPreviewRect,
                info.RectangleWidth,
                info.RectangleHeight);

            // The rectangle is placed by its top-left corner, half its size left and up from the
            // eraser center in ink coordinates, then translated into the preview canvas.
            var rectTopLeft = new Point(
                info.CenterInk.X - info.RectangleWidth * 0.5,
                info.CenterInk.Y - info.RectangleHeight * 0.5);
            var topLeftInOverlay = InkCanvas.TranslatePoint(rectTopLeft, EraserPreviewCanvas);
            InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(
                EraserPreviewRect,
                topLeftInOverlay.X,
                topLeftInOverlay.Y);

            InkEraserRectPreviewChrome.SetRotateAngleIfChanged(
                EraserPreviewRectRotate,
                info.RotationDegrees);
            return;
        }

        if (EraserPreviewRect is not null)
            EraserPreviewRect.Visibility = Visibility.Collapsed;

        if (EraserPreviewEllipse is null) return;
        EraserPreviewEllipse.Visibility = Visibility.Visible;

        // The circle uses the contact's diameter for contact-sized erasers, otherwise the scaled
        // eraser radius. Example: a diameter of 40 gives radius 20, so the circle's top-left lies
        // 20 left and 20 up from the center.
        double radius = info.IsContactSizedCircle
            ? info.ContactCircleDiameter * 0.5
            : GetEffectiveEraserRadius();
        double diameter = radius * 2;

        InkEraserRectPreviewChrome.SetSizeIfChanged(EraserPreviewEllipse, diameter, diameter);

        var ellipseTopLeft = new Point(
            info.CenterInk.X - radius,
            info.CenterInk.Y - radius);
        var ellipseTopLeftInOverlay = InkCanvas.TranslatePoint(
            ellipseTopLeft,
            EraserPreviewCanvas);
        InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(
            EraserPreviewEllipse,
            ellipseTopLeftInOverlay.X,
            ellipseTopLeftInOverlay.Y);
    }

    /// <summary>
    /// Hides both preview shapes when the adapter reports that the erase has ended.
    /// </summary>
    private void InkAdapter_EraserPreviewEnded(object? sender, EventArgs e)
    {
        if (EraserPreviewEllipse is not null)
            EraserPreviewEllipse.Visibility = Visibility.Collapsed;
        if (EraserPreviewRect is not null)
            EraserPreviewRect.Visibility = Visibility.Collapsed;
    }

    // ---- Mouse pointer shape ----
    //
    // A mouse over the ink canvas shows the arrow cursor.

    private void WireMouseArrowCursor()
    {
        // Hooked once; handledEventsToo keeps the cursor updated even when ink handles the mouse
        // events.
        if (_inkMouseArrowHooked) return;
        _inkMouseArrowHooked = true;
        AddHandler(Mouse.MouseMoveEvent,
            new MouseEventHandler(PostMouseMove_Arrow), handledEventsToo: true);
        AddHandler(Mouse.PreviewMouseDownEvent,
            new MouseButtonEventHandler(PostMouseDown_Arrow), handledEventsToo: true);
    }

    /// <summary>
    /// Mouse events promoted from stylus or touch carry a stylus device and are skipped.
    /// </summary>
    private void PostMouseMove_Arrow(object? sender, MouseEventArgs e)
    {
        if (e.StylusDevice is not null) return;
        UpdateMouseCursorFromCurrentPosition();
    }

    private void PostMouseDown_Arrow(object? sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice is not null) return;
        UpdateMouseCursorFromCurrentPosition();
    }

    /// <summary>
    /// Over the ink canvas, the arrow is forced on the canvas and globally through
    /// Mouse.OverrideCursor; elsewhere the override is cleared. The override applies to the whole
    /// application, so hide and teardown also clear it.
    /// </summary>
    private void UpdateMouseCursorFromCurrentPosition()
    {
        var over = Mouse.DirectlyOver as DependencyObject;
        if (IsOverInkCanvasSubtree(over))
        {
            if (InkCanvas is not null)
            {
                InkCanvas.UseCustomCursor = true;
                InkCanvas.Cursor = WpfCursors.Arrow;
            }
            Mouse.OverrideCursor = WpfCursors.Arrow;
        }
        else
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// True for the canvas or any visual below it. Only Visual and Visual3D objects are handed to
    /// IsAncestorOf, which accepts only those kinds.
    /// </summary>
    private bool IsOverInkCanvasSubtree(DependencyObject? over)
    {
        if (over is null || InkCanvas is null) return false;
        return over == InkCanvas ||
               ((over is Visual || over is System.Windows.Media.Media3D.Visual3D) && InkCanvas.IsAncestorOf(over));
    }

    // ---- Touch auto-hide for mouse cursor ------------------------------------
    // Touch interaction hides the cursor; the next mouse move restores it.
    private void WireTouchHidesCursorUntilMouse()
    {
        // Hooked once with handledEventsToo, so touch hides the cursor even when ink handles the
        // stylus event.
        if (_touchHidesCursorHooked) return;
        _touchHidesCursorHooked = true;
        AddHandler(Stylus.PreviewStylusDownEvent,
            new StylusDownEventHandler(PreviewStylus_TouchHidesCursor),
            handledEventsToo: true);
        AddHandler(Stylus.PreviewStylusMoveEvent,
            new StylusEventHandler(PreviewStylus_TouchHidesCursor),
            handledEventsToo: true);
    }

    /// <summary>
    /// Touchscreen stylus hides the cursor; physical pens keep it.
    /// </summary>
    private static void PreviewStylus_TouchHidesCursor(object sender, StylusEventArgs e)
    {
        // Only devices from a touch tablet hide the cursor. The next plain mouse move or press
        // sets it again through UpdateMouseCursorFromCurrentPosition.
        var dev = e.StylusDevice;
        bool isTouch = dev?.TabletDevice?.Type == TabletDeviceType.Touch;
        if (!isTouch) return;
        Mouse.OverrideCursor = WpfCursors.None;
    }

    // ---- Show / hide / close ----

    internal void PlaceWindowedInHost()
    {
        // The logical canvas is sized first. The panel is then centered at its default share of
        // the host, at least MinWidth or MinHeight and at most the host size, recorded as the
        // windowed bounds and switched to windowed chrome. Nothing is placed before the host is
        // measured.
        ApplyLogicalCanvas();
        var host = GetHost();
        if (host is null || host.ActualWidth < 1 || host.ActualHeight < 1)
            return;

        double hostW = host.ActualWidth;
        double hostH = host.ActualHeight;
        double w = Math.Max(MinWidth, hostW * DefaultWidthFraction);
        double h = Math.Max(MinHeight, hostH * DefaultHeightFraction);
        w = Math.Min(w, hostW);
        h = Math.Min(h, hostH);
        Canvas.SetLeft(this, (hostW - w) / 2);
        Canvas.SetTop(this, (hostH - h) / 2);
        Width = w;
        Height = h;
        _windowedBounds = new Rect(Canvas.GetLeft(this), Canvas.GetTop(this), w, h);
        _hasWindowedBounds = true;
        ApplyFullscreenChrome(fullscreen: false);
    }

    internal void ShowForUser()
    {
        // The host canvas is made hit-testable again, undoing HideKeepingSession.
        var host = GetHost();
        if (host is not null)
            host.IsHitTestVisible = true;
        IsEnabled = true;
        Visibility = Visibility.Visible;
        IsHitTestVisible = true;
        // Ink is armed before placement, and a first show without saved bounds centers the panel.
        ArmInkWhenShown();
        if (!_hasWindowedBounds && !_isFullscreen)
            PlaceWindowedInHost();
        FullscreenChanged?.Invoke(_isFullscreen);
        BoardInBoardInkDebug.Log(
            () => $"ShowForUser fullscreen={_isFullscreen} overlayHit={GetHost()?.IsHitTestVisible} " +
                  $"{BoardInBoardInkDebug.Fe(this)}");
    }

    internal void HideKeepingSession()
    {
        // The page is saved and any chrome gesture is ended before ink is disarmed.
        PersistCurrentPage();
        ReleaseChromePointerCapture();
        DisarmInkWhileHidden();
        // Clears any arrow or hidden cursor that this panel forced.
        Mouse.OverrideCursor = null;
        IsHitTestVisible = false;
        IsEnabled = false;
        Visibility = Visibility.Collapsed;
        // The host canvas stops taking hits as well, so input passes to whatever lies below it.
        var host = GetHost();
        if (host is not null)
            host.IsHitTestVisible = false;
        FullscreenChanged?.Invoke(false);
        BoardInBoardInkDebug.Log(
            () => $"HideKeepingSession overlayHit={GetHost()?.IsHitTestVisible} " +
                  $"{BoardInBoardInkDebug.Fe(this)} clip={BoardInBoardInkDebug.Fe(InkClipHost)}");
    }

    /// <summary>
    /// Final teardown: reports windowed state, ends gestures, saves the page, unhooks toolbar, host
    /// and feedback, tears down ink, and removes the panel from its parent Canvas.
    /// </summary>
    internal void ClosePermanently()
    {
        FullscreenChanged?.Invoke(false);
        ReleaseChromePointerCapture();
        PersistCurrentPage();
        UnwireToolbarHover();
        UnwireHostSizeChanged();
        DetachInkFeedback();
        TeardownInk();
        if (Parent is Canvas host)
        {
            host.IsHitTestVisible = false;
            host.Children.Remove(this);
        }
    }

    /// <summary>
    /// Sets each label that exists from the localized strings.
    /// </summary>
    internal void ApplyLanguage()
    {
        if (HideLabel is not null) HideLabel.Text = Localizer.GetString("dialog.close");
        if (WindowedModeLabel is not null) WindowedModeLabel.Text = Localizer.GetString("toolbar.board_in_board_windowed");
        if (PenLabel is not null) PenLabel.Text = Localizer.GetString("toolbar.pen");
        if (EraserLabel is not null) EraserLabel.Text = Localizer.GetString("toolbar.eraser");
        if (UndoLabel is not null) UndoLabel.Text = Localizer.GetString("toolbar.undo");
        if (RedoLabel is not null) RedoLabel.Text = Localizer.GetString("toolbar.redo");
        if (PrevPageLabel is not null) PrevPageLabel.Text = Localizer.GetString("toolbar.prev_page");
        if (NextPageLabel is not null) NextPageLabel.Text = Localizer.GetString("toolbar.next_page");
        if (AddPageLabel is not null) AddPageLabel.Text = Localizer.GetString("toolbar.new");
    }

    /// <summary>
    /// Inner board tint — the given board color, darkened so it stays visibly inset.
    /// </summary>
    internal void ApplyBoardBackground(Color color)
    {
        // The brush is frozen and shared by the ink host, the clip host and the fullscreen chrome
        // fill.
        var brush = new SolidColorBrush(DarkenForInnerBoard(color));
        brush.Freeze();
        _boardBrush = brush;
        if (InkHost is not null)
            InkHost.Background = brush;
        if (InkClipHost is not null)
            InkClipHost.Background = brush;
        ApplyChromeFill();
    }

    /// <summary>Gridline brush drawn over the board tint.</summary>
    internal void ApplyBoardGrid(Brush gridBrush)
    {
        if (BoardGridCanvas is not null)
            BoardGridCanvas.Background = gridBrush;
    }

    /// <summary>
    /// Scales each channel by 0.72 and rounds it, with the result fully opaque: (200, 100, 50)
    /// becomes (144, 72, 36).
    /// </summary>
    private static Color DarkenForInnerBoard(Color color) => Color.FromRgb(
        (byte)Math.Round(color.R * 0.72),
        (byte)Math.Round(color.G * 0.72),
        (byte)Math.Round(color.B * 0.72));

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Fixed chrome color for the windowed frame and its shadow, and also the fill when no board
    /// brush exists.
    /// </summary>
    private static readonly Color WindowedChromeColor = Color.FromRgb(0x3A, 0x3A, 0x3A);
    private static readonly SolidColorBrush WindowedChromeBrush = CreateFrozenBrush(WindowedChromeColor);

    // ---- Toolbar buttons and hover --------------------------------------------------

    private void WireChromeButtons()
    {
        // Each toolbar button is wired through BottomToolbarControl.WireButton to its action. Prev
        // and Next pass page indexes that SwitchToPage range-checks.
        BottomToolbarControl.WireButton(HideButton, (_, _) => HideKeepingSession());
        BottomToolbarControl.WireButton(WindowedModeButton, (_, _) => ToggleFullscreen());
        BottomToolbarControl.WireButton(PenButton, (_, _) => OnPenChromeClick());
        BottomToolbarControl.WireButton(EraserButton, (_, _) => OnEraserChromeClick());
        BottomToolbarControl.WireButton(UndoButton, (_, _) => UndoLast());
        BottomToolbarControl.WireButton(RedoButton, (_, _) => RedoLast());
        BottomToolbarControl.WireButton(PrevPageButton, (_, _) => SwitchToPage(_session.CurrentPageIndex - 1));
        BottomToolbarControl.WireButton(NextPageButton, (_, _) => SwitchToPage(_session.CurrentPageIndex + 1));
        BottomToolbarControl.WireButton(AddPageButton, (_, _) => TryAddPage());

        // Toolbar hosts use mouse-only hover and have tooltips turned off, and their size changes
        // reapply the corner chrome.
        ToolbarMouseOnlyHover.WireToolbarHost(LeftToolbarBorder);
        ToolbarMouseOnlyHover.WireToolbarHost(CenterToolbarBorder);
        ToolbarMouseOnlyHover.WireToolbarHost(RightToolbarBorder);
        ToolTipService.SetIsEnabled(LeftToolbarBorder, false);
        ToolTipService.SetIsEnabled(CenterToolbarBorder, false);
        ToolTipService.SetIsEnabled(RightToolbarBorder, false);
        LeftToolbarBorder.SizeChanged += OnToolbarBorderSizeChanged;
        CenterToolbarBorder.SizeChanged += OnToolbarBorderSizeChanged;
        RightToolbarBorder.SizeChanged += OnToolbarBorderSizeChanged;
    }

    private void UnwireToolbarHover()
    {
        ToolbarMouseOnlyHover.UnwireToolbarHost(LeftToolbarBorder);
        ToolbarMouseOnlyHover.UnwireToolbarHost(CenterToolbarBorder);
        ToolbarMouseOnlyHover.UnwireToolbarHost(RightToolbarBorder);
    }

    private void OnToolbarBorderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Border cluster)
            ApplyToolbarClusterChrome(cluster);
    }

    private void ApplyToolbarBorderClips()
    {
        ApplyToolbarClusterChrome(LeftToolbarBorder);
        ApplyToolbarClusterChrome(CenterToolbarBorder);
        ApplyToolbarClusterChrome(RightToolbarBorder);
    }

    /// <summary>
    /// Applies the mode's corner radius to the cluster and to each Border segment inside its Grid
    /// child, then clips the cluster to that radius.
    /// </summary>
    private void ApplyToolbarClusterChrome(Border cluster)
    {
        double outerR = _isFullscreen ? FullscreenToolbarCornerRadius : CompactToolbarCornerRadius;
        var corner = new CornerRadius(outerR);

        cluster.CornerRadius = corner;
        if (cluster.Child is Grid { Children: { } segments })
        {
            foreach (var child in segments)
            {
                if (child is Border segment)
                    segment.CornerRadius = corner;
            }
        }

        BottomToolbarControl.ApplyToolbarBorderClip(cluster, outerR);
    }

    private void ApplyChromeFill()
    {
        // Fullscreen: tint the frame with the board color. Windowed: keep the neutral gray.
        var fill = _boardBrush ?? WindowedChromeBrush;

        // Fullscreen corners are square; windowed corners are rounded.
        if (WindowChromeBorder is not null)
        {
            WindowChromeBorder.Background = _isFullscreen
                ? fill
                : WindowedChromeBrush;
            WindowChromeBorder.CornerRadius = new CornerRadius(_isFullscreen ? 0 : WindowedCornerRadius);
            // The shadow shows only in windowed mode and always uses the neutral chrome brush.
            if (WindowShadowChrome is not null)
            {
                WindowShadowChrome.Visibility = _isFullscreen
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                WindowShadowChrome.CornerRadius = new CornerRadius(_isFullscreen ? 0 : WindowedCornerRadius);
                WindowShadowChrome.Background = WindowedChromeBrush;
            }
            ApplyChromeClip();
        }

    }

    private void WindowChromeBorder_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyChromeClip();

    /// <summary>
    /// Clips the frame to its measured size with the mode's corner radius; frames that are not yet
    /// measured are skipped.
    /// </summary>
    private void ApplyChromeClip()
    {
        if (WindowChromeBorder is null) return;
        double w = WindowChromeBorder.ActualWidth;
        double h = WindowChromeBorder.ActualHeight;
        if (w < 1 || h < 1) return;
        double r = _isFullscreen ? 0d : WindowedCornerRadius;
        WindowChromeBorder.Clip = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
    }

    // ---- Loaded / lifetime ----

    private void BoardInBoardPanel_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs in order: the logical canvas first so page loading scales to it, then labels, page,
        // tool visuals, pen widths, toolbar layout, host and window hooks, and default placement.
        ApplyLogicalCanvas();
        ApplyLanguage();
        LoadCurrentPageFromSession();
        UpdatePageNavigationUi();
        ApplyToolSelectionVisuals();
        ApplyPenToAdapter();
        ApplyToolbarDensity(!_isFullscreen);
        ApplyToolbarBorderClips();
        WireHostSizeChanged();
        WireChromeDigitizerOnWindow();
        if (!_hasWindowedBounds && !_isFullscreen)
            PlaceWindowedInHost();

        // Suppress touch feedback on the ink area roots of the hosting window.
        var win = Window.GetWindow(this);
        if (win is not null)
        {
            // Touch feedback is suppressed on the root grid, the ink host, the canvas and the
            // preview canvas within the hosting window.
            InkWindowTouchFeedbackSuppressor.Attach(
                win,
                [RootGrid, InkHost, InkCanvas, EraserPreviewCanvas]);
        }
    }

    /// <summary>Detaches touch feedback suppression from the ink area roots.</summary>
    private void DetachInkFeedback()
    {
        InkWindowTouchFeedbackSuppressor.DetachInkAreaRoots(
            [RootGrid, InkHost, InkCanvas, EraserPreviewCanvas]);
    }

    /// <summary>
    /// Unloading releases gestures and window ink, then removes the window, toolbar, host and
    /// feedback hooks; Loaded wires them again.
    /// </summary>
    private void BoardInBoardPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        ReleaseChromePointerCapture();
        AbortAllWindowInk();
        UnwireChromeDigitizerOnWindow();
        UnwireToolbarHover();
        UnwireHostSizeChanged();
        DetachInkFeedback();
    }

    /// <summary>Overlay host resized — keep the overlay and ink canvas in step.</summary>
    private void WireHostSizeChanged()
    {
        // Wires the parent Canvas once and remembers it, so unwiring reaches the same Canvas even
        // after the parent changes.
        if (GetHost() is not { } host || _hostSizeWired) return;
        host.SizeChanged += OverlayHost_SizeChanged;
        _wiredHost = host;
        _hostSizeWired = true;
    }

    private void UnwireHostSizeChanged()
    {
        if (_wiredHost is not null && _hostSizeWired)
            _wiredHost.SizeChanged -= OverlayHost_SizeChanged;
        _wiredHost = null;
        _hostSizeWired = false;
    }

    /// <summary>
    /// On host resize the logical canvas follows; fullscreen refills the host, and windowed mode
    /// clamps the panel inside it.
    /// </summary>
    private void OverlayHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyLogicalCanvas();
        if (_isFullscreen)
            ApplyFullscreenLayout();
        else
            ClampToHost();
    }

    // ---- Placement ---------------------------------------------------

    private Canvas? GetHost() => Parent as Canvas;

    /// <summary>
    /// Fixes InkHost to the host size in DIP and records it as the logical canvas; sizes under 1
    /// are ignored.
    /// </summary>
    private void ApplyLogicalCanvas()
    {
        var size = GetHostDip();
        if (size.Width < 1 || size.Height < 1) return;
        _logicalCanvasDip = size;
        if (InkHost is not null)
        {
            InkHost.Width = size.Width;
            InkHost.Height = size.Height;
        }
    }

    /// <summary>
    /// Host canvas size, else window size, else MinWidth × MinHeight.
    /// </summary>
    private Size GetHostDip()
    {
        var host = GetHost();
        if (host is not null && host.ActualWidth >= 1 && host.ActualHeight >= 1)
            return new Size(host.ActualWidth, host.ActualHeight);

        var win = Window.GetWindow(this);
        if (win is not null && win.ActualWidth >= 1 && win.ActualHeight >= 1)
            return new Size(win.ActualWidth, win.ActualHeight);

        return new Size(MinWidth, MinHeight);
    }

    // ---- Fullscreen (fills the host canvas) --

    private void ToggleFullscreen()
    {
        if (_isFullscreen)
            EnterWindowed();
        else
            EnterFullscreen();
    }

    /// <summary>
    /// Bounds are remembered before ApplyFullscreenChrome sets _isFullscreen, because
    /// RememberWindowedBoundsIfNeeded refuses once that flag is set.
    /// </summary>
    private void EnterFullscreen()
    {
        PersistCurrentPage();
        RememberWindowedBoundsIfNeeded();
        _windowedBoundsBeforeFullscreen = _windowedBounds;
        _hasWindowedBoundsBeforeFullscreen = _hasWindowedBounds;
        ApplyFullscreenChrome(fullscreen: true);
        ApplyFullscreenLayout();
    }

    /// <summary>
    /// Restores the bounds saved on entering fullscreen, else the last windowed bounds, else the
    /// default centered placement. Persistence is suppressed meanwhile, so resize events fired by
    /// the restore do not record intermediate bounds.
    /// </summary>
    private void EnterWindowed()
    {
        PersistCurrentPage();
        var restore = _hasWindowedBoundsBeforeFullscreen
            ? _windowedBoundsBeforeFullscreen
            : (_hasWindowedBounds ? _windowedBounds : (Rect?)null);
        _suppressWindowedBoundsPersist = true;
        try
        {
            ApplyFullscreenChrome(fullscreen: false);
            ApplyLogicalCanvas();
            if (restore is { } r)
                ApplySavedWindowedBounds(r);
            else
                PlaceWindowedInHost();
        }
        finally
        {
            _suppressWindowedBoundsPersist = false;
        }
    }

    /// <summary>
    /// Fullscreen puts the panel at (0, 0) with the host's size, at least MinWidth or MinHeight,
    /// then notifies layout listeners.
    /// </summary>
    private void ApplyFullscreenLayout()
    {
        if (GetHost() is not { } host) return;
        Canvas.SetLeft(this, 0);
        Canvas.SetTop(this, 0);
        Width = Math.Max(MinWidth, host.ActualWidth);
        Height = Math.Max(MinHeight, host.ActualHeight);
        ChromeLayoutChanged?.Invoke();
    }

    /// <summary>
    /// Host dimensions of 1 or less are treated as unknown, and the saved size serves as the limit.
    /// Example: a saved width of 900 in a host 800 wide gives a width of 800; ClampToHost then
    /// pulls the position inside, and the final values become the windowed bounds.
    /// </summary>
    private void ApplySavedWindowedBounds(Rect saved)
    {
        var host = GetHost();
        double hostW = host is { ActualWidth: > 1 } ? host.ActualWidth : saved.Width;
        double hostH = host is { ActualHeight: > 1 } ? host.ActualHeight : saved.Height;
        double w = Math.Min(hostW, Math.Max(MinWidth, saved.Width));
        double h = Math.Min(hostH, Math.Max(MinHeight, saved.Height));
        Canvas.SetLeft(this, saved.X);
        Canvas.SetTop(this, saved.Y);
        Width = w;
        Height = h;
        ClampToHost();
        _windowedBounds = new Rect(GetCanvasLeft(), GetCanvasTop(), Width, Height);
        _hasWindowedBounds = true;
    }

    /// <summary>
    /// _isFullscreen is set first because the chrome fill and the toolbar density read it.
    /// </summary>
    private void ApplyFullscreenChrome(bool fullscreen)
    {
        _isFullscreen = fullscreen;
        if (WindowedBottomChrome is not null)
            WindowedBottomChrome.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;

        if (WindowedModeIcon is not null)
            WindowedModeIcon.Icon = fullscreen ? "fullscreen_minimize" : "fullscreen";

        ApplyChromeFill();
        ApplyToolbarDensity(compact: !fullscreen);

        FullscreenChanged?.Invoke(fullscreen);
    }

    /// <summary>
    /// Compact buttons are fixed 32 DIP squares; the full layout uses resource minimum sizes
    /// (fallback 64 × 52) with automatic width and height. Labels and the page icon show only in
    /// the full layout, and tooltips are always cleared.
    /// </summary>
    private void ApplyToolbarDensity(bool compact)
    {
        double buttonWidth = compact
            ? CompactToolbarButtonDip
            : ResolveToolbarDip("ToolbarButtonMinWidth", 64);
        double buttonHeight = compact
            ? CompactToolbarButtonDip
            : ResolveToolbarDip("ToolbarButtonMinHeight", 52);
        foreach (var button in new[]
        {
            HideButton, WindowedModeButton, PenButton, EraserButton, UndoButton, RedoButton,
            AddPageButton, PrevPageButton, NextPageButton
        })
        {
            ApplyToolbarButtonDensity(button, compact, buttonWidth, buttonHeight);
            SetButtonTooltip(button, null);
        }

        SetLabelVisible(HideLabel, !compact);
        SetLabelVisible(WindowedModeLabel, !compact);
        SetLabelVisible(PenLabel, !compact);
        SetLabelVisible(EraserLabel, !compact);
        SetLabelVisible(UndoLabel, !compact);
        SetLabelVisible(RedoLabel, !compact);
        SetLabelVisible(AddPageLabel, !compact);
        SetLabelVisible(PrevPageLabel, !compact);
        SetLabelVisible(NextPageLabel, !compact);
        if (PageNumberIcon is not null)
            PageNumberIcon.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        if (PageNumberHost is not null)
        {
            PageNumberHost.MinWidth = buttonWidth;
            PageNumberHost.MinHeight = buttonHeight;
            PageNumberHost.Width = compact ? buttonWidth : double.NaN;
            PageNumberHost.Height = compact ? buttonHeight : double.NaN;
            if (PageNumberHost.Children.Count > 0 &&
                PageNumberHost.Children[0] is StackPanel pageStack)
            {
                pageStack.Margin = new Thickness(0);
            }
        }
        if (PageNumberText is not null)
        {
            // The page number uses size 11 in the compact layout, otherwise the label font size
            // resource (fallback 14).
            PageNumberText.FontSize = compact
                ? 11
                : ResolveToolbarDip("ToolbarLabelFontSize", 14);
            PageNumberText.Margin = compact ? new Thickness(0) : new Thickness(0, 2, 0, 0);
        }
        ApplyToolbarBorderClips();
    }

    /// <summary>
    /// A NaN width or height lets the button size to its content above the minimum.
    /// </summary>
    private static void ApplyToolbarButtonDensity(
        Button? button,
        bool compact,
        double width,
        double height)
    {
        if (button is null) return;

        button.MinWidth = width;
        button.MinHeight = height;
        button.Width = compact ? width : double.NaN;
        button.Height = compact ? height : double.NaN;

        if (button.Content is not StackPanel stack)
            return;

        stack.Margin = new Thickness(0);

        // Glyph text: crisp display-mode rendering, grayscale when compact.
        if (stack.Children.Count > 0 && stack.Children[0] is TextBlock glyph)
        {
            glyph.FontSize = compact ? 16 : 18;
            TextOptions.SetTextFormattingMode(glyph, TextFormattingMode.Display);
            TextOptions.SetTextHintingMode(glyph, TextHintingMode.Fixed);
            TextOptions.SetTextRenderingMode(
                glyph,
                compact ? TextRenderingMode.Grayscale : TextRenderingMode.Auto);
        }

        if (stack.Children.Count > 1 && stack.Children[1] is TextBlock labelBlock)
            labelBlock.Margin = compact ? new Thickness(0) : new Thickness(0, 2, 0, 0);
    }

    /// <summary>
    /// Returns the resource when it is a positive double, otherwise the fallback.
    /// </summary>
    private double ResolveToolbarDip(string resourceKey, double fallback)
    {
        return TryFindResource(resourceKey) is double value && value > 0
            ? value
            : fallback;
    }

    private static void SetLabelVisible(UIElement? label, bool visible)
    {
        if (label is null) return;
        label.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SetButtonTooltip(Button? button, string? text)
    {
        if (button is null) return;
        button.ToolTip = string.IsNullOrEmpty(text) ? null : text;
    }

}
