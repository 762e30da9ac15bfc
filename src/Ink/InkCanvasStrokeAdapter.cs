/*
 * Drives a WPF InkCanvas entirely from preview stylus, mouse and touch events, with the canvas's
 * own editing mode switched off, and routes each contact to one role. The roles are finger page
 * swipe, finger select, stroke eraser, large-touch auto erase, laser pointer, ruler-edge dry ink,
 * or plain pass-through to the PreviewStylus* subscribers. Dry ink runs through a
 * DryInkStrokeSessionController whose sessions are keyed by a source device id plus a contact id.
 * Real-mouse ink uses source 32766 and contact 0, and ruler stylus ink uses source 32765. Erasing
 * turns each sample into a sub-sampled center path, buffers it per contact, and applies it to the
 * canvas Strokes through InkStrokeEraserUtil, while a session baseline, start set and split
 * candidates accumulate until the canvas goes idle and TryCommitEraserUndoSession reports them
 * once. A window-level "mouse hybrid guard" counts host digitizer contacts so that mouse events
 * promoted from touch cannot start or continue mouse ink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using CalmeFen.DesktopAnnotation;
using CalmeFen.Ruler;
using CalmeFen.Toolbar.Pointer;
using Stroke = System.Windows.Ink.Stroke;

namespace CalmeFen.Ink;

/// <summary>
/// Ink-coordinated InkCanvas: pen / highlighter (via tray coordinator), stroke-path eraser,
/// laser pointer and ruler / compass dry ink.
/// </summary>
public sealed class InkCanvasStrokeAdapter : IDisposable
{
    /// <summary>
    /// The canvas whose Strokes collection is drawn into, erased from and shielded. Its editing
    /// mode, cursor and focusable state are overwritten in the constructor and restored in Dispose.
    /// </summary>
    private readonly InkCanvas _canvas;
    private readonly Action<Stroke> _onStrokeCollected;
    /// <summary>
    /// Receives, once per erase session, the strokes that existed at the session's first erase tick
    /// and are gone from Strokes at commit, after split pieces have been remapped. Exceptions from
    /// it are traced and swallowed.
    /// </summary>
    private readonly Action<IReadOnlyCollection<Stroke>> _onStrokesErased;
    /// <summary>
    /// Optional undo sink called with (baseline, after) snapshots of Strokes. The baseline is only
    /// captured in EraseStrokesAlongPath when this callback is non-null, so leaving it null also
    /// skips that snapshot.
    /// </summary>
    private readonly Action<IReadOnlyList<Stroke>, IReadOnlyList<Stroke>>? _onEraserUndoSessionCommitted;
    /// <summary>
    /// Passed to the dry-ink controller for ordinary sessions, and also invoked directly by
    /// CompleteCompassArcSession so that the arc and its center dot arrive as one batch.
    /// </summary>
    private readonly Action<IReadOnlyList<Stroke>>? _onDryInkSessionCompleted;
    /// <summary>
    /// Owns every dry-ink session. Its HasActiveSessions feeds AnyActiveDrawing and
    /// IsCanvasPointerIdle, and its active strokes are shielded from the eraser in
    /// EraseStrokesAlongPath.
    /// </summary>
    private readonly DryInkStrokeSessionController _dryInkStroke;

    /// <summary>
    /// Which kind of eraser contact currently drives EraserPreviewChanged. None means the next
    /// eraser contact to register takes the lead.
    /// </summary>
    private enum EraserPreviewLeadKind
    {
        None,
        Mouse,
        Stylus
    }

    // Collection buffers reused across erase ticks.
    private readonly List<Stroke> _newSegmentsBuf = new(32);
    /// <summary>
    /// Returned by RefillErasePathSliceFromRange as the unapplied tail of a throttle buffer. Each
    /// refill overwrites it, so a caller must finish erasing with a slice before requesting
    /// another.
    /// </summary>
    private readonly List<Point> _erasePathSlice = new(64);

    /// <summary>
    /// WPF DrawingAttributes for the instrument-managed pen, set by <see cref="SetInstrumentPen"/>.
    /// Each new stroke clones this instance, so later changes affect only the next stroke.
    /// </summary>
    private DrawingAttributes? _instrumentPenDa;

    /// <summary>
    /// Returns a fresh DrawingAttributes on every call, so callers such as
    /// TryAddCompassCenterMarkStroke can change width, height or FitToCurve on the result without
    /// touching _instrumentPenDa or the canvas defaults.
    /// </summary>
    private DrawingAttributes CloneInstrumentPenDa()
    {
        if (_instrumentPenDa is not null)
        {
            return _instrumentPenDa.Clone();
        }

        // Fallback: clone whatever's in DefaultDrawingAttributes. If that value happens to be a
        // highlighter, normalize to an opaque pen instead.
        var dda = _canvas.DefaultDrawingAttributes;
        if (!dda.IsHighlighter)
        {
            return dda.Clone();
        }

        // The width is fixed at 2.0 here, whatever width the highlighter default had; only its
        // color is kept, made opaque.
        return InkPenDrawingAttributes.CreatePen(
            width: 2.0,
            InkPenDrawingAttributes.OpaqueRgb(dda.Color));
    }
    /// <summary>
    /// Snapshots of the canvas settings the constructor overrides. Dispose writes them back, inside
    /// a try block because the canvas may already be torn down.
    /// </summary>
    private readonly bool _canvasOriginalFocusable;
    private readonly InkCanvasEditingMode _canvasOriginalEditingMode;
    private readonly bool _canvasOriginalUseCustomCursor;
    /// <summary>
    /// Set first thing in Dispose. Public entry points check it and return early, so calls arriving
    /// during or after teardown do nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Copy of Strokes taken on the first effective erase tick of a session, and only when the undo
    /// callback exists. It is consumed and nulled by TryCommitEraserUndoSession.
    /// </summary>
    private List<Stroke>? _eraserUndoBaseline;
    /// <summary>
    /// Set when any EraseAlongPath call reports a change. If it is still false at commit, the
    /// session reports nothing to any callback.
    /// </summary>
    private bool _eraserUndoHadEffect;
    /// <summary>
    /// Strokes present at the session's first erase tick. At commit, the strokes still on the
    /// canvas are subtracted from it, and what remains is reported as erased.
    /// </summary>
    private HashSet<Stroke>? _sessionStartStrokeRefs;
    /// <summary>
    /// New pieces created by erasing during this session. At commit they are handed to
    /// SplitLongInkStrokes as the only candidates it may split.
    /// </summary>
    private HashSet<Stroke>? _sessionSplitCandidates;
    /// <summary>
    /// Tick deadline set by InkLargeAreaAutoEraserPolicy when the last eraser of a large auto
    /// session lifts. While the grace is active, a touch down starts erasing even if it would not
    /// otherwise qualify.
    /// </summary>
    private long _largeTouchPostEraserGraceUntilTick;
    /// <summary>
    /// True from a mouse left-down that starts the mouse eraser until mouse up, or until a stylus
    /// or large-touch eraser flushes and clears it.
    /// </summary>
    private bool _eraserMouse;
    /// <summary>
    /// True while a real-mouse dry-ink session (source 32766, contact 0) is live. Every abort and
    /// finalize path resets it together with the controller session.
    /// </summary>
    private bool _mouseHybridInkActive;
    /// <summary>
    /// Last projected mouse position. FinalizeMouseHybridInkSessionIfNeeded uses it to end the
    /// session when no final mouse event will arrive.
    /// </summary>
    private double _mouseHybridLastX;
    private double _mouseHybridLastY;
    /// <summary>
    /// True while the left mouse button drives the laser. Only one laser source runs at a time, so
    /// a stylus down during this is swallowed.
    /// </summary>
    private bool _laserMouseActive;
    private Point _laserMouseLastPos;
    /// <summary>
    /// Fixed contact id reported to LaserPointerSample for mouse laser samples, so the laser layer
    /// can tell them apart from stylus samples.
    /// </summary>
    private const int LaserMouseContactId = -2;
    /// <summary>
    /// Count of host digitizer contacts down, kept in step with _mouseHybridGuardTrackedContactIds.
    /// It is decremented only when an id is actually removed from the set and the count is
    /// positive, so it never goes below zero.
    /// </summary>
    private int _touchContactsDownForMouseHybridGuard;
    /// <summary>
    /// Window the guard handlers were added to, kept so the same window is used for RemoveHandler.
    /// The flag below prevents adding the handlers twice.
    /// </summary>
    private Window? _mouseHybridGuardWindow;
    private bool _mouseHybridGuardWindowHooked;
    /// <summary>
    /// Handler delegates are cached so UnhookMouseHybridGuardWindow can pass the same instances to
    /// RemoveHandler; a freshly created delegate would not remove the ones that were added.
    /// </summary>
    private StylusEventHandler? _windowPreviewStylusUpHandler;
    private StylusEventHandler? _windowPreviewStylusMoveHandler;
    private StylusDownEventHandler? _windowPreviewStylusDownHandler;
    private EventHandler<TouchEventArgs>? _windowPreviewTouchDownHandler;
    private EventHandler<TouchEventArgs>? _windowPreviewTouchUpHandler;
    private MouseButtonEventHandler? _windowPreviewMouseLeftButtonDownHandler;
    private MouseEventHandler? _windowPreviewMouseMoveHandler;
    private MouseButtonEventHandler? _windowPreviewMouseLeftButtonUpHandler;
    /// <summary>
    /// Tick of the last counted digitizer down, fed to the promoted-mouse policy.
    /// ClearMouseHybridGuardContacts resets it to 0.
    /// </summary>
    private long _lastHostDigitizerTouchDownTick64;
    /// <summary>
    /// Tick of the last touch-path registration. A touch-type stylus down within
    /// TouchStylusHybridGuardDedupeMs of it is not registered a second time.
    /// </summary>
    private long _lastTouchPathHybridGuardRegisterTick64;

    public const int HidHybridStrokeGraduatedBodyPointCount = 20;
    public const int HidHybridStrokeSegmentPointCount = 20;

    /// <summary>
    /// When false, the canvas never handles input: no canvas handlers are attached, arbiter hooks
    /// are skipped, and both the constructor and UpdateInputRouting keep IsHitTestVisible false.
    /// </summary>
    private readonly bool _subscribeCanvasStylusEvents;

    /// <summary>
    /// Ids of digitizer contacts counted by the guard. Set semantics mean a repeated down for the
    /// same id does not raise the count twice.
    /// </summary>
    private readonly HashSet<int> _mouseHybridGuardTrackedContactIds = new();
    /// <summary>
    /// Extra touch contacts that came down during a large-touch auto erase. They are captured and
    /// their positions are recorded, but they do not erase until PromoteOneLargeTouchDeferredEraser
    /// makes one of them the lead.
    /// </summary>
    private readonly HashSet<int> _largeTouchDeferredEraserTouchIds = new();
    /// <summary>
    /// Latest canvas position per deferred id. On promotion it becomes the first erase sample for
    /// that contact.
    /// </summary>
    private readonly Dictionary<int, Point> _largeTouchDeferredLastPosById = new();
    /// <summary>
    /// Last erase sample per stylus. It is the start point of the next BuildCenterPath, and the
    /// preview position used when the lead is handed to another stylus.
    /// </summary>
    private readonly Dictionary<int, Point> _eraserLastSampleByStylusId = new();

    /// <summary>
    /// Default eraser radius in DIPs, clamped to 10..120 by SetEraserRadius. The default tip is an
    /// ellipse of twice this size, so 52 gives a 104-DIP disc.
    /// </summary>
    private float _eraserRadius = 52f;

    /// <summary>
    /// Coarse removal cap (radius in DIPs) for a rectangular eraser — half the diagonal, at least 4.
    /// </summary>
    private static double EraserCoarseRadiusForRectangle(double width, double height) =>
        Math.Max(0.5 * Math.Sqrt(width * width + height * height), 4);

    /// <summary>
    /// Sub-center sampling step derived from <see cref="_eraserRadius"/>; see
    /// <see cref="InkStrokeEraserUtil.PathStepFromEraserRadius"/>.
    /// </summary>
    private double EraserPathStepPx => InkStrokeEraserUtil.PathStepFromEraserRadius(_eraserRadius);

    /// <summary>
    /// Caches the touch tablet id whenever the event carries a touch device. Later calls without an
    /// event, or for non-touch devices, fall back to that cache and return -1 if nothing was
    /// stored.
    /// </summary>
    private int ResolveTabletDeviceIdForEraser(int stylusId, StylusEventArgs? stylusEvent)
    {
        var dev = stylusEvent?.StylusDevice;
        if (dev is not null && dev.TabletDevice.Type == TabletDeviceType.Touch)
        {
            int id = dev.TabletDevice.Id;
            _touchTabletDeviceIdByStylusId[stylusId] = id;
            return id;
        }

        return _touchTabletDeviceIdByStylusId.TryGetValue(stylusId, out int cached) ? cached : -1;
    }

    /// <summary>
    /// The query carries the tablet id, the ink position and the canvas's current
    /// ActualWidth/ActualHeight, so the DIP conversion follows the canvas size at the moment of
    /// sampling.
    /// </summary>
    private TouchBoardPhysicalMmQuery BuildEraserBoardMmQuery(int tabletDeviceId, double inkXDip, double inkYDip) =>
        new(tabletDeviceId, inkXDip, inkYDip, _canvas.ActualWidth, _canvas.ActualHeight);

    /// <summary>Rect sample: deciMM → board mm → canvas DIP.</summary>
    private void MapRectContactRawToDip(double rawW, double rawH, in TouchBoardPhysicalMmQuery query,
        out double dipW, out double dipH)
    {
        // Passes the caching wrapper, so the board-mm lookup runs at most once per tablet until
        // BoardPhysicalSizeMmProvider is replaced.
        TouchContactDeciMmToCanvasDip.RectRawDeciMmToDip(
            rawW, rawH, _canvas, query, _boardMmProviderCached, out dipW, out dipH);
    }

    private double MapContactExtentRawToDip(double rawDeciMm, in TouchBoardPhysicalMmQuery query) =>
        TouchContactDeciMmToCanvasDip.ExtentRawDeciMmToDip(rawDeciMm, _canvas, query, _boardMmProviderCached);

    /// <summary>
    /// The checks run in a fixed order: rectangle, then circle, then finger disc, then None. It
    /// returns false only for non-touch devices or events without points, and callers keep their
    /// cached shape in that case; every other touch event yields some spec, with None meaning the
    /// default radius.
    /// </summary>
    private bool TryResolveTouchEraserSpec(StylusEventArgs e, int stylusId,
        out EraserSampleSpec spec)
    {
        spec = default;
        if (e.StylusDevice?.TabletDevice?.Type != TabletDeviceType.Touch)
        {
            return false;
        }

        // Points are taken relative to the canvas, and only the first point's packed features are
        // read.
        var points = e.GetStylusPoints(_canvas);
        if (points is null || points.Count == 0)
        {
            return false;
        }

        var feature = points[0];
        int tabletId = ResolveTabletDeviceIdForEraser(stylusId, e);
        var inkPos = e.GetPosition(_canvas);
        var query = BuildEraserBoardMmQuery(tabletId, inkPos.X, inkPos.Y);
        // Either test is enough: the device's name or id can match, or the tablet id cached for
        // this stylus.
        bool isConnectedDigitizer = IsOurConnectedDigitizer(e.StylusDevice) ||
                                    IsOurConnectedDigitizerId(tabletId);
        // Rectangle and circle contact geometry apply only when RotateObjectEraserEnabled is on.
        // With it off, a connected digitizer can only produce the finger disc or None.
        if (isConnectedDigitizer &&
            RotateObjectEraserEnabled &&
            TouchStylusContactFeatures.TryGetRectangleEraserContact(
                feature,
                out double rawRectW,
                out double rawRectH,
                out double rotationDeg))
        {
            MapRectContactRawToDip(rawRectW, rawRectH, query, out double dipRectW, out double dipRectH);
            spec = new EraserSampleSpec
            {
                Shape = EraserShape.Rectangle,
                Width = dipRectW,
                Height = dipRectH,
                RotationDegrees = rotationDeg
            };
            return true;
        }

        if (isConnectedDigitizer &&
            RotateObjectEraserEnabled &&
            TouchStylusContactFeatures.TryGetCircleEraserContact(feature, out double rawDiameter))
        {
            double dipDiameter = MapContactExtentRawToDip(rawDiameter, query);
            spec = new EraserSampleSpec
            {
                Shape = EraserShape.ContactCircle,
                CircleDiameter = dipDiameter
            };
            return true;
        }

        // Finger disc: pen-flyout erase mode, tool id 0, and a contact whose larger raw side is at
        // least 1.0. For example, w=0.6 and h=0.8 fall through to None.
        if (isConnectedDigitizer &&
            PenFlyoutFingerTouchEraseMode &&
            TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(feature, out byte penTool, out _) &&
            penTool == 0 &&
            TouchStylusContactFeatures.TryGetContactWidthHeight(feature, out double fingerW, out double fingerH) &&
            Math.Max(fingerW, fingerH) >= 1.0)
        {
            // The larger side is used so the disc covers the contact's longer axis.
            double contactExtent = Math.Max(fingerW, fingerH);
            double dipDiameter = MapContactExtentRawToDip(contactExtent, query);
            spec = new EraserSampleSpec
            {
                Shape = EraserShape.ContactCircle,
                CircleDiameter = dipDiameter
            };
            return true;
        }

        // No contact geometry: default eraser radius.
        spec = new EraserSampleSpec { Shape = EraserShape.None };
        return true;
    }

    /// <summary>
    /// Caches the eraser shape for a host-fed contact from its feature point: rectangle or circle
    /// on a connected digitizer, finger circle in pen-flyout erase mode, otherwise the default radius.
    /// </summary>
    private bool TryCacheEraserSpecFromFeaturePoint(int stylusId, Point posInCanvas, StylusPoint feature)
    {
        // There is no stylus event here, so the tablet id comes only from the cache, filled by
        // TryBeginHostFedEraser's tabletDeviceId or by an earlier stylus event, and only the id
        // form of the connected-digitizer test is available.
        int tabletId = _touchTabletDeviceIdByStylusId.TryGetValue(stylusId, out int t) ? t : -1;
        var query = BuildEraserBoardMmQuery(tabletId, posInCanvas.X, posInCanvas.Y);
        bool isConnectedDigitizer = IsOurConnectedDigitizerId(tabletId);

        if (isConnectedDigitizer &&
            RotateObjectEraserEnabled &&
            TouchStylusContactFeatures.TryGetRectangleEraserContact(
                feature,
                out double rawRectW,
                out double rawRectH,
                out double rotationDeg))
        {
            MapRectContactRawToDip(rawRectW, rawRectH, query, out double dipW, out double dipH);
            _eraserLastSampleSpecByStylusId[stylusId] = new EraserSampleSpec
            {
                Shape = EraserShape.Rectangle,
                Width = dipW,
                Height = dipH,
                RotationDegrees = rotationDeg
            };
            return true;
        }

        if (isConnectedDigitizer &&
            RotateObjectEraserEnabled &&
            TouchStylusContactFeatures.TryGetCircleEraserContact(feature, out double rawDiameter))
        {
            double dipDiameter = MapContactExtentRawToDip(rawDiameter, query);
            _eraserLastSampleSpecByStylusId[stylusId] = new EraserSampleSpec
            {
                Shape = EraserShape.ContactCircle,
                CircleDiameter = dipDiameter
            };
            return true;
        }

        if (isConnectedDigitizer &&
            PenFlyoutFingerTouchEraseMode &&
            TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(feature, out byte penTool, out _) &&
            penTool == 0 &&
            TouchStylusContactFeatures.TryGetContactWidthHeight(feature, out double fingerW, out double fingerH) &&
            Math.Max(fingerW, fingerH) >= 1.0)
        {
            double contactExtent = Math.Max(fingerW, fingerH);
            double dipDiameter = MapContactExtentRawToDip(contactExtent, query);
            _eraserLastSampleSpecByStylusId[stylusId] = new EraserSampleSpec
            {
                Shape = EraserShape.ContactCircle,
                CircleDiameter = dipDiameter
            };
            return true;
        }

        // None is stored explicitly so that a rectangle or circle cached from an earlier sample is
        // not reused after the contact stops reporting geometry.
        _eraserLastSampleSpecByStylusId[stylusId] = new EraserSampleSpec { Shape = EraserShape.None };
        return true;
    }

    /// <summary>
    /// Used for deferred large-touch contacts, so a contact promoted later starts erasing with its
    /// latest shape. A false result leaves the previous cache in place.
    /// </summary>
    private void CacheEraserSampleSpecFromTouchStylus(StylusEventArgs e, int stylusId)
    {
        if (TryResolveTouchEraserSpec(e, stylusId, out EraserSampleSpec spec))
        {
            _eraserLastSampleSpecByStylusId[stylusId] = spec;
        }
    }

    /// <summary>
    /// Picks the preview overload from the cached shape. A missing entry or None yields
    /// position-only info.
    /// </summary>
    private InkEraserPreviewInfo BuildEraserPreviewInfo(double x, double y, int stylusId)
    {
        var pos = new Point(x, y);
        if (_eraserLastSampleSpecByStylusId.TryGetValue(stylusId, out EraserSampleSpec spec))
        {
            switch (spec.Shape)
            {
                case EraserShape.Rectangle:
                    return new InkEraserPreviewInfo(pos, spec.Width, spec.Height, spec.RotationDegrees);
                case EraserShape.ContactCircle:
                    return new InkEraserPreviewInfo(pos, spec.CircleDiameter);
            }
        }

        return new InkEraserPreviewInfo(pos);
    }

    /// <summary>
    /// Combines dry-ink sessions with the wet-ink coordinator's report. A null
    /// HasActiveWetInkDrawing counts as no wet ink. Callers pass their own contact id so their own
    /// wet stroke does not block them.
    /// </summary>
    private bool AnyActiveDrawing(int? excludeWetStylusId = null)
    {
        return _dryInkStroke.HasActiveSessions || (HasActiveWetInkDrawing?.Invoke(excludeWetStylusId) ?? false);
    }

    /// <summary>
    /// Counts only live stylus erasers and the mouse eraser; deferred large-touch ids are not
    /// included.
    /// </summary>
    private bool AnyActiveEraser() => _eraserStylusIds.Count > 0 || _eraserMouse;

    /// <summary>
    /// Create a new InkCanvas-based adapter.
    /// </summary>
    public InkCanvasStrokeAdapter(
        InkCanvas canvas,
        Action<Stroke> onStrokeCollected,
        Action<IReadOnlyCollection<Stroke>> onStrokesErased,
        Action<IReadOnlyList<Stroke>, IReadOnlyList<Stroke>>? onEraserUndoSessionCommitted = null,
        bool subscribeCanvasStylusEvents = true,
        Action<IReadOnlyList<Stroke>>? onDryInkSessionCompleted = null,
        Action<int, int, Stroke?>? onDryInkCurrentSegmentChanged = null)
    {
        // Field initializers, including _dryLiveRoot, have already run, so the controller below
        // receives a live container.
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _onStrokeCollected = onStrokeCollected ?? throw new ArgumentNullException(nameof(onStrokeCollected));
        _onStrokesErased = onStrokesErased ?? throw new ArgumentNullException(nameof(onStrokesErased));
        _onEraserUndoSessionCommitted = onEraserUndoSessionCommitted;
        _onDryInkSessionCompleted = onDryInkSessionCompleted;
        _subscribeCanvasStylusEvents = subscribeCanvasStylusEvents;
        _dryInkStroke = new DryInkStrokeSessionController(
            canvas,
            onDryInkSessionCompleted,
            onDryInkCurrentSegmentChanged,
            _dryLiveRoot);

        // Cache the original InkCanvas state so Dispose can restore it.
        _canvasOriginalEditingMode = _canvas.EditingMode;
        _canvasOriginalUseCustomCursor = _canvas.UseCustomCursor;

        // Our manual dry ink subscribes to stylus + mouse preview input below; the InkCanvas
        // runs with InkCanvasEditingMode.None so preview stylus input is not consumed by the
        // InkCanvas editing pipeline.
        _canvas.EditingMode = InkCanvasEditingMode.None;
        _canvas.UseCustomCursor = true;

        // With UseCustomCursor set, this Cursor value is what the canvas shows, which hides the
        // pointer over it.
        _canvas.Cursor = Cursors.None;

        // Keep the ink-coordinated canvas passive so activation cannot bring a focus ring
        // over a touch target.
        _canvasOriginalFocusable = _canvas.Focusable;
        _canvas.Focusable = false;

        // Turns off WPF's press-and-hold, flick, tap and touch feedback on the canvas, so holds
        // and flicks reach the handlers as plain stylus input instead of being turned into
        // gestures or visual feedback.
        Stylus.SetIsPressAndHoldEnabled(_canvas, false);
        Stylus.SetIsFlicksEnabled(_canvas, false);
        Stylus.SetIsTapFeedbackEnabled(_canvas, false);
        Stylus.SetIsTouchFeedbackEnabled(_canvas, false);

        // Preview (tunneling) events are used so the adapter sees input before the canvas and its
        // children, and can mark it handled.
        if (_subscribeCanvasStylusEvents)
        {
            _canvas.PreviewStylusDown += OnPreviewStylusDown;
            _canvas.PreviewStylusMove += OnPreviewStylusMove;
            _canvas.PreviewStylusUp += OnPreviewStylusUp;

            // Mouse input for dry ink
            _canvas.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            _canvas.PreviewMouseMove += OnPreviewMouseMove;
            _canvas.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            _canvas.LostMouseCapture += OnLostMouseCapture;

            // When the pointer arbiter owns dispatch for this window, promoted-mouse
            // classification goes through the arbiter, so the canvas-level touch counting is not
            // attached.
            if (!UsesArbiterInkDispatchForThisCanvas)
            {
                _canvas.PreviewTouchDown += OnPreviewTouchDownForMouseHybridGuard;
                _canvas.PreviewTouchUp += OnPreviewTouchUpForMouseHybridGuard;
            }
        }
        else
        {
            // A non-subscribing canvas is made invisible to hit testing, and UpdateInputRouting
            // keeps it that way.
            _canvas.IsHitTestVisible = false;
        }

        // Applies hit-test visibility for the initial flags before any arbiter or window hooks are
        // installed.
        UpdateInputRouting();
        RegisterArbiterInkDispatchHooksIfNeeded();

        // EnsureMouseHybridGuardWindowHook returns without hooking while Window.GetWindow yields
        // null, so an unloaded canvas defers the hook to its first Loaded event.
        if (_canvas.IsLoaded)
        {
            EnsureMouseHybridGuardWindowHook();
        }
        else
        {
            _canvas.Loaded += OnCanvasLoadedInstallMouseHybridWindowHook;
        }
    }

    /// <summary>
    /// Digitizer dispatch follows the pointer arbiter when it is wired and owns this canvas's window.
    /// </summary>
    private bool UsesArbiterInkDispatchForThisCanvas =>
        ToolbarPointerArbiter.IsWired &&
        ToolbarPointerArbiter.InkDispatchEnabled &&
        ToolbarPointerArbiter.IsInkDispatchHostWindow(Window.GetWindow(_canvas));

    /// <summary>
    /// Stored so that UnregisterArbiterInkDispatchHooksIfNeeded knows which arbiter slots this
    /// adapter filled.
    /// </summary>
    private Action? _arbiterAbortDryInkHandler;
    private Action<StylusDevice>? _arbiterFinalizeDigitizerUpHandler;

    /// <summary>
    /// Hands the arbiter two window-scoped callbacks: one aborts mouse and wet ink, the other
    /// finalizes a digitizer up the canvas may not have seen. Nothing is registered if the canvas
    /// is not yet in a window, although the fields are still set.
    /// </summary>
    private void RegisterArbiterInkDispatchHooksIfNeeded()
    {
        if (!UsesArbiterInkDispatchForThisCanvas || !_subscribeCanvasStylusEvents)
        {
            return;
        }

        _arbiterAbortDryInkHandler = AbortDigitizerInkSessionsForArbiter;
        _arbiterFinalizeDigitizerUpHandler = FinalizeDigitizerContactUpForArbiter;
        var window = Window.GetWindow(_canvas);
        if (window is not null)
        {
            ToolbarPointerArbiter.SetAbortDryInkHandler(window, _arbiterAbortDryInkHandler);
            ToolbarPointerArbiter.SetFinalizeDigitizerUpHandler(window, _arbiterFinalizeDigitizerUpHandler);
        }
    }

    /// <summary>
    /// Called by the arbiter for a digitizer up. It ends any eraser contact for that device,
    /// adjusts the guard count only if the arbiter no longer owns dispatch, then drops tracked ids
    /// whose devices have disappeared.
    /// </summary>
    private void FinalizeDigitizerContactUpForArbiter(StylusDevice stylus)
    {
        if (stylus is not null)
        {
            TryFinalizeStylusEraserContactUp(stylus);
            if (!UsesArbiterInkDispatchForThisCanvas)
            {
                TouchContactEndedForMouseHybridGuard(stylus);
            }
        }

        PruneOrphanMouseHybridGuardContacts();
    }

    /// <summary>
    /// Drops mouse ink without committing it, then asks for transient wet ink to be aborted.
    /// </summary>
    private void AbortDigitizerInkSessionsForArbiter()
    {
        AbortMouseHybridInkSessionWithoutCommit();
        try
        {
            RequestAbortTransientWetInk?.Invoke();
        }
        catch (Exception)
        {
            // Wet-ink coordinator may already be closing when the arbiter aborts.
        }
    }

    /// <summary>
    /// Clears the arbiter slots by setting them to null for the current window. If the canvas has
    /// left its window, only the local references are forgotten.
    /// </summary>
    private void UnregisterArbiterInkDispatchHooksIfNeeded()
    {
        if (_arbiterAbortDryInkHandler is null && _arbiterFinalizeDigitizerUpHandler is null)
        {
            return;
        }

        var window = Window.GetWindow(_canvas);
        if (window is not null)
        {
            if (_arbiterAbortDryInkHandler is not null)
            {
                ToolbarPointerArbiter.SetAbortDryInkHandler(window, null);
            }

            if (_arbiterFinalizeDigitizerUpHandler is not null)
            {
                ToolbarPointerArbiter.SetFinalizeDigitizerUpHandler(window, null);
            }
        }

        _arbiterAbortDryInkHandler = null;
        _arbiterFinalizeDigitizerUpHandler = null;
    }

    /// <summary>
    /// One-shot Loaded handler: it removes itself before hooking, so later Loaded events do not
    /// re-run it.
    /// </summary>
    private void OnCanvasLoadedInstallMouseHybridWindowHook(object sender, RoutedEventArgs e)
    {
        _canvas.Loaded -= OnCanvasLoadedInstallMouseHybridWindowHook;
        EnsureMouseHybridGuardWindowHook();
    }

    /// <summary>
    /// Raised after this adapter has handled a stylus down on the canvas.
    /// </summary>
    public event EventHandler<StylusDownEventArgs>? PreviewStylusDown;
    /// <summary>
    /// Raised after Move and Up are handled here, with e.Handled already true. Host-fed eraser
    /// contacts, which are skipped in OnPreviewStylusMove, do not raise Move.
    /// </summary>
    public event EventHandler<StylusEventArgs>? PreviewStylusMove;
    public event EventHandler<StylusEventArgs>? PreviewStylusUp;

    /// <summary>Eraser position / geometry for the on-screen eraser preview.</summary>
    public event EventHandler<InkEraserPreviewInfo>? EraserPreviewChanged;

    /// <summary>Raised when no eraser contact remains.</summary>
    public event EventHandler? EraserPreviewEnded;

    /// <summary>
    /// While open, stylus down and move on the canvas are marked handled and dropped, mouse
    /// left-down is consumed, and promoted mouse events are swallowed at window level.
    /// </summary>
    public void SetToolPopupIsOpen(bool isOpen)
    {
        if (_disposed)
        {
            return;
        }

        _toolPopupIsOpen = isOpen;
        UpdateInputRouting();
    }

    /// <summary>
    /// The barrier lasts until the next touch up: a touch-type stylus up, a window-level touch up,
    /// or a mouse up that carries no StylusDevice.
    /// </summary>
    public void BeginTouchDismissFromToolPopup()
    {
        if (_disposed)
        {
            return;
        }

        _touchDismissBarrierUntilUp = true;
        UpdateInputRouting();
    }

    /// <summary>
    /// Exposed for diagnostics and for host-side promoted-mouse checks.
    /// </summary>
    internal int MouseHybridGuardDigitizerContactsDown => _touchContactsDownForMouseHybridGuard;

    internal long MouseHybridGuardLastDigitizerDownTick64 => _lastHostDigitizerTouchDownTick64;

    /// <summary>
    /// A real USB mouse event while the guard still counts digitizer contacts that are no longer
    /// present on any tablet clears the stale guard state.
    /// </summary>
    internal void PrepareMouseHybridGuardForPromotedMouseCheck(MouseEventArgs e)
    {
        if (UsesArbiterInkDispatchForThisCanvas)
        {
            return;
        }

        if (!IsRealUsbMouseForHybridGuardReconcile(e))
        {
            return;
        }

        if (_touchContactsDownForMouseHybridGuard <= 0)
        {
            return;
        }

        if (IsAnyTrackedHybridGuardContactLiveOnTablet())
        {
            return;
        }

        ClearMouseHybridGuardContacts("realMouse stale reconcile " + e.RoutedEvent.Name);
    }

    /// <summary>
    /// Mouse events promoted from a stylus or touch carry a StylusDevice, so in practice only
    /// events without one count as a real mouse here.
    /// </summary>
    private static bool IsRealUsbMouseForHybridGuardReconcile(MouseEventArgs e)
    {
        return !IsHostDigitizerTablet(e.StylusDevice?.TabletDevice?.Type) && e.StylusDevice is null;
    }

    /// <summary>
    /// Scans the tablets for each tracked id and returns true on the first one still present.
    /// </summary>
    private bool IsAnyTrackedHybridGuardContactLiveOnTablet()
    {
        if (_mouseHybridGuardTrackedContactIds.Count == 0)
        {
            return false;
        }

        foreach (int id in _mouseHybridGuardTrackedContactIds)
        {
            if (IsStylusIdPresentOnTablet(id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Orphans are collected first and removed afterwards, because removing from a HashSet while
    /// enumerating it would throw.
    /// </summary>
    private void PruneOrphanMouseHybridGuardContacts()
    {
        if (_mouseHybridGuardTrackedContactIds.Count == 0)
        {
            return;
        }

        var removed = new List<int>(_mouseHybridGuardTrackedContactIds.Count);
        foreach (int id in _mouseHybridGuardTrackedContactIds)
        {
            if (!IsStylusIdPresentOnTablet(id))
            {
                removed.Add(id);
            }
        }

        if (removed.Count == 0)
        {
            return;
        }

        foreach (int id in removed)
        {
            _mouseHybridGuardTrackedContactIds.Remove(id);
            if (_touchContactsDownForMouseHybridGuard > 0)
            {
                _touchContactsDownForMouseHybridGuard--;
            }
        }

        // Logged only when at least one id was dropped.
        DesktopAnnotationInputDebug.Log(
            "InkAdapter",
            $"Prune orphan mouse hybrid guard removed={removed.Count} contacts={_touchContactsDownForMouseHybridGuard}");
    }

    /// <summary>
    /// Returns without logging when there is nothing to clear. The down tick is reset as well, so
    /// the promoted-mouse policy's timing starts over.
    /// </summary>
    private void ClearMouseHybridGuardContacts(string reason)
    {
        if (_touchContactsDownForMouseHybridGuard == 0 && _mouseHybridGuardTrackedContactIds.Count == 0)
        {
            return;
        }

        DesktopAnnotationInputDebug.Log(
            "InkAdapter",
            $"Clear mouse hybrid guard ({reason}) contacts={_touchContactsDownForMouseHybridGuard} tracked={_mouseHybridGuardTrackedContactIds.Count}");
        _touchContactsDownForMouseHybridGuard = 0;
        _mouseHybridGuardTrackedContactIds.Clear();
        _lastHostDigitizerTouchDownTick64 = 0;
    }

    /// <summary>
    /// Pen mode is the default. When it is false, mouse left-down starts the mouse eraser,
    /// Stylus-type tablet contacts erase, and UpdateInputRouting clears dry-ink sessions.
    /// </summary>
    private bool _isPenMode = true;

    public bool IsPenMode
    {
        get => _isPenMode;
        set
        {
            _isPenMode = value;
            UpdateInputRouting();
        }
    }

    private bool _toolEraserMode;

    /// <summary>
    /// Tray-driven eraser tool. When true, incoming stylus contacts erase.
    /// </summary>
    public bool ToolEraserMode
    {
        get => _toolEraserMode;
        set
        {
            // Only the true-to-false transition flushes, commits and resets the eraser state left
            // by the tool. Setting the same value again does nothing extra.
            bool wasEraserToolMode = _toolEraserMode;
            _toolEraserMode = value;
            if (wasEraserToolMode && !value)
            {
                ResetStaleEraserToolContactAfterLeavingToolMode();
            }

            UpdateInputRouting();
        }
    }

    private bool _selectToolMode;

    /// <summary>Tray rubber-band select: pen strokes ignored.</summary>
    public bool SelectToolMode
    {
        get => _selectToolMode;
        set
        {
            _selectToolMode = value;
            UpdateInputRouting();
        }
    }

    private bool _shapeToolMode;

    /// <summary>Desktop tray Shape mode: ignore stroke pen input.</summary>
    public bool ShapeToolMode
    {
        get => _shapeToolMode;
        set
        {
            _shapeToolMode = value;
            UpdateInputRouting();
        }
    }

    private bool _laserMode;

    /// <summary>
    /// Laser tool. Aborts wet ink when enabled; the trajectory is reported through
    /// <see cref="LaserPointerSample"/> and drawn elsewhere.
    /// </summary>
    public bool LaserMode
    {
        get => _laserMode;
        set
        {
            if (_laserMode == value)
            {
                return;
            }

            _laserMode = value;
            if (value)
            {
                AbortMouseHybridInkSessionWithoutCommit();

                RequestAbortTransientWetInk?.Invoke();
            }
            else
            {
                EndLaserMouseIfActive(notifyLayer: false);
                bool hadLaserStylusCapture = _laserStylusContactId != int.MinValue;
                _laserStylusContactId = int.MinValue;
                if (hadLaserStylusCapture)
                {
                    ReleaseStylusAndMouseCaptureToOurSurfacesOnly();
                }
            }

            UpdateInputRouting();
        }
    }

    /// <summary>
    /// Optional laser pointer trajectory callbacks.
    /// </summary>
    internal Action<int, Point, LaserPointerPhase>? LaserPointerSample { get; set; }

    // --- Ruler dry-ink constraint ---------------------------------

    /// <summary>
    /// Projects an ink sample onto a ruler edge.
    /// <c>null</c> when no ruler is on the desktop — samples are then used unchanged.
    /// </summary>
    public Func<double, double, int, RulerInkPhase, double, (double x, double y)>? RulerConstraintProjector { get; set; }

    /// <summary>
    /// Cheap pre-test: when the sample is not in any ruler's edge-ink band, the digitizer
    /// pen skips the constraint projection.
    /// </summary>
    public Func<double, double, bool>? RulerEdgeInkBandProbe { get; set; }

    /// <summary>Segment anchor for ruler-locked strokes.</summary>
    public Func<int, (bool ok, double ax, double ay, double duxE, double duyE)>? RulerLockedStrokeSegment { get; set; }

    /// <summary>
    /// Toolbar popup open or post-dismiss touch barrier (through touch-up).
    /// </summary>
    internal bool BlocksNewDigitizerInk =>
        _toolPopupIsOpen || _touchDismissBarrierUntilUp;

    /// <summary>
    /// When true, real mouse ink is ignored at preview.
    /// </summary>
    public bool IgnoreRealMouseInk { get; set; }

    /// <summary>
    /// Returns true when an existing stroke should be treated as reserved and not
    /// deleted by erase gestures.
    /// </summary>
    public Func<Stroke, bool>? PreserveStrokeOnErase { get; set; }

    private bool _acceptSystemTouch = true;

    /// <summary>
    /// When false, every Stylus- or Touch-tablet contact is rejected by
    /// IsHostDigitizerInputBlocked. Turning it off also zeroes the guard directly, without logging,
    /// and aborts mouse ink.
    /// </summary>
    public bool AcceptSystemTouch
    {
        get => _acceptSystemTouch;
        set
        {
            if (_acceptSystemTouch == value)
            {
                return;
            }

            _acceptSystemTouch = value;
            if (!value)
            {
                _touchContactsDownForMouseHybridGuard = 0;
                _mouseHybridGuardTrackedContactIds.Clear();
                AbortMouseHybridInkSessionWithoutCommit();
            }

            UpdateInputRouting();
        }
    }

    /// <summary>
    /// When true, the stylus is captured to the canvas on stylus down for the duration of the stroke.
    /// </summary>
    public bool CaptureDigitizerDuringStroke { get; set; }

    /// <summary>
    /// Temporarily turn hit-testing off so stylus/mouse events cannot reach this canvas.
    /// </summary>
    public void SetHostInputSuspended(bool suspended)
    {
        if (_disposed)
        {
            return;
        }

        _hostInputSuspended = suspended;
        UpdateInputRouting();
    }

    /// <summary>Requests that transient wet ink be aborted.</summary>
    public Action? RequestAbortTransientWetInk { get; set; }

    /// <summary>
    /// True while the wet-ink coordinator reports an in-flight stroke on a contact other than
    /// the given one.
    /// </summary>
    public Func<int?, bool>? HasActiveWetInkDrawing { get; set; }

    /// <summary>True while a stylus or mouse eraser contact is active.</summary>
    public bool IsEraserContactActive => AnyActiveEraser();

    /// <summary>
    /// Applies the ruler constraint to an external ink sample for the given device / contact.
    /// </summary>
    public (double x, double y) ConstrainInkSamplePoint(int sourceDeviceId, int contactId, double x, double y,
        bool isDown, bool contactEnded)
    {
        // contactEnded takes priority over isDown. For example, isDown=true with contactEnded=true
        // yields Up.
        RulerInkPhase phase = contactEnded
            ? RulerInkPhase.Up
            : isDown ? RulerInkPhase.Down : RulerInkPhase.Move;
        int sessionKey = CombineDryInkSessionKey(sourceDeviceId, contactId);
        return ApplyRulerConstraint(x, y, sessionKey, phase);
    }

    /// <summary>
    /// For ruler-locked sessions, the anchor is read before this sample is projected. On Up, the
    /// session completes as a line from A to the projected tip. On Move, only the line visual is
    /// replaced. A Down, which carries strokeOnDown, falls through to the normal ProcessSample.
    /// </summary>
    public void ProcessDryInkSample(int sourceDeviceId, int contactId, double x, double y,
        bool contactEnded, Stroke? strokeOnDown)
    {
        if (_disposed)
        {
            return;
        }

        RulerInkPhase phase = contactEnded
            ? RulerInkPhase.Up
            : strokeOnDown is not null ? RulerInkPhase.Down : RulerInkPhase.Move;
        int sessionKey = CombineDryInkSessionKey(sourceDeviceId, contactId);
        bool rulerLockedSegment = false;
        double ax = 0, ay = 0;
        if (RulerLockedStrokeSegment is not null)
        {
            var seg = RulerLockedStrokeSegment(sessionKey);
            if (seg.ok)
            {
                rulerLockedSegment = true;
                ax = seg.ax;
                ay = seg.ay;
            }
        }

        (x, y) = ApplyRulerConstraint(x, y, sessionKey, phase, strokeOnDown);
        if (rulerLockedSegment)
        {
            if (contactEnded)
            {
                // Line preview is locked to the full segment A→B; do not feed the pen sample
                // into the stroke or the final ink will drift from the preview.
                _dryInkStroke.CompleteRulerLineSession(sourceDeviceId, contactId, ax, ay, x, y);
                return;
            }

            if (strokeOnDown is null)
            {
                _dryInkStroke.TryReplaceSessionLineVisual(sourceDeviceId, contactId, ax, ay, x, y);
                return;
            }
        }

        _dryInkStroke.ProcessSample(sourceDeviceId, contactId, x, y, contactEnded, strokeOnDown);
    }

    /// <summary>
    /// Refused unless the plain pen tool is active. It aborts wet ink, then seeds a dry-ink session
    /// with a one-point stroke at the tip using the instrument pen.
    /// </summary>
    public bool TryBeginCompassArcSession(int sourceDeviceId, int contactId, double tipX, double tipY)
    {
        if (_disposed)
        {
            return false;
        }

        if (!IsPenMode || ToolEraserMode || SelectToolMode || ShapeToolMode)
        {
            return false;
        }

        RequestAbortTransientWetInk?.Invoke();
        var da = CloneInstrumentPenDa();
        var pts = new StylusPointCollection();
        pts.Add(new StylusPoint(tipX, tipY));
        var stroke = new Stroke(pts, da);
        _dryInkStroke.ProcessSample(sourceDeviceId, contactId, tipX, tipY, false, stroke);
        return true;
    }

    /// <summary>
    /// Only redraws the session's arc visual; nothing is committed.
    /// </summary>
    public void UpdateCompassArcSession(int sourceDeviceId, int contactId,
        double centerX, double centerY, double radius, double startDeg, double endDeg)
    {
        if (_disposed)
        {
            return;
        }

        _dryInkStroke.TryReplaceSessionArcVisual(sourceDeviceId, contactId,
            centerX, centerY, radius, startDeg, endDeg);
    }

    /// <summary>
    /// Commits the compass arc and a filled center dot as one ink session, firing
    /// <see cref="_onDryInkSessionCompleted"/> once with both strokes.
    /// </summary>
    public void CompleteCompassArcSession(int sourceDeviceId, int contactId,
        double centerX, double centerY, double radius, double startDeg, double endDeg)
    {
        if (_disposed)
        {
            return;
        }

        // The dot is added even when the arc produced no stroke, and the callback fires if at
        // least one of the two strokes exists.
        var batch = new List<Stroke>(2);
        var arcStroke = _dryInkStroke.CompleteCompassArcSession(
            sourceDeviceId, contactId, centerX, centerY, radius, startDeg, endDeg);
        if (arcStroke is not null)
        {
            batch.Add(arcStroke);
        }

        var dotStroke = TryAddCompassCenterMarkStroke(centerX, centerY);
        if (dotStroke is not null)
        {
            batch.Add(dotStroke);
        }

        if (batch.Count == 0)
        {
            return;
        }

        try
        {
            _onDryInkSessionCompleted?.Invoke(batch);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] CompleteCompassArcSession callback: {ex}");
        }
    }

    /// <summary>
    /// Drops the session through the controller without committing it.
    /// </summary>
    public void CancelCompassArcSession(int sourceDeviceId, int contactId)
    {
        if (_disposed)
        {
            return;
        }

        _dryInkStroke.CancelSession(sourceDeviceId, contactId);
    }

    /// <summary>
    /// Adds a filled dot at the compass anchor using the current ink color and a size
    /// proportional to the pen width.
    /// </summary>
    private Stroke? TryAddCompassCenterMarkStroke(double centerX, double centerY)
    {
        if (!IsPenMode || ToolEraserMode || SelectToolMode || ShapeToolMode)
        {
            return null;
        }

        var da = CloneInstrumentPenDa();
        // The dot is 1.35 times the thinner pen extent, with a floor of 4.5. A 2-wide pen gives
        // 2.7, raised to 4.5; a 6-wide pen gives 8.1. The dot is added straight to Strokes, not
        // through the dry-ink controller.
        double diameter = Math.Max(4.5, Math.Min(da.Width, da.Height) * 1.35);
        da.Width = diameter;
        da.Height = diameter;
        // Single round-capped spot.
        da.FitToCurve = false;
        var pts = new StylusPointCollection();
        pts.Add(new StylusPoint(centerX, centerY));
        var stroke = new Stroke(pts, da);
        _canvas.Strokes.Add(stroke);
        return stroke;
    }

    /// <summary>
    /// Half the larger DrawingAttributes extent of the pen tip.
    /// </summary>
    private static double ResolveInkHalfWidth(Stroke? strokeOnDown, DrawingAttributes? fallbackDa)
    {
        // Prefers the stroke being started, otherwise the fallback. For example, width 4 and
        // height 6 give 3.
        var da = strokeOnDown?.DrawingAttributes ?? fallbackDa;
        return Math.Max(da!.Width, da.Height) * 0.5;
    }

    /// <summary>
    /// Without a projector, samples pass through unchanged. The half width comes from the down
    /// stroke when there is one, otherwise from the instrument pen, otherwise from the canvas
    /// defaults, so the projector always receives a pen size.
    /// </summary>
    private (double x, double y) ApplyRulerConstraint(double x, double y, int drySessionKey,
        RulerInkPhase phase, Stroke? strokeOnDown = null)
    {
        var projector = RulerConstraintProjector;
        if (projector is null)
        {
            return (x, y);
        }

        try
        {
            double halfWidth = ResolveInkHalfWidth(
                strokeOnDown, _instrumentPenDa ?? _canvas.DefaultDrawingAttributes);
            var (cx, cy) = projector(x, y, drySessionKey, phase, halfWidth);
            return (cx, cy);
        }
        catch
        {
            // Fall back to the unconstrained sample.
            return (x, y);
        }
    }

    /// <summary>
    /// Uses source id 32765, the same source the ruler stylus paths pass to ProcessDryInkSample, so
    /// projector and controller see matching keys.
    /// </summary>
    private static int RulerDryInkSessionKey(int contactId)
        => CombineDryInkSessionKey(32765, contactId);

    private bool IsInEdgeInkBand(double x, double y) =>
        RulerEdgeInkBandProbe?.Invoke(x, y) ?? false;

    /// <summary>
    /// A stylus already tracked by RulerDryInkSessionContacts is projected directly. A new one is
    /// first probed against the edge-ink band, and a miss returns false so the contact keeps its
    /// ordinary ink path.
    /// </summary>
    private bool TryBeginRulerDryInkStylusDown(StylusDevice stylus, Point pos, object? sender, StylusDownEventArgs e)
    {
        if (!IsPenMode || ToolEraserMode || SelectToolMode || ShapeToolMode || LaserMode)
        {
            return false;
        }

        int sessionKey = RulerDryInkSessionKey(stylus.Id);
        double x, y;
        if (RulerDryInkSessionContacts.Contains(stylus.Id))
        {
            (x, y) = ApplyRulerConstraint(pos.X, pos.Y, sessionKey, RulerInkPhase.Down);
        }
        else
        {
            // Probe before tracking so samples outside the ruler band keep native ink.
            if (!IsInEdgeInkBand(pos.X, pos.Y))
            {
                return false;
            }

            RulerDryInkSessionContacts.Track(stylus.Id);
            (x, y) = ApplyRulerConstraint(pos.X, pos.Y, sessionKey, RulerInkPhase.Down);
        }

        // Once the contact is claimed, wet ink is aborted and a one-point instrument-pen stroke
        // starts the session. A capture failure is tolerated; the session starts either way.
        RequestAbortTransientWetInk?.Invoke();
        var da = CloneInstrumentPenDa();
        var pts = new StylusPointCollection();
        pts.Add(new StylusPoint(x, y));
        var stroke = new Stroke(pts, da);

        try
        {
            stylus.Capture(_canvas);
        }
        catch
        {
            // ignore
        }

        ProcessDryInkSample(
            32765,
            stylus.Id, x, y, contactEnded: false, strokeOnDown: stroke);
        e.Handled = true;
        PreviewStylusDown?.Invoke(sender, e);
        return true;
    }

    /// <summary>
    /// Only one laser source runs at a time. While the mouse laser or another stylus holds it, this
    /// contact is marked handled without producing any laser samples.
    /// </summary>
    private bool TryBeginLaserStylusDown(object? sender, StylusDownEventArgs e, StylusDevice stylus, Point pos)
    {
        if (!LaserMode)
        {
            return false;
        }

        if (_laserMouseActive)
        {
            e.Handled = true;
            PreviewStylusDown?.Invoke(sender, e);
            return true;
        }

        if (_laserStylusContactId != int.MinValue && _laserStylusContactId != stylus.Id)
        {
            e.Handled = true;
            PreviewStylusDown?.Invoke(sender, e);
            return true;
        }

        RequestAbortTransientWetInk?.Invoke();
        _laserStylusContactId = stylus.Id;
        LaserPointerSample?.Invoke(stylus.Id, pos, LaserPointerPhase.Down);
        try
        {
            stylus.Capture(_canvas);
        }
        catch
        {
            // ignore
        }

        e.Handled = true;
        PreviewStylusDown?.Invoke(sender, e);
        return true;
    }

    /// <summary>
    /// notifyLayer is false when the laser mode itself is switched off or tracking is cleared, so
    /// no Up sample is emitted in those cases.
    /// </summary>
    private void EndLaserMouseIfActive(bool notifyLayer = true)
    {
        if (!_laserMouseActive)
        {
            return;
        }

        _laserMouseActive = false;
        if (notifyLayer)
        {
            LaserPointerSample?.Invoke(LaserMouseContactId, _laserMouseLastPos, LaserPointerPhase.Up);
        }

        try
        {
            // Capture is released only if the canvas still holds it, since the loss of capture may
            // be what ended the laser.
            if (_canvas.IsMouseCaptured)
            {
                _canvas.ReleaseMouseCapture();
            }
        }
        catch (InvalidOperationException ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] ReleaseMouseCapture on end laser-mouse threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles only contacts tracked as ruler sessions. On Up, the session is completed through
    /// ProcessDryInkSample, the id is untracked and capture is released; a move raises
    /// PreviewStylusMove instead.
    /// </summary>
    private bool TryProcessRulerDryInkStylus(StylusDevice stylus, Point pos, object? sender,
        StylusEventArgs e, bool isUp)
    {
        if (!RulerDryInkSessionContacts.Contains(stylus.Id))
        {
            return false;
        }

        ProcessDryInkSample(
            32765,
            stylus.Id, pos.X, pos.Y, contactEnded: isUp, strokeOnDown: null);

        if (isUp)
        {
            RulerDryInkSessionContacts.Untrack(stylus.Id);
            try
            {
                stylus.Capture(null);
            }
            catch
            {
                // ignore
            }

            PreviewStylusUp?.Invoke(sender, e);
        }
        else
        {
            PreviewStylusMove?.Invoke(sender, e);
        }

        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Composite dry-ink session key (source device id + contact id).
    /// </summary>
    public static int CombineDryInkSessionKey(int sourceDeviceId, int contactId)
        => DryInkStrokeSessionController.CombineSessionKey(sourceDeviceId, contactId);

    /// <summary>
    /// Source 32766 with contact 0. Every mouse-ink call into the controller uses this same pair,
    /// so the keys line up.
    /// </summary>
    public static int DryInkSessionKeyForMouse() => DryInkStrokeSessionController.CombineSessionKey(
        32766,
        0);

    /// <summary>Last live point of a dry-ink session.</summary>
    public bool TryGetDryInkLiveTip(
        int sourceDeviceId, int contactId, out double x, out double y) =>
        _dryInkStroke.TryGetLiveTip(sourceDeviceId, contactId, out x, out y);

    public bool TryGetDryInkCurrentSegment(
        int sourceDeviceId, int contactId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Stroke? current) =>
        _dryInkStroke.TryGetCurrentSegment(sourceDeviceId, contactId, out current);

    /// <summary>Live dry frames; not merged into main Strokes until segment commit.</summary>
    public System.Windows.Media.ContainerVisual DryLiveVisualRoot => _dryLiveRoot;

    /// <summary>
    /// Created by the field initializer, so it exists before the constructor hands it to the
    /// controller.
    /// </summary>
    private readonly System.Windows.Media.ContainerVisual _dryLiveRoot = new();

    /// <summary>Applies pen width / color / highlighter to the canvas default attributes.</summary>
    public void ApplyPen(double width, System.Windows.Media.Color color, bool highlighter = false)
    {
        if (_disposed)
        {
            return;
        }

        // Mutates the canvas DefaultDrawingAttributes in place. Mouse ink clones it at each stroke
        // start, and CloneInstrumentPenDa falls back to it until SetInstrumentPen is called.
        InkPenDrawingAttributes.ApplyTo(_canvas.DefaultDrawingAttributes, width, color, highlighter);
    }

    /// <summary>
    /// Sets the DrawingAttributes for the instrument pen used by ruler, compass and
    /// ruler-edge mouse strokes (read through <see cref="CloneInstrumentPenDa"/>).
    /// </summary>
    public void SetInstrumentPen(double width, System.Windows.Media.Color color)
    {
        if (_disposed) return;
        // Once set, CloneInstrumentPenDa stops falling back to the canvas defaults.
        _instrumentPenDa = InkPenDrawingAttributes.CreatePen(width, color);
    }

    /// <summary>
    /// A null type, such as that of a mouse event without a StylusDevice, is not a host digitizer.
    /// </summary>
    private static bool IsHostDigitizerTablet(TabletDeviceType? type)
        => type is TabletDeviceType.Stylus or TabletDeviceType.Touch;

    private bool IsHostDigitizerInputBlocked(StylusDevice? stylus)
    {
        if (AcceptSystemTouch)
        {
            return false;
        }

        return IsHostDigitizerTablet(stylus?.TabletDevice?.Type);
    }

    /// <summary>
    /// Returns true (ink allowed) when the canvas has no window or the resolver throws.
    /// </summary>
    private bool IsInkInputAtWindowPoint(Point posInWindow)
    {
        try
        {
            if (Window.GetWindow(_canvas) is not { } window)
            {
                return true;
            }

            var parent = System.Windows.Media.VisualTreeHelper.GetParent(_canvas);
            return ToolbarInputHitResolver.AllowsInkInputForWindow(window, parent, _canvas, posInWindow);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Swallows mouse input promoted from a digitizer touch at the window level while a toolbar
    /// popup or dismiss barrier is active, or when the point would otherwise reach ink input.
    /// </summary>
    private bool TrySwallowPromotedMouseInkAtWindow(MouseEventArgs e)
    {
        // In arbiter, select and shape modes nothing is swallowed here. With the popup or barrier
        // active, any promoted mouse is swallowed wherever it lands. Otherwise, it is swallowed
        // only over the ink area.
        if (UsesArbiterInkDispatchForThisCanvas ||
            SelectToolMode ||
            ShapeToolMode)
        {
            return false;
        }

        if (_toolPopupIsOpen || _touchDismissBarrierUntilUp)
        {
            return IsPromotedMouseFromDigitizerTouch(e);
        }

        if (Window.GetWindow(_canvas) is not { } window)
        {
            return false;
        }

        if (!IsInkInputAtWindowPoint(e.GetPosition(window)))
        {
            return false;
        }

        if (!IsPromotedMouseFromDigitizerTouch(e))
        {
            return false;
        }

        // Digitizer contact must not arm mouse-hybrid ink.
        DesktopAnnotationInputDebug.Log(
            "InkAdapter",
            "Swallow promoted mouse " + e.RoutedEvent.Name +
            " pos=" + DesktopAnnotationInputDebug.Pt(e.GetPosition(window)));
        AbortMouseHybridInkSessionWithoutCommit();
        return true;
    }

    /// <summary>Host window preview for promoted-mouse suppression.</summary>
    private void OnWindowPreviewMouseLeftButtonDownForPromotedInkSuppression(object sender, MouseButtonEventArgs e)
    {
        if (TrySwallowPromotedMouseInkAtWindow(e))
        {
            e.Handled = true;
        }
    }

    private void OnWindowPreviewMouseMoveForPromotedInkSuppression(object sender, MouseEventArgs e)
    {
        // Only drags are inspected; hover moves with the button up pass through.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (TrySwallowPromotedMouseInkAtWindow(e))
        {
            e.Handled = true;
        }
    }

    private void OnWindowPreviewMouseLeftButtonUpForPromotedInkSuppression(object sender, MouseButtonEventArgs e)
    {
        if (TrySwallowPromotedMouseInkAtWindow(e))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// A touch-type stylus down within 50 ms of a touch-path registration is skipped entirely. For
    /// example, TouchDown at tick 1000 then StylusDown at 1020 gives 20 &lt; 50, so nothing
    /// happens. Stylus-type tablets are always registered, and mouse ink is aborted even when the
    /// arbiter owns counting.
    /// </summary>
    private void RegisterHostDigitizerContactForMouseHybridGuard(StylusDevice? stylus)
    {
        if (!IsHostDigitizerTablet(stylus?.TabletDevice?.Type) || stylus is null)
        {
            return;
        }

        if (stylus.TabletDevice?.Type == TabletDeviceType.Touch &&
            Environment.TickCount64 - _lastTouchPathHybridGuardRegisterTick64 < TouchStylusHybridGuardDedupeMs)
        {
            return;
        }

        if (!UsesArbiterInkDispatchForThisCanvas)
        {
            _lastHostDigitizerTouchDownTick64 = Environment.TickCount64;
            EnsureMouseHybridGuardWindowHook();
            if (_mouseHybridGuardTrackedContactIds.Add(stylus.Id))
            {
                _touchContactsDownForMouseHybridGuard++;
            }
        }

        AbortMouseHybridInkSessionWithoutCommit();
    }

    /// <summary>
    /// With the arbiter in charge, its own classification decides. Otherwise the policy weighs the
    /// local contact count and the last down tick.
    /// </summary>
    private bool IsPromotedMouseFromDigitizerTouch(MouseEventArgs e)
    {
        if (UsesArbiterInkDispatchForThisCanvas)
        {
            return ToolbarPointerArbiter.ClassifyMouse(e) == PointerSource.PromotedMouse;
        }

        return ToolbarPointerPromotedMousePolicy.IsPromotedForHostMouseHybridGuard(
            e, _touchContactsDownForMouseHybridGuard, _lastHostDigitizerTouchDownTick64, false, false);
    }

    /// <summary>
    /// Counts the touch device id, records both ticks (the second one arms the stylus-path dedupe),
    /// and aborts any mouse ink.
    /// </summary>
    private void RegisterTouchContactForMouseHybridGuard(TouchDevice? touchDevice)
    {
        if (touchDevice is null)
        {
            return;
        }

        if (!UsesArbiterInkDispatchForThisCanvas)
        {
            _lastHostDigitizerTouchDownTick64 = Environment.TickCount64;
            _lastTouchPathHybridGuardRegisterTick64 = Environment.TickCount64;
            EnsureMouseHybridGuardWindowHook();
            if (_mouseHybridGuardTrackedContactIds.Add(touchDevice.Id))
            {
                _touchContactsDownForMouseHybridGuard++;
            }
        }

        AbortMouseHybridInkSessionWithoutCommit();
    }

    private const long TouchStylusHybridGuardDedupeMs = 50;

    /// <summary>
    /// Handlers use handledEventsToo so they still run after the canvas or other elements mark an
    /// event handled. Down and mouse handlers are added only without the arbiter; up, move and
    /// touch-up handlers are always added.
    /// </summary>
    private void EnsureMouseHybridGuardWindowHook()
    {
        if (_mouseHybridGuardWindowHooked || _disposed)
        {
            return;
        }

        if (Window.GetWindow(_canvas) is not { } w)
        {
            return;
        }

        _mouseHybridGuardWindow = w;
        _windowPreviewStylusUpHandler ??= OnWindowPreviewStylusUpForMouseHybridGuard;
        _windowPreviewStylusMoveHandler ??= OnWindowPreviewStylusMoveForEraserPassThrough;
        _windowPreviewStylusDownHandler ??= OnWindowPreviewStylusDownForMouseHybridGuard;
        _windowPreviewTouchDownHandler ??= OnWindowPreviewTouchDownForMouseHybridGuard;
        _windowPreviewTouchUpHandler ??= OnWindowPreviewTouchUpForMouseHybridGuard;
        if (!UsesArbiterInkDispatchForThisCanvas)
        {
            // Down counting is left to the arbiter when it owns dispatch, matching the
            // constructor's choice for the canvas-level touch handlers.
            w.AddHandler(UIElement.PreviewTouchDownEvent, _windowPreviewTouchDownHandler, handledEventsToo: true);
            w.AddHandler(UIElement.PreviewStylusDownEvent, _windowPreviewStylusDownHandler, handledEventsToo: true);
        }

        // StylusUp can arrive without bubbling through the canvas when capture is held.
        w.AddHandler(UIElement.PreviewStylusUpEvent, _windowPreviewStylusUpHandler, handledEventsToo: true);
        w.AddHandler(UIElement.PreviewStylusMoveEvent, _windowPreviewStylusMoveHandler, handledEventsToo: true);
        // Window-level TouchUp prunes the guard count; canvas-only TouchUp can miss.
        w.AddHandler(UIElement.PreviewTouchUpEvent, _windowPreviewTouchUpHandler, handledEventsToo: true);
        if (!UsesArbiterInkDispatchForThisCanvas)
        {
            _windowPreviewMouseLeftButtonDownHandler ??= OnWindowPreviewMouseLeftButtonDownForPromotedInkSuppression;
            _windowPreviewMouseMoveHandler ??= OnWindowPreviewMouseMoveForPromotedInkSuppression;
            _windowPreviewMouseLeftButtonUpHandler ??= OnWindowPreviewMouseLeftButtonUpForPromotedInkSuppression;
            w.AddHandler(
                UIElement.PreviewMouseLeftButtonDownEvent,
                _windowPreviewMouseLeftButtonDownHandler,
                handledEventsToo: true);
            w.AddHandler(
                UIElement.PreviewMouseMoveEvent,
                _windowPreviewMouseMoveHandler,
                handledEventsToo: true);
            w.AddHandler(
                UIElement.PreviewMouseLeftButtonUpEvent,
                _windowPreviewMouseLeftButtonUpHandler,
                handledEventsToo: true);
        }

        _mouseHybridGuardWindowHooked = true;
    }

    /// <summary>
    /// The conditional handlers are removed based on the arbiter state at unhook time.
    /// </summary>
    private void UnhookMouseHybridGuardWindow()
    {
        if (!_mouseHybridGuardWindowHooked || _mouseHybridGuardWindow is null)
        {
            return;
        }

        if (!UsesArbiterInkDispatchForThisCanvas)
        {
            if (_windowPreviewTouchDownHandler is not null)
            {
                _mouseHybridGuardWindow.RemoveHandler(UIElement.PreviewTouchDownEvent, _windowPreviewTouchDownHandler);
            }

            if (_windowPreviewStylusDownHandler is not null)
            {
                _mouseHybridGuardWindow.RemoveHandler(UIElement.PreviewStylusDownEvent, _windowPreviewStylusDownHandler);
            }

            if (_windowPreviewMouseLeftButtonDownHandler is not null)
            {
                _mouseHybridGuardWindow.RemoveHandler(
                    UIElement.PreviewMouseLeftButtonDownEvent,
                    _windowPreviewMouseLeftButtonDownHandler);
            }

            if (_windowPreviewMouseMoveHandler is not null)
            {
                _mouseHybridGuardWindow.RemoveHandler(
                    UIElement.PreviewMouseMoveEvent,
                    _windowPreviewMouseMoveHandler);
            }

            if (_windowPreviewMouseLeftButtonUpHandler is not null)
            {
                _mouseHybridGuardWindow.RemoveHandler(
                    UIElement.PreviewMouseLeftButtonUpEvent,
                    _windowPreviewMouseLeftButtonUpHandler);
            }
        }

        if (_windowPreviewStylusUpHandler is not null)
        {
            _mouseHybridGuardWindow.RemoveHandler(UIElement.PreviewStylusUpEvent, _windowPreviewStylusUpHandler);
        }

        if (_windowPreviewStylusMoveHandler is not null)
        {
            _mouseHybridGuardWindow.RemoveHandler(UIElement.PreviewStylusMoveEvent, _windowPreviewStylusMoveHandler);
        }

        if (_windowPreviewTouchUpHandler is not null)
        {
            _mouseHybridGuardWindow.RemoveHandler(UIElement.PreviewTouchUpEvent, _windowPreviewTouchUpHandler);
        }

        _mouseHybridGuardWindowHooked = false;
        _mouseHybridGuardWindow = null;
    }

    /// <summary>
    /// Only touches that land on the ink area are counted, so taps on toolbar surfaces do not block
    /// mouse ink.
    /// </summary>
    private void OnWindowPreviewTouchDownForMouseHybridGuard(object? sender, TouchEventArgs e)
    {
        if (_mouseHybridGuardWindow is not null &&
            !IsInkInputAtWindowPoint(e.GetTouchPoint(_mouseHybridGuardWindow).Position))
        {
            return;
        }

        RegisterTouchContactForMouseHybridGuard(e.TouchDevice);
    }

    private void OnWindowPreviewStylusDownForMouseHybridGuard(object? sender, StylusDownEventArgs e)
    {
        if (_mouseHybridGuardWindow is not null &&
            !IsInkInputAtWindowPoint(e.GetPosition(_mouseHybridGuardWindow)))
        {
            return;
        }

        RegisterHostDigitizerContactForMouseHybridGuard(e.StylusDevice);
    }

    /// <summary>
    /// Catches ups that never reach the canvas, for example when another element holds capture. The
    /// eraser contact is finalized first, then guard bookkeeping runs, orphans are pruned, and the
    /// dismiss barrier is cleared.
    /// </summary>
    private void OnWindowPreviewStylusUpForMouseHybridGuard(object? sender, StylusEventArgs e)
    {
        if (e.StylusDevice is not null)
        {
            TryFinalizeStylusEraserContactUp(e.StylusDevice);
        }

        if (!UsesArbiterInkDispatchForThisCanvas)
        {
            TouchContactEndedForMouseHybridGuard(e.StylusDevice);
        }
        PruneOrphanMouseHybridGuardContacts();
        TryClearTouchDismissBarrierOnTouchUp(e);
    }

    /// <summary>
    /// Keeps erasing while an eraser stylus moves over the window but is not captured by the canvas.
    /// </summary>
    private void OnWindowPreviewStylusMoveForEraserPassThrough(object? sender, StylusEventArgs e)
    {
        if (SelectToolMode || ShapeToolMode || _toolPopupIsOpen || _touchDismissBarrierUntilUp)
        {
            return;
        }

        var stylus = e.StylusDevice;
        // Contacts captured by the canvas are skipped here because OnPreviewStylusMove already
        // erases for them, which avoids erasing the same sample twice.
        if (stylus is null || ReferenceEquals(stylus.Captured, _canvas))
        {
            return;
        }

        if (IsHostDigitizerInputBlocked(stylus))
        {
            return;
        }

        if (!_eraserStylusIds.Contains(stylus.Id))
        {
            return;
        }

        var pos = e.GetPosition(_canvas);
        EraseStylusEraserSample(stylus.Id, pos.X, pos.Y, e);
        RaiseEraserPreviewFromStylus(stylus.Id, pos.X, pos.Y);
    }

    /// <summary>
    /// Window-level touch ups decrement the count, prune orphans and clear the dismiss barrier for
    /// any touch type.
    /// </summary>
    private void OnWindowPreviewTouchUpForMouseHybridGuard(object? sender, TouchEventArgs e)
    {
        if (!UsesArbiterInkDispatchForThisCanvas)
        {
            TouchContactEndedForMouseHybridGuardFromTouch(e.TouchDevice);
        }

        PruneOrphanMouseHybridGuardContacts();
        TryClearTouchDismissBarrierOnPreviewTouchUp();
    }

    private void TryClearTouchDismissBarrierOnPreviewTouchUp()
    {
        if (!_touchDismissBarrierUntilUp)
        {
            return;
        }

        _touchDismissBarrierUntilUp = false;
        UpdateInputRouting();
    }

    private void TouchContactEndedForMouseHybridGuardFromTouch(TouchDevice? touchDevice)
    {
        if (touchDevice is null)
        {
            return;
        }

        if (_mouseHybridGuardTrackedContactIds.Remove(touchDevice.Id) &&
            _touchContactsDownForMouseHybridGuard > 0)
        {
            _touchContactsDownForMouseHybridGuard--;
        }
    }

    /// <summary>
    /// Releases mouse capture, then aborts the mouse session (32766, 0) so its stroke is discarded
    /// rather than committed.
    /// </summary>
    private void AbortMouseHybridInkSessionWithoutCommit()
    {
        if (!_mouseHybridInkActive)
        {
            return;
        }

        _mouseHybridInkActive = false;
        try
        {
            if (_canvas.IsMouseCaptured)
            {
                _canvas.ReleaseMouseCapture();
            }
        }
        catch (InvalidOperationException ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] ReleaseMouseCapture on abort mouse-hybrid threw: {ex.Message}");
        }

        _dryInkStroke.TryAbortSession(
            32766,
            0);
    }

    /// <summary>
    /// Canvas-level counterparts of the window touch handlers. Because the tracked set deduplicates
    /// ids, a touch counted at both levels is counted once.
    /// </summary>
    private void OnPreviewTouchDownForMouseHybridGuard(object? sender, TouchEventArgs e)
        => RegisterTouchContactForMouseHybridGuard(e.TouchDevice);

    private void OnPreviewTouchUpForMouseHybridGuard(object? sender, TouchEventArgs e)
        => TouchContactEndedForMouseHybridGuardFromTouch(e.TouchDevice);

    private bool _toolPopupIsOpen;
    private bool _touchDismissBarrierUntilUp;
    private bool _hostInputSuspended;

    /// <summary>
    /// Besides hit-test visibility, any non-pen mode ends mouse ink and clears the controller's
    /// sessions. This runs on every mode assignment, even when the value is unchanged.
    /// </summary>
    private void UpdateInputRouting()
    {
        // The canvas is hit-testable while it subscribes to input and host input is not suspended.
        if (_subscribeCanvasStylusEvents && !_hostInputSuspended)
        {
            _canvas.IsHitTestVisible = true;
        }
        else
        {
            _canvas.IsHitTestVisible = false;
        }

        if (_selectToolMode || _shapeToolMode || _toolEraserMode || !_isPenMode)
        {
            if (_mouseHybridInkActive)
            {
                _mouseHybridInkActive = false;
                try
                {
                    if (_canvas.IsMouseCaptured)
                    {
                        _canvas.ReleaseMouseCapture();
                    }
                }
                catch (InvalidOperationException ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] ReleaseMouseCapture on tool-routing-change threw: {ex.Message}");
                }
            }
            _dryInkStroke.ClearSessionsForToolRoutingChange();
        }
    }

    /// <summary>
    /// Only a Touch-tablet stylus up ends the barrier; a pen up leaves it in place.
    /// </summary>
    private void TryClearTouchDismissBarrierOnTouchUp(StylusEventArgs e)
    {
        if (!_touchDismissBarrierUntilUp)
        {
            return;
        }

        var stylusDevice = e.StylusDevice;
        if (stylusDevice?.TabletDevice?.Type != TabletDeviceType.Touch)
        {
            return;
        }

        _touchDismissBarrierUntilUp = false;
        UpdateInputRouting();
    }

    /// <summary>
    /// Only a mouse up without a StylusDevice ends the barrier here; promoted ups are left to the
    /// touch paths.
    /// </summary>
    private void TryClearTouchDismissBarrierOnMouseUp(MouseButtonEventArgs e)
    {
        if (!_touchDismissBarrierUntilUp)
        {
            return;
        }

        if (e.StylusDevice is not null)
        {
            return;
        }

        _touchDismissBarrierUntilUp = false;
        UpdateInputRouting();
    }

    public void SetEraserRadius(float radiusPx)
    {
        // For example, 5 becomes 10 and 200 becomes 120.
        _eraserRadius = Math.Clamp(radiusPx, 10f, 120f);
    }

    /// <summary>
    /// Cache: tablet hardware id → board width/height in mm. Cleared when
    /// <see cref="BoardPhysicalSizeMmProvider"/> is replaced.
    /// </summary>
    private readonly Dictionary<int, (int BoardWidthMm, int BoardHeightMm)> _boardMmCacheByTabletId = new();
    /// <summary>
    /// The provider as given, returned by the getter. The private cached wrapper is what the DIP
    /// conversions actually call.
    /// </summary>
    private Func<TouchBoardPhysicalMmQuery, (int BoardWidthMm, int BoardHeightMm)>? _boardMmProviderRaw;

    /// <summary>
    /// Live board size in mm used to convert touch contact sizes to canvas DIP for the eraser.
    /// </summary>
    public Func<TouchBoardPhysicalMmQuery, (int BoardWidthMm, int BoardHeightMm)>? BoardPhysicalSizeMmProvider
    {
        get => _boardMmProviderRaw;
        set
        {
            // Replacing the provider clears the per-tablet cache, so new board sizes take effect.
            // Setting null passes null to the converters.
            _boardMmProviderRaw = value;
            _boardMmCacheByTabletId.Clear();
            _boardMmProviderCached = value is null
                ? null
                : WrapBoardMmProviderWithCache(value);
        }
    }

    /// <summary>Cache layer over the provider to avoid repeated queries.</summary>
    private Func<TouchBoardPhysicalMmQuery, (int BoardWidthMm, int BoardHeightMm)>? _boardMmProviderCached;

    private Func<TouchBoardPhysicalMmQuery, (int BoardWidthMm, int BoardHeightMm)> WrapBoardMmProviderWithCache(
        Func<TouchBoardPhysicalMmQuery, (int BoardWidthMm, int BoardHeightMm)> inner)
    {
        // The cache key is the tablet id only, so later queries for the same tablet, at any
        // position or canvas size, return the first answer until the provider is replaced.
        return q =>
        {
            if (_boardMmCacheByTabletId.TryGetValue(q.TabletDeviceId, out var cached))
            {
                return cached;
            }

            var dims = inner(q);
            _boardMmCacheByTabletId[q.TabletDeviceId] = dims;
            return dims;
        };
    }

    /// <summary>
    /// When true, a connected digitizer's rectangle / circle contact geometry shapes the eraser.
    /// </summary>
    public bool RotateObjectEraserEnabled { get; set; }

    /// <summary>
    /// Pen-flyout finger erase tool: a touch contact on a connected digitizer erases with a
    /// contact-sized disc instead of drawing.
    /// </summary>
    public bool PenFlyoutFingerTouchEraseMode { get; set; }

    /// <summary>
    /// Pen-flyout finger select tool.
    /// </summary>
    public bool PenFlyoutFingerTouchSelectMode { get; set; }

    private bool _penFlyoutFingerTouchPageMode;

    /// <summary>
    /// Finger page tool: a swipe turns pages.
    /// </summary>
    public bool PenFlyoutFingerTouchPageMode
    {
        get => _penFlyoutFingerTouchPageMode;
        // Turning page mode off drops any swipe in progress and its tracked ids.
        set
        {
            if (_penFlyoutFingerTouchPageMode == value)
            {
                return;
            }

            _penFlyoutFingerTouchPageMode = value;
            if (!value)
            {
                _fingerPageSwipeStylusIds.Clear();
                _fingerPageSwipe.Clear();
            }
        }
    }

    /// <summary>
    /// Invoked once per completed finger swipe in page mode. <c>true</c> = previous page;
    /// <c>false</c> = next page.
    /// </summary>
    public Action<bool>? PenFlyoutFingerPageTurnRequested { get; set; }

    /// <summary>
    /// Product names of connected digitizers; drives the "is this our connected digitizer?" check.
    /// </summary>
    private string[] _connectedTouchProductNames = Array.Empty<string>();

    /// <summary>
    /// Copies the names so later changes to the source collection do not affect readers.
    /// </summary>
    public void SetConnectedTouchProductNames(IReadOnlyList<string>? names)
    {
        // A null or empty list resets to an empty array, so no tablet matches as connected.
        if (names is null || names.Count == 0)
        {
            _connectedTouchProductNames = Array.Empty<string>();
            return;
        }

        var copy = new string[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            copy[i] = names[i] ?? string.Empty;
        }

        _connectedTouchProductNames = copy;
    }

    /// <summary>
    /// True when the stylus's tablet name or id matches one of the connected digitizer product names.
    /// </summary>
    private bool IsOurConnectedDigitizer(StylusDevice? stylus)
    {
        return TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(stylus?.TabletDevice?.Name,
                   _connectedTouchProductNames)
               || TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(stylus?.TabletDevice?.Id ?? -1,
                   _connectedTouchProductNames);
    }

    private bool IsOurConnectedDigitizerId(int tabletDeviceId)
        => TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(tabletDeviceId, _connectedTouchProductNames);

    /// <summary>
    /// Invoked when a finger touches down in select mode.
    /// </summary>
    public Action<Point, int>? PenFlyoutFingerSelectEnterRequested { get; set; }

    /// <summary>
    /// Handles a touch stylus up while in select mode; returns true when handled.
    /// </summary>
    public Func<StylusEventArgs, bool>? PenFlyoutFingerSelectTransientHandleStylusUp { get; set; }

    /// <summary>
    /// Pen-down while in select mode: may dismiss the transient select and let the pen draw.
    /// </summary>
    public Func<StylusDownEventArgs, bool>? PenFlyoutFingerSelectTransientDismissOnPenDownOutside { get; set; }

    /// <summary>
    /// Contact-size threshold (clamped to 1..2000) above which a touch auto-switches to erasing.
    /// </summary>
    public void SetLargeTouchEraserThreshold(int pixels)
    {
        // For example, 0 becomes 1 and 5000 becomes 2000.
        _mainScreenEraserSizeThreshold = Math.Clamp(pixels, 1, 2000);
    }

    /// <summary>
    /// Default size threshold before SetLargeTouchEraserThreshold is called.
    /// </summary>
    private int _mainScreenEraserSizeThreshold = 20;

    /// <summary>
    /// Stylus ids currently in eraser mode.
    /// </summary>
    private readonly HashSet<int> _eraserStylusIds = new();

    /// <summary>
    /// Stylus ids that receive erase samples from the host-fed path instead of WPF stylus moves.
    /// </summary>
    private readonly HashSet<int> _hostFedEraserStylusIds = new();

    /// <summary>
    /// Per-stylus throttle buffers: projected eraser samples are applied once enough accumulate;
    /// any pending tail is flushed before Up or teardown.
    /// </summary>
    private readonly Dictionary<int, int> _touchTabletDeviceIdByStylusId = new();
    /// <summary>
    /// The whole center path of one stylus contact in canvas DIPs. Points before the applied index
    /// have already been erased.
    /// </summary>
    private readonly Dictionary<int, List<Point>> _eraserThrottleBufferByStylusId = new();
    /// <summary>
    /// Number of buffer points already erased. If the buffer holds 12 points and 8 are applied, the
    /// next flush erases points 8 to 11.
    /// </summary>
    private readonly Dictionary<int, int> _eraserThrottleAppliedByStylusId = new();
    /// <summary>
    /// Mouse equivalents of the two per-stylus throttle maps. The list is kept and reused across
    /// mouse eraser contacts.
    /// </summary>
    private List<Point>? _eraserThrottleBufferMouse;
    private int _eraserThrottleAppliedMouse;

    /// <summary>
    /// int.MinValue means no stylus holds the laser.
    /// </summary>
    private int _laserStylusContactId = int.MinValue;

    /// <summary>True while a touch-started large-area auto erase is active.</summary>
    private bool _largeTouchAutoEraserSession;

    /// <summary>
    /// Contact that drives <see cref="EraserPreviewChanged"/>.
    /// </summary>
    private EraserPreviewLeadKind _eraserPreviewLeadKind;
    /// <summary>
    /// Meaningful only when the lead kind is Stylus.
    /// </summary>
    private int _eraserPreviewLeadStylusId;

    /// <summary>
    /// Lead contact id for the current large-area touch auto-erase session.
    /// </summary>
    private int? _largeTouchAutoEraserLeadStylusId;

    /// <summary>Last mouse eraser sample in canvas DIP.</summary>
    private Point? _eraserMouseLastSample;

    /// <summary>
    /// Per-stylus eraser shape from the last contact sample.
    /// </summary>
    private readonly Dictionary<int, EraserSampleSpec> _eraserLastSampleSpecByStylusId = new();

    /// <summary>
    /// Which fields apply depends on Shape: Width, Height and RotationDegrees for Rectangle,
    /// CircleDiameter for ContactCircle, and none for None.
    /// </summary>
    private struct EraserSampleSpec
    {
        public EraserShape Shape;
        // Rectangle eraser dimensions in DIP.
        public double Width;
        public double Height;
        public double RotationDegrees;
        // Circular contact eraser diameter in DIP.
        public double CircleDiameter;
    }

    private enum EraserShape
    {
        None,
        ContactCircle,
        Rectangle
    }

    /// <summary>
    /// Reads the contact size from the first packet only; an empty or null collection reports no
    /// size.
    /// </summary>
    private static bool TryGetTouchContactSizeFromStylus(StylusPointCollection? points,
        out double width, out double height)
    {
        width = height = 0;
        if (points is null || points.Count == 0)
        {
            return false;
        }

        return TouchStylusContactFeatures.TryGetContactWidthHeight(points[0], out width, out height);
    }

    /// <summary>
    /// True when this touch contact qualifies for implicit large-area auto erase — either a
    /// hardware eraser tool id on the decoded azimuth byte or a contact size above the threshold.
    /// </summary>
    private bool IsLargeTouchAutoErase(StylusDownEventArgs e)
    {
        if (SelectToolMode || ShapeToolMode || ToolEraserMode || !IsPenMode)
        {
            return false;
        }

        var stylus = e.StylusDevice;
        if (stylus?.TabletDevice?.Type != TabletDeviceType.Touch)
        {
            return false;
        }

        // A hardware eraser tool id on a connected digitizer qualifies at once, without the size
        // test.
        var points = e.GetStylusPoints(_canvas);
        if (points is not null && points.Count > 0 &&
            IsOurConnectedDigitizer(e.StylusDevice) &&
            TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(
                points[0],
                out byte packedTool,
                out _) &&
            TouchStylusContactFeatures.IsHardwareEraserToolObjectId(packedTool))
        {
            return true;
        }

        if (!TryGetTouchContactSizeFromStylus(points, out double width, out double height))
        {
            return false;
        }

        // Clamped again, so a field changed without the setter still stays in 1..2000.
        int threshold = Math.Clamp(_mainScreenEraserSizeThreshold, 1, 2000);
        return InkLargeAreaAutoEraserPolicy.StylusTouchQualifiesForAutoErase(width, height, threshold);
    }

    /// <summary>
    /// Finger eraser: tool id 0 on our digitizer with a contact size.
    /// </summary>
    private bool IsPenFlyoutFingerTouchErase(StylusDownEventArgs e)
    {
        if (!PenFlyoutFingerTouchEraseMode || SelectToolMode || ShapeToolMode ||
            ToolEraserMode || !IsPenMode)
        {
            return false;
        }

        var stylus = e.StylusDevice;
        if (stylus?.TabletDevice?.Type != TabletDeviceType.Touch)
        {
            return false;
        }

        if (!IsOurConnectedDigitizer(e.StylusDevice))
        {
            return false;
        }

        var points = e.GetStylusPoints(_canvas);
        if (points is null || points.Count == 0)
        {
            return false;
        }

        if (!TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(
                points[0], out byte tool, out _))
        {
            return false;
        }

        if (tool != 0)
        {
            return false;
        }

        if (!TouchStylusContactFeatures.TryGetContactWidthHeight(points[0], out double w, out double h))
        {
            return false;
        }

        return Math.Max(w, h) >= 1.0;
    }

    /// <summary>
    /// Finger select mode: touch on our digitizer with tool id 0.
    /// </summary>
    private bool IsPenFlyoutFingerTouchSelectStylus(StylusDownEventArgs e)
    {
        if (!PenFlyoutFingerTouchSelectMode || SelectToolMode || ShapeToolMode ||
            ToolEraserMode || !IsPenMode)
        {
            return false;
        }

        var stylus = e.StylusDevice;
        if (stylus?.TabletDevice?.Type != TabletDeviceType.Touch)
        {
            return false;
        }

        if (!IsOurConnectedDigitizer(e.StylusDevice))
        {
            return false;
        }

        var points = e.GetStylusPoints(_canvas);
        if (points is null || points.Count == 0)
        {
            return false;
        }

        if (!TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(
                points[0], out byte tool, out _))
        {
            return false;
        }

        return tool == 0;
    }

    private bool IsPenFlyoutFingerTouchPageStylus(StylusDownEventArgs e)
    {
        if (!PenFlyoutFingerTouchPageMode || SelectToolMode || ShapeToolMode ||
            ToolEraserMode || !IsPenMode)
        {
            return false;
        }

        var stylus = e.StylusDevice;
        if (stylus?.TabletDevice?.Type != TabletDeviceType.Touch)
        {
            return false;
        }

        if (!IsOurConnectedDigitizer(e.StylusDevice))
        {
            return false;
        }

        var points = e.GetStylusPoints(_canvas);
        if (points is null || points.Count == 0)
        {
            return false;
        }

        if (!TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(
                points[0], out byte tool, out _))
        {
            return false;
        }

        // Same classification as finger select; page semantics are orthogonal.
        return tool == 0;
    }

    /// <summary>
    /// Finger page swipe tracking.
    /// </summary>
    private readonly FingerPageSwipe _fingerPageSwipe = new();
    /// <summary>
    /// Ids of contacts feeding the swipe tracker. Move and up events for them are routed to the
    /// tracker before any other handling.
    /// </summary>
    private readonly HashSet<int> _fingerPageSwipeStylusIds = new();

    private void FeedFingerPageSwipe(int stylusId, Point pos, bool pressed)
    {
        // The completion callback runs inside Sample. It re-checks page mode and live drawing at
        // that moment, so a swipe that ends after the mode was turned off or under a stroke turns
        // no page.
        _fingerPageSwipe.Sample(stylusId, pos.X, pos.Y, pressed, previous =>
        {
            if (!PenFlyoutFingerTouchPageMode)
            {
                return;
            }

            // Do not turn pages under a live stroke.
            if (AnyActiveDrawing(stylusId))
            {
                return;
            }

            PenFlyoutFingerPageTurnRequested?.Invoke(previous);
        });
    }

    /// <summary>
    /// Releases stylus capture on every stylus device of every tablet.
    /// </summary>
    public static void ReleaseStylusCapture()
    {
        // Releases every stylus capture, whichever element owns it. Enumeration failures are
        // traced rather than thrown.
        try
        {
            foreach (TabletDevice tablet in Tablet.TabletDevices)
            {
                foreach (StylusDevice stylus in tablet.StylusDevices)
                {
                    stylus.Capture(null);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] ReleaseStylusCapture over Tablet.TabletDevices failed: {ex.Message}");
        }
    }

    /// <summary>
    /// First active eraser stream wins the on-screen preview until it ends.
    /// </summary>
    private void TryRegisterEraserPreviewLeadForStylus(int stylusId)
    {
        if (_eraserPreviewLeadKind == EraserPreviewLeadKind.None)
        {
            _eraserPreviewLeadKind = EraserPreviewLeadKind.Stylus;
            _eraserPreviewLeadStylusId = stylusId;
        }
    }

    /// <summary>
    /// The mouse lead needs no id because there is only one mouse eraser.
    /// </summary>
    private void TryRegisterEraserPreviewLeadForMouse()
    {
        if (_eraserPreviewLeadKind == EraserPreviewLeadKind.None)
        {
            _eraserPreviewLeadKind = EraserPreviewLeadKind.Mouse;
        }
    }

    /// <summary>
    /// Includes deferred large-touch ids, which are tracked but do not yet erase.
    /// </summary>
    public bool IsTrackingEraserStylus(int stylusId) =>
        _eraserStylusIds.Contains(stylusId) ||
        _largeTouchDeferredEraserTouchIds.Contains(stylusId);

    /// <summary>
    /// Captures the stylus with the given id to the canvas while it is an eraser contact.
    /// </summary>
    private void TryCaptureStylusOnCanvasForEraser(int stylusId)
    {
        if (_disposed)
        {
            return;
        }

        if (!_eraserStylusIds.Contains(stylusId))
        {
            return;
        }

        // Scans all tablets for the id and captures the first match.
        try
        {
            foreach (TabletDevice tablet in Tablet.TabletDevices)
            {
                foreach (StylusDevice stylus in tablet.StylusDevices)
                {
                    if (stylus.Id != stylusId)
                    {
                        continue;
                    }

                    stylus.Capture(_canvas);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[InkCanvasStrokeAdapter] TryCaptureStylusOnCanvasForEraser({stylusId}) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// After an eraser contact is removed, keep the preview lead if it is still active;
    /// otherwise promote the mouse or the lowest remaining stylus id and refresh the preview.
    /// </summary>
    private void UpdateEraserPreviewLeadAfterEraserContactRemoved()
    {
        if (!AnyActiveEraser())
        {
            _eraserPreviewLeadKind = EraserPreviewLeadKind.None;
            return;
        }

        if (_eraserPreviewLeadKind == EraserPreviewLeadKind.Mouse && _eraserMouse)
        {
            return;
        }

        if (_eraserPreviewLeadKind == EraserPreviewLeadKind.Stylus &&
            _eraserStylusIds.Contains(_eraserPreviewLeadStylusId))
        {
            return;
        }

        if (_eraserMouse)
        {
            _eraserPreviewLeadKind = EraserPreviewLeadKind.Mouse;
            return;
        }

        if (_eraserStylusIds.Count > 0)
        {
            _eraserPreviewLeadKind = EraserPreviewLeadKind.Stylus;
            // Picks the lowest id. For example, {7, 3, 9} gives 3; that contact is captured and
            // the preview jumps to its last sample, if it has one.
            int pick = int.MaxValue;
            foreach (int id in _eraserStylusIds)
            {
                if (id < pick)
                {
                    pick = id;
                }
            }

            _eraserPreviewLeadStylusId = pick;
            TryCaptureStylusOnCanvasForEraser(_eraserPreviewLeadStylusId);

            if (_eraserLastSampleByStylusId.TryGetValue(_eraserPreviewLeadStylusId, out var leadPos))
            {
                EraserPreviewChanged?.Invoke(
                    _canvas,
                    BuildEraserPreviewInfo(leadPos.X, leadPos.Y, _eraserPreviewLeadStylusId));
            }
        }
    }

    /// <summary>
    /// Remove one eraser contact and release capture. Returns <c>false</c> when this id was not in
    /// the eraser set.
    /// </summary>
    private bool TryFinalizeStylusEraserContactUp(StylusDevice stylus)
    {
        if (!_eraserStylusIds.Remove(stylus.Id))
        {
            return false;
        }

        // The tail is flushed before the cached shape is removed, so the last points are erased
        // with the contact's own shape rather than the default disc.
        _hostFedEraserStylusIds.Remove(stylus.Id);
        bool wasLargeAutoSession = _largeTouchAutoEraserSession;
        bool releasedLargeTouchLead = _largeTouchAutoEraserSession &&
                                      _largeTouchAutoEraserLeadStylusId == stylus.Id;
        FlushEraserThrottleForStylus(stylus.Id);
        _eraserLastSampleByStylusId.Remove(stylus.Id);
        _eraserLastSampleSpecByStylusId.Remove(stylus.Id);
        _touchTabletDeviceIdByStylusId.Remove(stylus.Id);
        // Capture is released before a deferred contact is promoted, so the new lead can take
        // capture itself.
        stylus.Capture(null);
        if (releasedLargeTouchLead)
        {
            _largeTouchAutoEraserLeadStylusId = null;
            PromoteOneLargeTouchDeferredEraser();
        }

        UpdateEraserPreviewLeadAfterEraserContactRemoved();

        // Stale ids are pruned before the final check, so an eraser whose device vanished without
        // an up does not keep the session alive.
        PruneStaleEraserStylusContacts();
        if (!AnyActiveEraser())
        {
            ClearLargeTouchAutoEraserSessionState();
            if (wasLargeAutoSession)
            {
                // Arming the grace lets a quick follow-up touch resume erasing, as
                // TryBeginLargeTouchAutoEraseOnStylusDown checks.
                InkLargeAreaAutoEraserPolicy.ArmPostSessionGrace(ref _largeTouchPostEraserGraceUntilTick);
            }

            EraserPreviewEnded?.Invoke(_canvas, EventArgs.Empty);
        }

        return true;
    }

    /// <summary>
    /// Starts (or continues) an eraser contact fed by the host rather than WPF stylus events.
    /// </summary>
    public bool TryBeginHostFedEraser(int stylusId, Point posInCanvas, StylusPoint? featurePoint, int tabletDeviceId = -1)
    {
        // Refused when disposed, suspended, in select, shape or laser mode, or for stylus id 0.
        if (_disposed || _hostInputSuspended || stylusId == 0)
        {
            return false;
        }

        if (SelectToolMode || ShapeToolMode || LaserMode)
            return false;

        if (tabletDeviceId != -1)
            _touchTabletDeviceIdByStylusId[stylusId] = tabletDeviceId;

        // A second begin for an id already erasing only marks it host-fed and refreshes its shape;
        // it does not erase again.
        if (_eraserStylusIds.Contains(stylusId))
        {
            _hostFedEraserStylusIds.Add(stylusId);
            if (featurePoint.HasValue)
            {
                TryCacheEraserSpecFromFeaturePoint(stylusId, posInCanvas, featurePoint.Value);
            }

            return true;
        }

        _eraserStylusIds.Add(stylusId);
        _hostFedEraserStylusIds.Add(stylusId);
        if (featurePoint.HasValue)
        {
            TryCacheEraserSpecFromFeaturePoint(stylusId, posInCanvas, featurePoint.Value);
        }

        // Outside the eraser tool, a host-fed contact counts as a large auto session, and the
        // first such contact becomes the lead.
        if (!ToolEraserMode)
        {
            _largeTouchAutoEraserSession = true;
            _largeTouchAutoEraserLeadStylusId ??= stylusId;
        }
        TryRegisterEraserPreviewLeadForStylus(stylusId);

        RequestAbortTransientWetInk?.Invoke();
        ResetEraserThrottleForStylus(stylusId);
        EraseStylusEraserSample(stylusId, posInCanvas.X, posInCanvas.Y, stylusEvent: null);
        RaiseEraserPreviewFromStylus(stylusId, posInCanvas.X, posInCanvas.Y);
        return true;
    }

    /// <summary>
    /// Ids that are not currently erasing are ignored, so moves after EndHostFedEraser do nothing.
    /// </summary>
    public void FeedHostFedEraserMove(int stylusId, Point posInCanvas, StylusPoint? featurePoint)
    {
        if (_disposed || !_eraserStylusIds.Contains(stylusId))
        {
            return;
        }

        if (featurePoint.HasValue)
        {
            TryCacheEraserSpecFromFeaturePoint(stylusId, posInCanvas, featurePoint.Value);
        }

        EraseStylusEraserSample(stylusId, posInCanvas.X, posInCanvas.Y, stylusEvent: null);
        RaiseEraserPreviewFromStylus(stylusId, posInCanvas.X, posInCanvas.Y);
    }

    /// <summary>
    /// Mirrors TryFinalizeStylusEraserContactUp without releasing stylus capture, since the
    /// host-fed begin never captured. It also runs the idle check, which can commit the undo
    /// session.
    /// </summary>
    public void EndHostFedEraser(int stylusId)
    {
        if (_disposed || !_eraserStylusIds.Contains(stylusId))
        {
            _hostFedEraserStylusIds.Remove(stylusId);
            return;
        }

        bool wasLargeAutoSessionHost = _largeTouchAutoEraserSession;
        bool releasedLargeTouchLeadHost = _largeTouchAutoEraserSession &&
                                          _largeTouchAutoEraserLeadStylusId == stylusId;
        _eraserStylusIds.Remove(stylusId);
        _hostFedEraserStylusIds.Remove(stylusId);
        FlushEraserThrottleForStylus(stylusId);
        _eraserLastSampleByStylusId.Remove(stylusId);
        _eraserLastSampleSpecByStylusId.Remove(stylusId);
        _touchTabletDeviceIdByStylusId.Remove(stylusId);
        if (releasedLargeTouchLeadHost)
        {
            _largeTouchAutoEraserLeadStylusId = null;
            PromoteOneLargeTouchDeferredEraser();
        }

        UpdateEraserPreviewLeadAfterEraserContactRemoved();
        PruneStaleEraserStylusContacts();
        if (!AnyActiveEraser())
        {
            ClearLargeTouchAutoEraserSessionState();
            if (wasLargeAutoSessionHost)
            {
                InkLargeAreaAutoEraserPolicy.ArmPostSessionGrace(ref _largeTouchPostEraserGraceUntilTick);
            }

            EraserPreviewEnded?.Invoke(_canvas, EventArgs.Empty);
        }
        RaisePointerSessionEndedIfIdle();
    }

    /// <summary>
    /// Only the lead stylus moves the preview, so several erasers do not make it jump between
    /// contacts.
    /// </summary>
    private void RaiseEraserPreviewFromStylus(int stylusId, double x, double y)
    {
        if (!AnyActiveEraser())
        {
            return;
        }

        if (_eraserPreviewLeadKind != EraserPreviewLeadKind.Stylus)
        {
            return;
        }

        if (stylusId != _eraserPreviewLeadStylusId)
        {
            return;
        }

        EraserPreviewChanged?.Invoke(_canvas, BuildEraserPreviewInfo(x, y, stylusId));
    }

    private void RaiseEraserPreviewFromMouse(double x, double y)
    {
        if (!AnyActiveEraser())
        {
            return;
        }

        if (_eraserPreviewLeadKind != EraserPreviewLeadKind.Mouse)
        {
            return;
        }

        // Mouse previews carry no shape, so the default radius is shown.
        EraserPreviewChanged?.Invoke(_canvas, new InkEraserPreviewInfo(new Point(x, y)));
    }

    /// <summary>
    /// The eraser tool makes every device erase. Otherwise only Stylus-type tablets erase, and only
    /// outside pen mode; touch contacts never reach an eraser through this test.
    /// </summary>
    private bool ShouldStylusErase(StylusDevice stylus, StylusDownEventArgs e)
    {
        if (ToolEraserMode)
        {
            return true;
        }

        if (stylus.TabletDevice is not { Type: TabletDeviceType.Stylus })
        {
            return false;
        }

        if (!IsPenMode)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Routing runs in a fixed order: suspension, select or shape, arbiter suppression, popup or
    /// barrier, guard registration, ink-area test, blocked digitizer, finger page, finger select,
    /// eraser, swallow during an active erase, large touch, laser, ruler, then pass-through.
    /// </summary>
    private void OnPreviewStylusDown(object? sender, StylusDownEventArgs e)
    {
        if (_hostInputSuspended)
        {
            return;
        }

        if (SelectToolMode || ShapeToolMode)
        {
            // The dismiss callback may switch select mode off; routing continues only when it
            // returned true and select mode really is off afterwards.
            if (SelectToolMode &&
                PenFlyoutFingerSelectTransientDismissOnPenDownOutside?.Invoke(e) == true &&
                !SelectToolMode)
            {
                // Fall through to normal stylus-down routing.
            }
            else
            {
                return;
            }
        }

        var stylus = e.StylusDevice;
        if (stylus is null)
        {
            return;
        }

        // The arbiter has claimed this contact for something other than ink, so wet ink is aborted
        // and the down is consumed.
        if (ToolbarPointerArbiter.ShouldSuppressInkForDigitizerContact(stylus.Id))
        {
            RequestAbortTransientWetInk?.Invoke();
            e.Handled = true;
            return;
        }

        if (_toolPopupIsOpen || _touchDismissBarrierUntilUp)
        {
            e.Handled = true;
            return;
        }

        // Registration happens before the ink-area test, so the guard also counts contacts that
        // land outside the ink area.
        RegisterHostDigitizerContactForMouseHybridGuard(stylus);

        // Outside the ink area the event is left unhandled, so toolbar elements receive it.
        if (Window.GetWindow(_canvas) is { } parentWindow && !IsInkInputAtWindowPoint(stylus.GetPosition(parentWindow)))
        {
            return;
        }

        if (IsHostDigitizerInputBlocked(stylus))
        {
            AbortMouseHybridInkSessionWithoutCommit();
            e.Handled = true;
            return;
        }

        var pos = e.GetPosition(_canvas);

        // Finger page turn takes precedence over the finger eraser.
        if (!LaserMode && PenFlyoutFingerTouchPageMode && AcceptSystemTouch &&
            stylus.TabletDevice is { Type: TabletDeviceType.Touch } &&
            IsPenFlyoutFingerTouchPageStylus(e))
        {
            _fingerPageSwipeStylusIds.Add(stylus.Id);
            try
            {
                stylus.Capture(_canvas);
            }
            catch
            {
                // Ignore — another element may already own capture for this contact.
            }

            FeedFingerPageSwipe(stylus.Id, pos, pressed: true);
            e.Handled = true;
            PreviewStylusDown?.Invoke(sender, e);
            return;
        }

        if (!LaserMode && PenFlyoutFingerTouchSelectMode && AcceptSystemTouch &&
            stylus.TabletDevice is { Type: TabletDeviceType.Touch } &&
            IsPenFlyoutFingerTouchSelectStylus(e) &&
            PenFlyoutFingerSelectEnterRequested is not null)
        {
            RequestAbortTransientWetInk?.Invoke();
            PenFlyoutFingerSelectEnterRequested(pos, stylus.Id);
            e.Handled = true;
            PreviewStylusDown?.Invoke(sender, e);
            return;
        }

        if (ShouldStylusErase(stylus, e))
        {
            if (_eraserStylusIds.Contains(stylus.Id))
            {
                e.Handled = true;
                return;
            }

            // An eraser cannot start while another contact is drawing, which keeps erasing away
            // from live strokes.
            if (AnyActiveDrawing(stylus.Id))
            {
                e.Handled = true;
                return;
            }

            stylus.Capture(_canvas);
            _eraserStylusIds.Add(stylus.Id);
            // A Stylus-tablet eraser takes over from the mouse eraser, flushing its remaining tail
            // first.
            if (stylus.TabletDevice is { Type: TabletDeviceType.Stylus })
            {
                FlushAndClearMouseEraserIfActive();
            }
            TryRegisterEraserPreviewLeadForStylus(stylus.Id);
            RequestAbortTransientWetInk?.Invoke();
            ResetEraserThrottleForStylus(stylus.Id);
            EraseStylusEraserSample(stylus.Id, pos.X, pos.Y, e);
            RaiseEraserPreviewFromStylus(stylus.Id, pos.X, pos.Y);
            e.Handled = true;
            PreviewStylusDown?.Invoke(sender, e);
            return;
        }

        // Eraser tool or another active erase: swallow this contact so it cannot start a stroke.
        // During a large-touch auto erase, extra touch contacts are deferred as eraser candidates.
        if (ToolEraserMode || AnyActiveEraser())
        {
            // During a large auto erase, further touches become deferred eraser candidates instead
            // of ink. Any other contact is swallowed below.
            if (_largeTouchAutoEraserSession && !ToolEraserMode && IsPenMode)
            {
                if (stylus.TabletDevice is { Type: TabletDeviceType.Touch } &&
                    AcceptSystemTouch &&
                    !AnyActiveDrawing(stylus.Id) &&
                    !_eraserStylusIds.Contains(stylus.Id))
                {
                    stylus.Capture(_canvas);
                    _largeTouchDeferredEraserTouchIds.Add(stylus.Id);
                    _largeTouchDeferredLastPosById[stylus.Id] = pos;
                    CacheEraserSampleSpecFromTouchStylus(e, stylus.Id);
                    e.Handled = true;
                    PreviewStylusDown?.Invoke(sender, e);
                    return;
                }
            }

            e.Handled = true;
            return;
        }

        // Large touch contact or finger erase tool starts an eraser session.
        if (TryBeginLargeTouchAutoEraseOnStylusDown(sender, e, stylus, pos))
        {
            return;
        }

        if (TryBeginLaserStylusDown(sender, e, stylus, pos))
        {
            return;
        }

        if (TryBeginRulerDryInkStylusDown(stylus, pos, sender, e))
        {
            return;
        }

        if (CaptureDigitizerDuringStroke)
        {
            try
            {
                stylus.Capture(_canvas);
            }
            catch
            {
                // Ignore — another element may already own capture for this contact.
            }
        }

        // The adapter draws nothing for this path. The contact is marked handled and passed on to
        // PreviewStylusDown subscribers.
        e.Handled = true;
        PreviewStylusDown?.Invoke(sender, e);
    }

    private void OnPreviewStylusMove(object? sender, StylusEventArgs e)
    {
        if (_hostInputSuspended)
        {
            return;
        }

        var stylus = e.StylusDevice;
        // Swipe contacts are handled before the select and shape checks, so a swipe keeps feeding
        // its tracker whatever mode is active.
        if (stylus is not null && _fingerPageSwipeStylusIds.Contains(stylus.Id))
        {
            FeedFingerPageSwipe(stylus.Id, e.GetPosition(_canvas), pressed: true);
            e.Handled = true;
            PreviewStylusMove?.Invoke(sender, e);
            return;
        }

        if (SelectToolMode || ShapeToolMode)
        {
            return;
        }

        if (stylus is null)
        {
            return;
        }

        if (ToolbarPointerArbiter.ShouldSuppressInkForDigitizerContact(stylus.Id))
        {
            e.Handled = true;
            return;
        }

        if (_toolPopupIsOpen || _touchDismissBarrierUntilUp)
        {
            e.Handled = true;
            return;
        }

        if (IsHostDigitizerInputBlocked(stylus))
        {
            e.Handled = true;
            return;
        }

        if (_eraserStylusIds.Contains(stylus.Id))
        {
            // Host-fed erasers receive samples through FeedHostFedEraserMove; feeding them here as
            // well would erase each move twice.
            if (_hostFedEraserStylusIds.Contains(stylus.Id))
            {
                e.Handled = true;
                return;
            }

            var erasePos = e.GetPosition(_canvas);
            EraseStylusEraserSample(stylus.Id, erasePos.X, erasePos.Y, e);
            RaiseEraserPreviewFromStylus(stylus.Id, erasePos.X, erasePos.Y);
            e.Handled = true;
            PreviewStylusMove?.Invoke(sender, e);
            return;
        }

        // Deferred contacts record only their position and shape; they do not erase until
        // promoted.
        if (_largeTouchAutoEraserSession && !ToolEraserMode && IsPenMode && AcceptSystemTouch &&
            stylus.TabletDevice is { Type: TabletDeviceType.Touch } &&
            _largeTouchDeferredEraserTouchIds.Contains(stylus.Id))
        {
            var deferredPos = e.GetPosition(_canvas);
            _largeTouchDeferredLastPosById[stylus.Id] = deferredPos;
            CacheEraserSampleSpecFromTouchStylus(e, stylus.Id);
            e.Handled = true;
            PreviewStylusMove?.Invoke(sender, e);
            return;
        }

        var pos = e.GetPosition(_canvas);
        // Only the contact that holds the laser produces samples; other contacts are swallowed.
        if (LaserMode)
        {
            if (stylus.Id == _laserStylusContactId)
            {
                LaserPointerSample?.Invoke(stylus.Id, pos, LaserPointerPhase.Move);
            }

            e.Handled = true;
            PreviewStylusMove?.Invoke(sender, e);
            return;
        }

        if (TryProcessRulerDryInkStylus(stylus, pos, sender, e, isUp: false))
        {
            return;
        }

        e.Handled = true;
        PreviewStylusMove?.Invoke(sender, e);
    }

    private void OnPreviewStylusUp(object? sender, StylusEventArgs e)
    {
        if (_hostInputSuspended)
        {
            return;
        }

        // The finally block runs on every exit path, including early returns, so guard
        // bookkeeping, the barrier and the idle check always follow an up.
        try
        {
            var pageStylus = e.StylusDevice;
            if (pageStylus is not null && _fingerPageSwipeStylusIds.Remove(pageStylus.Id))
            {
                FeedFingerPageSwipe(pageStylus.Id, e.GetPosition(_canvas), pressed: false);
                try
                {
                    pageStylus.Capture(null);
                }
                catch
                {
                    // ignore
                }

                e.Handled = true;
                PreviewStylusUp?.Invoke(sender, e);
                return;
            }

            if (SelectToolMode)
            {
                // Only touch ups are offered to the transient select handler; the event is handled
                // only if that handler reports it was consumed.
                if (e.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch &&
                    PenFlyoutFingerSelectTransientHandleStylusUp?.Invoke(e) == true)
                {
                    e.Handled = true;
                }

                return;
            }

            var stylus = e.StylusDevice;
            if (stylus is null)
            {
                return;
            }

            if (IsHostDigitizerInputBlocked(stylus))
            {
                e.Handled = true;
                return;
            }

            // A deferred contact that lifts before promotion leaves without erasing anything.
            if (_largeTouchDeferredEraserTouchIds.Remove(stylus.Id))
            {
                _largeTouchDeferredLastPosById.Remove(stylus.Id);
                _touchTabletDeviceIdByStylusId.Remove(stylus.Id);
                stylus.Capture(null);
                e.Handled = true;
                PreviewStylusUp?.Invoke(sender, e);
                return;
            }

            if (TryFinalizeStylusEraserContactUp(stylus))
            {
                e.Handled = true;
                PreviewStylusUp?.Invoke(sender, e);
                return;
            }

            var pos = e.GetPosition(_canvas);
            if (LaserMode)
            {
                // The Up sample is sent for any contact lifting in laser mode, but the laser owner
                // is cleared only when its own id lifts.
                LaserPointerSample?.Invoke(stylus.Id, pos, LaserPointerPhase.Up);
                if (stylus.Id == _laserStylusContactId)
                {
                    _laserStylusContactId = int.MinValue;
                }

                try
                {
                    stylus.Capture(null);
                }
                catch
                {
                    // ignore
                }

                e.Handled = true;
                PreviewStylusUp?.Invoke(sender, e);
                return;
            }

            if (TryProcessRulerDryInkStylus(stylus, pos, sender, e, isUp: true))
            {
                return;
            }

            stylus.Capture(null);
            e.Handled = true;
            PreviewStylusUp?.Invoke(sender, e);
        }
        finally
        {
            TouchContactEndedForMouseHybridGuard(e.StylusDevice);
            TryClearTouchDismissBarrierOnTouchUp(e);
            RaisePointerSessionEndedIfIdle();
        }
    }

    /// <summary>
    /// Ignores non-digitizer devices, and decrements only when the id was actually tracked.
    /// </summary>
    private void TouchContactEndedForMouseHybridGuard(StylusDevice? stylus)
    {
        if (!IsHostDigitizerTablet(stylus?.TabletDevice?.Type) || stylus is null)
        {
            return;
        }

        if (_mouseHybridGuardTrackedContactIds.Remove(stylus.Id) &&
            _touchContactsDownForMouseHybridGuard > 0)
        {
            _touchContactsDownForMouseHybridGuard--;
        }
    }

    /// <summary>
    /// Runs only for touch contacts in pen mode with touch accepted and no live drawing. The
    /// contact starts erasing if it qualifies by tool or size, is a finger eraser, or the
    /// post-session grace is still active.
    /// </summary>
    private bool TryBeginLargeTouchAutoEraseOnStylusDown(object? sender, StylusDownEventArgs e, StylusDevice stylus, Point pos)
    {
        if (_eraserStylusIds.Contains(stylus.Id))
        {
            e.Handled = true;
            return true;
        }

        if (stylus.TabletDevice is not { Type: TabletDeviceType.Touch } ||
            !_isPenMode ||
            LaserMode ||
            !AcceptSystemTouch ||
            AnyActiveDrawing(stylus.Id))
        {
            return false;
        }

        bool graceActive = InkLargeAreaAutoEraserPolicy.IsPostSessionGraceActive(_largeTouchPostEraserGraceUntilTick);
        if (!IsLargeTouchAutoErase(e) && !IsPenFlyoutFingerTouchErase(e) && !graceActive)
        {
            return false;
        }

        // Starting a session ends the grace and drops deferred ids left from a previous session;
        // this contact becomes the lead.
        ResetLargeTouchPostEraserGraceWindow();
        _largeTouchAutoEraserSession = true;
        _largeTouchAutoEraserLeadStylusId = stylus.Id;
        _largeTouchDeferredEraserTouchIds.Clear();
        _largeTouchDeferredLastPosById.Clear();
        stylus.Capture(_canvas);
        _eraserStylusIds.Add(stylus.Id);
        FlushAndClearMouseEraserIfActive();
        TryRegisterEraserPreviewLeadForStylus(stylus.Id);
        RequestAbortTransientWetInk?.Invoke();
        ResetEraserThrottleForStylus(stylus.Id);
        EraseStylusEraserSample(stylus.Id, pos.X, pos.Y, e);
        RaiseEraserPreviewFromStylus(stylus.Id, pos.X, pos.Y);
        e.Handled = true;
        PreviewStylusDown?.Invoke(sender, e);
        return true;
    }

    private void FlushAndClearMouseEraserIfActive()
    {
        if (!_eraserMouse)
        {
            return;
        }

        FlushEraserThrottleMouse();
        _eraserMouse = false;
        _eraserMouseLastSample = null;
    }

    /// <summary>
    /// The canvas is idle only when no dry session, eraser, deferred contact or laser is left. Only
    /// then does RaisePointerSessionEndedIfIdle release capture and commit.
    /// </summary>
    private bool IsCanvasPointerIdle()
    {
        return !_dryInkStroke.HasActiveSessions &&
               _eraserStylusIds.Count == 0 &&
               !_eraserMouse &&
               _largeTouchDeferredEraserTouchIds.Count == 0 &&
               !_laserMouseActive &&
               _laserStylusContactId == int.MinValue;
    }

    private void ClearLargeTouchAutoEraserSessionState()
    {
        _largeTouchAutoEraserSession = false;
        _largeTouchAutoEraserLeadStylusId = null;
        _largeTouchDeferredEraserTouchIds.Clear();
        _largeTouchDeferredLastPosById.Clear();
    }

    private void ResetLargeTouchPostEraserGraceWindow()
    {
        InkLargeAreaAutoEraserPolicy.ClearPostSessionGrace(ref _largeTouchPostEraserGraceUntilTick);
    }

    /// <summary>
    /// If enumeration throws, the id is reported absent, so the prune paths drop it as stale.
    /// </summary>
    private static bool IsStylusIdPresentOnTablet(int stylusId)
    {
        try
        {
            foreach (TabletDevice tablet in Tablet.TabletDevices)
            {
                foreach (StylusDevice stylus in tablet.StylusDevices)
                {
                    if (stylus.Id == stylusId)
                    {
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[InkCanvasStrokeAdapter] IsStylusIdPresentOnTablet({stylusId}) failed: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Drops eraser contacts whose stylus device is no longer present on any tablet.
    /// </summary>
    private void PruneStaleEraserStylusContacts()
    {
        if (_eraserStylusIds.Count == 0)
        {
            return;
        }

        var stale = new List<int>(_eraserStylusIds.Count);
        foreach (int id in _eraserStylusIds)
        {
            if (!IsStylusIdPresentOnTablet(id))
            {
                stale.Add(id);
            }
        }

        foreach (int id in stale)
        {
            _eraserStylusIds.Remove(id);
            FlushEraserThrottleForStylus(id);
            _eraserLastSampleByStylusId.Remove(id);
            _eraserLastSampleSpecByStylusId.Remove(id);
            _touchTabletDeviceIdByStylusId.Remove(id);
            ReleaseStylusCaptureForEraserId(id);
        }

        if (stale.Count > 0)
        {
            UpdateEraserPreviewLeadAfterEraserContactRemoved();
        }
    }

    private void ReleaseStylusCaptureForEraserId(int stylusId)
    {
        try
        {
            foreach (TabletDevice tablet in Tablet.TabletDevices)
            {
                foreach (StylusDevice stylus in tablet.StylusDevices)
                {
                    if (stylus.Id != stylusId)
                    {
                        continue;
                    }

                    // Capture held by another element is left alone.
                    if (ReferenceEquals(stylus.Captured, _canvas))
                    {
                        stylus.Capture(null);
                    }

                    return;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[InkCanvasStrokeAdapter] ReleaseStylusCaptureForEraserId({stylusId}) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Promotes the lowest deferred touch id still present on a tablet to lead eraser.
    /// </summary>
    private void PromoteOneLargeTouchDeferredEraser()
    {
        while (_largeTouchDeferredEraserTouchIds.Count > 0)
        {
            int id = _largeTouchDeferredEraserTouchIds.Min();
            _largeTouchDeferredEraserTouchIds.Remove(id);
            bool hasLastPos = _largeTouchDeferredLastPosById.TryGetValue(id, out var lastPos);
            _largeTouchDeferredLastPosById.Remove(id);
            if (!IsStylusIdPresentOnTablet(id))
            {
                continue;
            }

            _eraserStylusIds.Add(id);
            _largeTouchAutoEraserLeadStylusId = id;
            _eraserLastSampleByStylusId.Remove(id);
            ResetEraserThrottleForStylus(id);
            TryCaptureStylusOnCanvasForEraser(id);
            if (hasLastPos)
            {
                EraseStylusEraserSample(id, lastPos.X, lastPos.Y, stylusEvent: null);
                RaiseEraserPreviewFromStylus(id, lastPos.X, lastPos.Y);
            }

            return;
        }
    }

    public bool CanvasPointerIdle => IsCanvasPointerIdle();

    /// <summary>
    /// Commits mouse ink at its last point, releases captures, flushes and commits erasing, and
    /// only then clears all tracking, so work already done is reported before the state is
    /// discarded.
    /// </summary>
    public void RecoverFromInterruptedPointerSession(bool releaseAllStylusDevices = true)
    {
        if (_disposed)
        {
            return;
        }

        _touchDismissBarrierUntilUp = false;
        if (releaseAllStylusDevices)
        {
            ReleaseStylusCapture();
        }

        FinalizeMouseHybridInkSessionIfNeeded();
        ReleaseStylusAndMouseCaptureToOurSurfacesOnly();
        FlushAllPendingEraserThrottle();
        TryCommitEraserUndoSession();
        ClearActiveDrawingTracking();
        try
        {
            if (_canvas.IsMouseCaptured)
            {
                _canvas.ReleaseMouseCapture();
            }
        }
        catch (InvalidOperationException ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] ReleaseMouseCapture in recovery threw: {ex.Message}");
        }

        try
        {
            EraserPreviewEnded?.Invoke(_canvas, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] EraserPreviewEnded subscriber threw in recovery: {ex}");
        }
    }

    /// <summary>
    /// Mouse ink is dropped without committing it. AbortHostLocalSessions decides which dry
    /// sessions end, and the eraser session is committed before the eraser state is reset.
    /// </summary>
    public void RecoverLocalHostPointerSessionPreservingHidDryInk()
    {
        if (_disposed)
        {
            return;
        }

        _touchDismissBarrierUntilUp = false;
        ReleaseStylusCapture();
        _mouseHybridInkActive = false;
        ClearMouseHybridGuardContacts("RecoverLocalHostPointerSessionPreservingHidDryInk");
        ReleaseStylusAndMouseCaptureToOurSurfacesOnly();
        TryCommitEraserUndoSession();
        _dryInkStroke.AbortHostLocalSessions();
        ResetAllTransientEraserState();
        try
        {
            if (_canvas.IsMouseCaptured)
            {
                _canvas.ReleaseMouseCapture();
            }
        }
        catch (InvalidOperationException ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] ReleaseMouseCapture in local recovery threw: {ex.Message}");
        }

        try
        {
            EraserPreviewEnded?.Invoke(_canvas, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] EraserPreviewEnded subscriber threw in local recovery: {ex}");
        }
    }

    /// <summary>
    /// A live view of the set, not a copy; it changes as contacts come and go.
    /// </summary>
    public IReadOnlyCollection<int> ActiveEraserStylusIds => _eraserStylusIds;

    public IReadOnlyCollection<int> ActiveDrawingStylusIds => Array.Empty<int>();

    /// <summary>
    /// Refused when any drawing is active, when the event carries a StylusDevice, or when a stylus
    /// eraser is active; in every case the event is consumed.
    /// </summary>
    private void BeginMouseEraserContactOrSwallow(MouseButtonEventArgs e)
    {
        if (AnyActiveDrawing() || e.StylusDevice is not null || _eraserStylusIds.Count > 0)
        {
            e.Handled = true;
            return;
        }

        _eraserMouse = true;
        TryRegisterEraserPreviewLeadForMouse();
        _canvas.CaptureMouse();
        e.Handled = true;
        var startPos = e.GetPosition(_canvas);
        // The last sample is cleared, so the first erase is a single point rather than a path from
        // the previous contact's end.
        _eraserMouseLastSample = null;
        ResetEraserThrottleMouse();
        EraseMouseEraserSample(startPos.X, startPos.Y);
        RaiseEraserPreviewFromMouse(startPos.X, startPos.Y);
    }

    /// <summary>
    /// Real mouse left button down on the canvas: starts mouse eraser, laser or dry ink.
    /// </summary>
    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_hostInputSuspended)
        {
            return;
        }

        if (TryProcessRealMouseLeftButtonDown(e))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// A true result means the event is consumed. False leaves it to other elements, as happens for
    /// select and shape modes, points outside the ink area, and a canvas with zero size.
    /// </summary>
    private bool TryProcessRealMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (IgnoreRealMouseInk)
        {
            AbortMouseHybridInkSessionWithoutCommit();
            return true;
        }

        if (SelectToolMode || ShapeToolMode)
        {
            return false;
        }

        if (_toolPopupIsOpen || _touchDismissBarrierUntilUp)
        {
            return true;
        }

        if (ToolEraserMode || !IsPenMode)
        {
            BeginMouseEraserContactOrSwallow(e);
            return true;
        }

        if (AnyActiveEraser())
        {
            return true;
        }

        if (Window.GetWindow(_canvas) is { } parentWindow && !IsInkInputAtWindowPoint(e.GetPosition(parentWindow)))
        {
            return false;
        }

        // Promoted mouse from a touch never starts mouse ink; any running session is aborted as
        // well.
        if (IsPromotedMouseFromDigitizerTouch(e))
        {
            AbortMouseHybridInkSessionWithoutCommit();
            return true;
        }

        // A second left-down while mouse ink is live is consumed without starting a new session.
        if (_mouseHybridInkActive)
        {
            return true;
        }

        if (LaserMode)
        {
            AbortMouseHybridInkSessionWithoutCommit();
            // A stylus already holds the laser, so the mouse cannot take it.
            if (_laserStylusContactId != int.MinValue)
            {
                return true;
            }

            var lpos = e.GetPosition(_canvas);
            _laserMouseActive = true;
            _laserMouseLastPos = lpos;
            _canvas.CaptureMouse();
            LaserPointerSample?.Invoke(LaserMouseContactId, lpos, LaserPointerPhase.Down);
            return true;
        }

        if (RulerManipInkSuppress.IsMouseManipActive)
        {
            AbortMouseHybridInkSessionWithoutCommit();
            return true;
        }

        // A canvas with no size is not laid out yet, so the event is left unhandled.
        if (_canvas.ActualWidth <= 0 || _canvas.ActualHeight <= 0)
        {
            return false;
        }

        var pos = e.GetPosition(_canvas);
        // Outside the ruler band, the stroke uses the canvas default pen. Inside it, the down
        // point is projected and the instrument pen is used.
        if (!IsInEdgeInkBand(pos.X, pos.Y))
        {
            StartRealMouseDryInkSession(pos, rulerEdge: false);
            return true;
        }

        int sessionKey = DryInkSessionKeyForMouse();
        var (x, y) = ApplyRulerConstraint(pos.X, pos.Y, sessionKey, RulerInkPhase.Down);
        StartRealMouseDryInkSession(new Point(x, y), rulerEdge: true);
        return true;
    }

    /// <param name="rulerEdge">When true, use the instrument pen attributes.</param>
    private void StartRealMouseDryInkSession(Point posInCanvas, bool rulerEdge)
    {
        // Records the start point as the last point, so finalize has a position even if no move
        // arrives.
        _mouseHybridLastX = posInCanvas.X;
        _mouseHybridLastY = posInCanvas.Y;
        var da = rulerEdge
            ? CloneInstrumentPenDa()
            : _canvas.DefaultDrawingAttributes.Clone();
        var pts = new StylusPointCollection();
        pts.Add(new StylusPoint(posInCanvas.X, posInCanvas.Y));
        var stroke = new Stroke(pts, da);
        // Capture keeps moves and the up coming to the canvas when the pointer leaves it
        // mid-stroke.
        _canvas.CaptureMouse();
        _mouseHybridInkActive = true;
        _dryInkStroke.ProcessSample(
            32766,
            0,
            posInCanvas.X, posInCanvas.Y, contactEnded: false,
            strokeOnDown: stroke);
    }

    /// <summary>
    /// Ends the mouse laser trajectory when mouse capture is lost.
    /// </summary>
    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_laserMouseActive)
        {
            EndLaserMouseIfActive(notifyLayer: true);
        }
    }

    /// <summary>
    /// Defined as the inverse of the promoted-mouse test, so it follows the arbiter or the guard
    /// policy as appropriate.
    /// </summary>
    private bool IsRealMouseForDryInk(MouseEventArgs e)
    {
        return !IsPromotedMouseFromDigitizerTouch(e);
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_hostInputSuspended)
        {
            return;
        }

        if (SelectToolMode || ShapeToolMode)
        {
            return;
        }

        // Laser pointer mouse: continue trajectory while primary button stays pressed.
        if (_laserMouseActive)
        {
            // Releasing the button or a promoted move ends the mouse laser with an Up sample.
            if (e.LeftButton != MouseButtonState.Pressed || !IsRealMouseForDryInk(e))
            {
                EndLaserMouseIfActive(notifyLayer: true);
                e.Handled = true;
                return;
            }

            _laserMouseLastPos = e.GetPosition(_canvas);
            LaserPointerSample?.Invoke(LaserMouseContactId, _laserMouseLastPos, LaserPointerPhase.Move);
            e.Handled = true;
            return;
        }

        // Abort mouse dry ink when the move is promoted from touch or digitizer contacts are down.
        if (_mouseHybridInkActive &&
            e.LeftButton == MouseButtonState.Pressed)
        {
            // Any counted digitizer contact aborts mouse ink when the arbiter is not in charge,
            // even if this move itself comes from a real mouse.
            if (!IsRealMouseForDryInk(e) ||
                (!UsesArbiterInkDispatchForThisCanvas &&
                 _mouseHybridGuardTrackedContactIds.Count > 0))
            {
                AbortMouseHybridInkSessionWithoutCommit();
                e.Handled = true;
                return;
            }
        }

        // Mouse dry ink: only while the left button is down and only for a real mouse.
        if (_mouseHybridInkActive && IsRealMouseForDryInk(e) &&
            e.LeftButton == MouseButtonState.Pressed)
        {
            if (RulerManipInkSuppress.IsMouseManipActive)
            {
                AbortMouseHybridInkSessionWithoutCommit();
                e.Handled = true;
                return;
            }

            var pos0 = e.GetPosition(_canvas);
            int sessionKey = DryInkSessionKeyForMouse();
            var (x, y) = ApplyRulerConstraint(pos0.X, pos0.Y, sessionKey, RulerInkPhase.Move);
            _mouseHybridLastX = x;
            _mouseHybridLastY = y;
            ProcessDryInkSample(
                32766,
                0,
                x, y, contactEnded: false, strokeOnDown: null);
            e.Handled = true;
            return;
        }

        // A promoted move that is not erasing is left for stylus handling.
        if (e.StylusDevice is not null && !_eraserMouse && !IsRealMouseForDryInk(e))
        {
            return;
        }

        // Mouse erasing continues whatever the pen mode, as long as the down started it.
        if (_eraserMouse)
        {
            var pos = e.GetPosition(_canvas);
            // Erase first, then move the preview.
            EraseMouseEraserSample(pos.X, pos.Y);
            RaiseEraserPreviewFromMouse(pos.X, pos.Y);
            return;
        }

        // In pen mode, swallow mouse events that carry a StylusDevice.
        if (IsPenMode && e.StylusDevice is not null)
        {
            e.Handled = true;
        }
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_hostInputSuspended)
        {
            return;
        }

        if (SelectToolMode || ShapeToolMode)
        {
            return;
        }

        try
        {
            if (_laserMouseActive)
            {
                _laserMouseLastPos = e.GetPosition(_canvas);
                EndLaserMouseIfActive(notifyLayer: true);
                e.Handled = true;
                return;
            }

            if (_mouseHybridInkActive && IsRealMouseForDryInk(e))
            {
                // The final sample goes through ProcessDryInkSample, so ruler projection and
                // locked-line completion apply to the up point as well.
                _canvas.ReleaseMouseCapture();
                var pos = e.GetPosition(_canvas);
                ProcessDryInkSample(
                    32766,
                    0,
                    pos.X, pos.Y, contactEnded: true, strokeOnDown: null);
                _mouseHybridInkActive = false;
                e.Handled = true;
                return;
            }

            if (e.StylusDevice is not null && !_eraserMouse && !IsRealMouseForDryInk(e))
            {
                return;
            }

            // Released before the eraser branch, so the mouse is freed even when no eraser was
            // running.
            _canvas.ReleaseMouseCapture();
            if (_eraserMouse)
            {
                FlushEraserThrottleMouse();
                _eraserMouse = false;
                _eraserMouseLastSample = null;
                e.Handled = true;
                UpdateEraserPreviewLeadAfterEraserContactRemoved();

                // Wet ink is aborted only when no other eraser remains.
                if (!AnyActiveEraser())
                {
                    EraserPreviewEnded?.Invoke(_canvas, EventArgs.Empty);
                    RequestAbortTransientWetInk?.Invoke();
                }
                return;
            }

            // Symmetric with the pen-mode swallow in OnPreviewMouseMove.
            if (IsPenMode && e.StylusDevice is not null)
            {
                e.Handled = true;
            }
        }
        finally
        {
            TryClearTouchDismissBarrierOnMouseUp(e);
            RaisePointerSessionEndedIfIdle();
        }
    }

    /// <summary>
    /// Flushes and commits the eraser session and clears eraser state after leaving the eraser tool.
    /// </summary>
    private void ResetStaleEraserToolContactAfterLeavingToolMode()
    {
        FlushAllPendingEraserThrottle();
        TryCommitEraserUndoSession();
        ReleaseStylusAndMouseCaptureToOurSurfacesOnly();
        ResetAllTransientEraserState();

        try
        {
            RequestAbortTransientWetInk?.Invoke();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] RequestAbortTransientWetInk subscriber threw: {ex}");
        }

        try
        {
            EraserPreviewEnded?.Invoke(_canvas, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] EraserPreviewEnded subscriber threw: {ex}");
        }
    }

    /// <summary>
    /// When no pointer session remains, release capture, end the eraser preview and commit the
    /// eraser undo session.
    /// </summary>
    private void RaisePointerSessionEndedIfIdle()
    {
        // Stale erasers are pruned first, and the large session flag clears once no eraser
        // remains, even if a laser or dry session keeps the canvas busy.
        PruneStaleEraserStylusContacts();

        if (!AnyActiveEraser() && _largeTouchAutoEraserSession)
        {
            ClearLargeTouchAutoEraserSessionState();
        }

        if (!IsCanvasPointerIdle())
        {
            return;
        }

        // Only a fully idle canvas releases capture, resets the preview lead and commits the erase
        // session, so a multi-contact erase becomes a single undo entry.
        NormalizeWpfInputAfterCanvasIdle();
        _eraserPreviewLeadKind = EraserPreviewLeadKind.None;
        ClearLargeTouchAutoEraserSessionState();
        EraserPreviewEnded?.Invoke(_canvas, EventArgs.Empty);
        TryCommitEraserUndoSession();
    }

    /// <summary>
    /// Releases only captures owned by the canvas, leaving other elements' mouse and stylus capture
    /// untouched.
    /// </summary>
    private void ReleaseStylusAndMouseCaptureToOurSurfacesOnly()
    {
        try
        {
            if (Mouse.Captured is { } m && ReferenceEquals(m, _canvas))
            {
                Mouse.Capture(null);
            }

            foreach (TabletDevice tablet in Tablet.TabletDevices)
            {
                foreach (StylusDevice stylus in tablet.StylusDevices)
                {
                    if (stylus.Captured is { } c && ReferenceEquals(c, _canvas))
                    {
                        stylus.Capture(null);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] ReleaseStylusAndMouseCaptureToOurSurfacesOnly failed: {ex.Message}");
        }
    }

    private void NormalizeWpfInputAfterCanvasIdle()
    {
        ReleaseStylusAndMouseCaptureToOurSurfacesOnly();

        var dispatcher = _canvas.Dispatcher;
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Runs the release again after pending input has been processed, in case queued events
        // captured to the canvas again after the first release.
        dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(ReleaseStylusAndMouseCaptureToOurSurfacesOnly));
    }

    /// <summary>
    /// On session idle: splits long strokes the erase produced, reports strokes erased since the
    /// session start, and fires one undo bundle (baseline, post) for the whole erase session.
    /// </summary>
    private void TryCommitEraserUndoSession()
    {
        // Every session field is taken and nulled before the no-effect return, so even a session
        // that erased nothing starts the next one fresh.
        bool hadEffect = _eraserUndoHadEffect;
        _eraserUndoHadEffect = false;

        // Snapshot the session sets and baseline, then clear so the next session begins fresh.
        var sessionSplitCandidates = _sessionSplitCandidates;
        _sessionSplitCandidates = null;
        var sessionStartStrokeRefs = _sessionStartStrokeRefs;
        _sessionStartStrokeRefs = null;
        var baseline = _eraserUndoBaseline;
        _eraserUndoBaseline = null;

        if (!hadEffect)
        {
            return;
        }

        // Step 1: split long segments produced by this session.
        if (sessionSplitCandidates is not null && sessionSplitCandidates.Count > 0)
        {
            // Only pieces created in this session are candidates, so earlier strokes are never
            // split here.
            var splitResults = InkStrokeEraserUtil.SplitLongInkStrokes(
                _canvas.Strokes, 360, null, sessionSplitCandidates);
            // Carry split references into the start-references set.
            foreach (var (original, left, right) in splitResults)
            {
                // Example: start stroke S is split into L and R. S is replaced by L and R in the
                // start set, and because both are still on the canvas, none of them is reported as
                // erased.
                if (sessionStartStrokeRefs is not null && sessionStartStrokeRefs.Remove(original))
                {
                    sessionStartStrokeRefs.Add(left);
                    sessionStartStrokeRefs.Add(right);
                }
            }
        }

        // Step 2: report strokes present at session start that are gone now.
        if (sessionStartStrokeRefs is not null && sessionStartStrokeRefs.Count > 0)
        {
            var sessionPostRefs = new HashSet<Stroke>(_canvas.Strokes);
            // What remains after removing the current strokes is exactly what the session erased.
            sessionStartStrokeRefs.ExceptWith(sessionPostRefs);
            if (sessionStartStrokeRefs.Count > 0)
            {
                try
                {
                    _onStrokesErased(sessionStartStrokeRefs);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(
                        $"[InkCanvasStrokeAdapter] _onStrokesErased subscriber threw: {ex}");
                }
            }
        }

        if (baseline is not null)
        {
            // The after snapshot is taken after splitting, so the undo pair brackets the whole
            // session's net effect.
            var afterStrokes = SnapshotStrokeList(_canvas.Strokes);
            try
            {
                _onEraserUndoSessionCommitted?.Invoke(baseline, afterStrokes);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] _onEraserUndoSessionCommitted subscriber threw: {ex}");
            }
        }

        TrimReusedSessionBuffersIfOversized();
    }

    /// <summary>
    /// Frees capacity that grew beyond steady-state eraser-tick usage so a single long session
    /// does not keep an oversized list alive.
    /// </summary>
    private void TrimReusedSessionBuffersIfOversized()
    {
        if (_newSegmentsBuf.Capacity > 128)
        {
            _newSegmentsBuf.Clear();
            _newSegmentsBuf.Capacity = 32;
        }

        if (_erasePathSlice.Capacity > 256)
        {
            _erasePathSlice.Clear();
            _erasePathSlice.Capacity = 64;
        }
    }

    /// <summary>
    /// Copies into a plain list, so later changes to the StrokeCollection do not alter the
    /// snapshot.
    /// </summary>
    private static List<Stroke> SnapshotStrokeList(StrokeCollection strokes)
    {
        var list = new List<Stroke>(strokes.Count);
        foreach (var s in strokes)
        {
            list.Add(s);
        }

        return list;
    }

    /// <summary>
    /// Commits mouse ink at the last known position; an exception from the controller is traced,
    /// and the flag is cleared either way.
    /// </summary>
    private void FinalizeMouseHybridInkSessionIfNeeded()
    {
        if (!_mouseHybridInkActive)
        {
            return;
        }

        try
        {
            _dryInkStroke.ProcessSample(
                32766,
                0,
                _mouseHybridLastX, _mouseHybridLastY,
                contactEnded: true, strokeOnDown: null);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[InkCanvasStrokeAdapter] Finalize mouse-hybrid contactEnded ProcessSample threw: {ex}");
        }

        _mouseHybridInkActive = false;
    }

    /// <summary>
    /// Reset every per-contact eraser buffer and session flag.
    /// </summary>
    private void ResetAllTransientEraserState()
    {
        _eraserStylusIds.Clear();
        _hostFedEraserStylusIds.Clear();
        _eraserMouse = false;
        _eraserLastSampleByStylusId.Clear();
        _eraserLastSampleSpecByStylusId.Clear();
        _touchTabletDeviceIdByStylusId.Clear();
        _eraserMouseLastSample = null;
        ClearEraserThrottleStateAll();
        _eraserPreviewLeadKind = EraserPreviewLeadKind.None;
        ClearLargeTouchAutoEraserSessionState();
        ResetLargeTouchPostEraserGraceWindow();
    }

    /// <summary>
    /// Clear per-contact session bookkeeping.
    /// </summary>
    public void ClearActiveDrawingTracking()
    {
        if (_disposed)
        {
            return;
        }

        // Pending erase tails are applied before the state is wiped, but the erase session is
        // discarded rather than committed.
        FlushAllPendingEraserThrottle();
        _mouseHybridInkActive = false;
        bool hadLaserState = _laserMouseActive || _laserStylusContactId != int.MinValue;
        EndLaserMouseIfActive(notifyLayer: false);
        _laserStylusContactId = int.MinValue;
        if (hadLaserState)
        {
            ReleaseStylusAndMouseCaptureToOurSurfacesOnly();
        }

        ClearMouseHybridGuardContacts("ClearActiveDrawingTracking");
        // Every dry-ink session is cleared, not just this adapter's mouse and ruler sessions.
        _dryInkStroke.ClearAll();

        _eraserUndoBaseline = null;
        _eraserUndoHadEffect = false;
        _sessionStartStrokeRefs = null;
        _sessionSplitCandidates = null;
        _newSegmentsBuf.Clear();
        ResetAllTransientEraserState();
    }

    public void SetSmoothAlpha(float alpha)
    {
        _dryInkStroke.SetSmoothAlpha(alpha);
    }

    /// <summary>
    /// Reuses a stylus's list if one exists, and restarts its applied index at 0.
    /// </summary>
    private void ResetEraserThrottleForStylus(int stylusId)
    {
        if (!_eraserThrottleBufferByStylusId.TryGetValue(stylusId, out var buf))
        {
            buf = new List<Point>(64);
        }
        else
        {
            buf.Clear();
        }

        _eraserThrottleBufferByStylusId[stylusId] = buf;
        _eraserThrottleAppliedByStylusId[stylusId] = 0;
    }

    private void ResetEraserThrottleMouse()
    {
        if (_eraserThrottleBufferMouse is null)
        {
            _eraserThrottleBufferMouse = new List<Point>(64);
        }
        else
        {
            _eraserThrottleBufferMouse.Clear();
        }

        _eraserThrottleAppliedMouse = 0;
    }

    /// <summary>
    /// Copies count points starting at start. For example, buffer length 12, start 8 and count 4
    /// copy points 8 to 11. The capacity is grown once, rather than during the loop.
    /// </summary>
    private List<Point> RefillErasePathSliceFromRange(List<Point> buf, int start, int count)
    {
        _erasePathSlice.Clear();
        if (_erasePathSlice.Capacity < count)
        {
            _erasePathSlice.Capacity = count;
        }

        for (int i = start; i < start + count; i++)
        {
            _erasePathSlice.Add(buf[i]);
        }

        return _erasePathSlice;
    }

    /// <summary>
    /// Flush any not-yet-processed tail of the eraser throttle for this id (e.g. before contact Up).
    /// </summary>
    private void FlushEraserThrottleForStylus(int stylusId)
    {
        // Without a buffer there is nothing pending. Otherwise the tail is erased with the
        // contact's cached shape, or with the default disc if none is cached, and the buffer
        // entries are removed.
        if (!_eraserThrottleBufferByStylusId.TryGetValue(stylusId, out var all))
        {
            return;
        }

        int appliedEta = _eraserThrottleAppliedByStylusId.TryGetValue(stylusId, out int a) ? a : 0;
        int remain = all.Count - appliedEta;
        if (remain > 0)
        {
            var slice = RefillErasePathSliceFromRange(all, appliedEta, remain);
            if (_eraserLastSampleSpecByStylusId.TryGetValue(stylusId, out var spec))
            {
                switch (spec.Shape)
                {
                    case EraserShape.ContactCircle:
                    {
                        double dc = spec.CircleDiameter;
                        var circTip = new EllipseStylusShape(dc, dc);
                        EraseStrokesAlongPath(slice, circTip, dc * 0.5);
                        break;
                    }

                    case EraserShape.Rectangle:
                    {
                        double coarse = EraserCoarseRadiusForRectangle(spec.Width, spec.Height);
                        var rectTip = new RectangleStylusShape(spec.Width, spec.Height, spec.RotationDegrees);
                        EraseStrokesAlongPath(slice, rectTip, coarse);
                        break;
                    }

                    default:
                        EraseStrokesAlongPath(slice);
                        break;
                }
            }
            else
            {
                EraseStrokesAlongPath(slice);
            }
        }

        _eraserThrottleBufferByStylusId.Remove(stylusId);
        _eraserThrottleAppliedByStylusId.Remove(stylusId);
    }

    /// <summary>
    /// Mouse tails always use the default disc. The list is kept for reuse, and only its contents
    /// are cleared.
    /// </summary>
    private void FlushEraserThrottleMouse()
    {
        if (_eraserThrottleBufferMouse is null)
        {
            return;
        }

        int appliedEta = _eraserThrottleAppliedMouse;
        int remain = _eraserThrottleBufferMouse.Count - appliedEta;
        if (remain > 0)
        {
            var slice = RefillErasePathSliceFromRange(_eraserThrottleBufferMouse, appliedEta, remain);
            EraseStrokesAlongPath(slice);
        }

        _eraserThrottleBufferMouse.Clear();
        _eraserThrottleAppliedMouse = 0;
    }

    /// <summary>
    /// Flushes every live eraser but does not remove any id; callers reset the sets separately.
    /// </summary>
    private void FlushAllPendingEraserThrottle()
    {
        foreach (int id in _eraserStylusIds)
        {
            FlushEraserThrottleForStylus(id);
        }

        if (_eraserMouse)
        {
            FlushEraserThrottleMouse();
        }
    }

    private void ClearEraserThrottleStateAll()
    {
        _eraserThrottleBufferByStylusId.Clear();
        _eraserThrottleAppliedByStylusId.Clear();
        _eraserThrottleBufferMouse?.Clear();
        _eraserThrottleAppliedMouse = 0;
    }

    /// <param name="stylusEvent">When non-null and the contact is touch, refresh the shape cache.</param>
    private void EraseStylusEraserSample(int stylusId, double x, double y, StylusEventArgs? stylusEvent)
    {
        // Touch events refresh the shape from their packet. Events without a touch device, and
        // host-fed samples, reuse the cached shape only while RotateObjectEraserEnabled is on;
        // otherwise the default disc applies.
        EraserSampleSpec spec = default;
        if (stylusEvent is not null && stylusEvent.StylusDevice?.TabletDevice?.Type == TabletDeviceType.Touch)
        {
            if (TryResolveTouchEraserSpec(stylusEvent, stylusId, out spec))
            {
                _eraserLastSampleSpecByStylusId[stylusId] = spec;
            }
        }
        else if (RotateObjectEraserEnabled &&
                 _eraserLastSampleSpecByStylusId.TryGetValue(stylusId, out var cachedSpec) &&
                 cachedSpec.Shape != EraserShape.None)
        {
            spec = cachedSpec;
        }

        var last = new Point(x, y);
        // The sub-sampling step follows the shape's size: the half-diameter for circles and the
        // coarse radius for rectangles.
        double step;
        switch (spec.Shape)
        {
            case EraserShape.ContactCircle:
                step = InkStrokeEraserUtil.PathStepFromEraserRadius(spec.CircleDiameter * 0.5);
                break;
            case EraserShape.Rectangle:
                step = InkStrokeEraserUtil.PathStepFromEraserRadius(
                    EraserCoarseRadiusForRectangle(spec.Width, spec.Height));
                break;
            default:
                step = EraserPathStepPx;
                break;
        }

        List<Point> sub;
        // A first sample for a contact yields one point; later samples bridge from the previous
        // point at the chosen step, so fast moves leave no gaps.
        if (_eraserLastSampleByStylusId.TryGetValue(stylusId, out var prevPos))
        {
            sub = InkStrokeEraserUtil.BuildCenterPath(prevPos, last, step);
        }
        else
        {
            sub = new List<Point> { last };
        }

        _eraserLastSampleByStylusId[stylusId] = last;

        if (!_eraserThrottleBufferByStylusId.TryGetValue(stylusId, out var buffer))
        {
            buffer = new List<Point>(64);
            _eraserThrottleBufferByStylusId[stylusId] = buffer;
            _eraserThrottleAppliedByStylusId[stylusId] = 0;
        }

        InkStrokeEraserUtil.AppendEraserSegmentToBuffer(buffer, sub);
        int applied = _eraserThrottleAppliedByStylusId.TryGetValue(stylusId, out int eta) ? eta : 0;

        // Shaped erasers apply every new point at once. The default disc waits until at least 8
        // unapplied points collect, and the loop runs at most once because the whole tail is
        // applied.
        switch (spec.Shape)
        {
            case EraserShape.ContactCircle:
            {
                int n = buffer.Count - applied;
                if (n > 0)
                {
                    var circleSlice = RefillErasePathSliceFromRange(buffer, applied, n);
                    double coarseCircle = spec.CircleDiameter;
                    var circTip = new EllipseStylusShape(coarseCircle, coarseCircle);
                    EraseStrokesAlongPath(circleSlice, circTip, coarseCircle * 0.5);
                    _eraserThrottleAppliedByStylusId[stylusId] = buffer.Count;
                }

                return;
            }

            case EraserShape.Rectangle:
            {
                int n = buffer.Count - applied;
                if (n > 0)
                {
                    var rectSlice = RefillErasePathSliceFromRange(buffer, applied, n);
                    double coarseRect = EraserCoarseRadiusForRectangle(spec.Width, spec.Height);
                    var rectTip = new RectangleStylusShape(spec.Width, spec.Height, spec.RotationDegrees);
                    EraseStrokesAlongPath(rectSlice, rectTip, coarseRect);
                    _eraserThrottleAppliedByStylusId[stylusId] = buffer.Count;
                }

                return;
            }

            default:
            {
                // Example: with 0 applied and 5 buffered, nothing is erased. When the next sample
                // adds 4, giving 9, all 9 are erased and applied becomes 9.
                while (buffer.Count - applied >= 8)
                {
                    int n = buffer.Count - applied;
                    var slice = RefillErasePathSliceFromRange(buffer, applied, n);
                    EraseStrokesAlongPath(slice);
                    applied = buffer.Count;
                    _eraserThrottleAppliedByStylusId[stylusId] = applied;
                }

                return;
            }
        }
    }

    private void EraseMouseEraserSample(double x, double y)
    {
        var last = new Point(x, y);
        List<Point> sub;
        if (_eraserMouseLastSample.HasValue)
        {
            sub = InkStrokeEraserUtil.BuildCenterPath(_eraserMouseLastSample.Value, last, EraserPathStepPx);
        }
        else
        {
            sub = new List<Point> { last };
        }

        _eraserMouseLastSample = last;

        if (_eraserThrottleBufferMouse is null)
        {
            _eraserThrottleBufferMouse = new List<Point>(64);
        }

        InkStrokeEraserUtil.AppendEraserSegmentToBuffer(_eraserThrottleBufferMouse, sub);
        int applied = _eraserThrottleAppliedMouse;
        // Same 8-point throttle as the default stylus disc; any remainder is applied by
        // FlushEraserThrottleMouse on mouse up.
        while (_eraserThrottleBufferMouse.Count - applied >= 8)
        {
            int n = _eraserThrottleBufferMouse.Count - applied;
            var slice = RefillErasePathSliceFromRange(_eraserThrottleBufferMouse, applied, n);
            EraseStrokesAlongPath(slice);
            applied = _eraserThrottleBufferMouse.Count;
            _eraserThrottleAppliedMouse = applied;
        }
    }

    /// <summary>
    /// The default tip is a circle of diameter 2 × _eraserRadius, with the radius itself as the
    /// coarse cap. Radius 52 gives a 104-DIP circle and a 52-DIP cap.
    /// </summary>
    private void EraseStrokesAlongPath(IReadOnlyList<Point> path)
        => EraseStrokesAlongPath(path,
            new EllipseStylusShape(_eraserRadius * 2, _eraserRadius * 2),
            _eraserRadius);

    /// <summary>
    /// Returns early on an empty path or an empty canvas, so a session begins only once something
    /// could be erased.
    /// </summary>
    private void EraseStrokesAlongPath(IReadOnlyList<Point> path, StylusShape eraserTip, double coarseRadiusPx)
    {
        if (path is null || path.Count == 0)
        {
            return;
        }

        if (_canvas.Strokes is null || _canvas.Strokes.Count == 0)
        {
            return;
        }

        // Strokes of active dry-ink sessions are detached from Strokes during the erase and
        // re-added afterwards so the erase cannot touch them.
        List<Stroke>? detachedForErase = null;
        // Live dry-ink strokes are removed from Strokes for the duration of the erase, so they are
        // also missing from the baseline and start set taken below.
        if (_dryInkStroke.HasActiveSessions)
        {
            var activeCurrents = _dryInkStroke.CollectActiveStrokesForEraseShield();
            if (activeCurrents.Count > 0)
            {
                detachedForErase = new List<Stroke>(activeCurrents.Count);
                foreach (var cur in activeCurrents)
                {
                    if (_canvas.Strokes.Remove(cur))
                    {
                        detachedForErase.Add(cur);
                    }
                }
            }
        }

        try
        {
            // Created on the session's first effective tick, and kept until commit.
            if (_sessionStartStrokeRefs is null)
            {
                _sessionStartStrokeRefs = new HashSet<Stroke>(_canvas.Strokes);
            }

            if (_eraserUndoBaseline is null && _onEraserUndoSessionCommitted is not null)
            {
                _eraserUndoBaseline = SnapshotStrokeList(_canvas.Strokes);
            }

            var newSegments = _newSegmentsBuf;
            newSegments.Clear();
            if (InkStrokeEraserUtil.EraseAlongPath(
                    _canvas.Strokes, path, eraserTip, coarseRadiusPx, newSegments,
                    PreserveStrokeOnErase))
            {
                // Pieces created by erasing are recorded as split candidates for commit.
                _eraserUndoHadEffect = true;

                if (newSegments.Count > 0)
                {
                    _sessionSplitCandidates ??= new HashSet<Stroke>();
                    for (int i = 0; i < newSegments.Count; i++)
                    {
                        _sessionSplitCandidates.Add(newSegments[i]);
                    }
                }
            }

            newSegments.Clear();
        }
        finally
        {
            // The finally block puts shielded strokes back even if erasing throws; their order
            // within Strokes may change.
            if (detachedForErase is not null)
            {
                foreach (var cur in detachedForErase)
                {
                    _canvas.Strokes.Add(cur);
                }
            }
        }

        // Lets the controller reconcile its live sessions after Strokes changed around them.
        _dryInkStroke.SyncActiveDrawingAfterErase();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so public calls made from the handlers or callbacks below do
        // nothing.
        _disposed = true;
        UnregisterArbiterInkDispatchHooksIfNeeded();
        UnhookMouseHybridGuardWindow();
        // Pending erase tails and mouse ink are committed before handlers are removed and state is
        // reset.
        FlushAllPendingEraserThrottle();
        FinalizeMouseHybridInkSessionIfNeeded();

        if (_subscribeCanvasStylusEvents)
        {
            _canvas.PreviewStylusDown -= OnPreviewStylusDown;
            _canvas.PreviewStylusMove -= OnPreviewStylusMove;
            _canvas.PreviewStylusUp -= OnPreviewStylusUp;

            _canvas.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            _canvas.PreviewMouseMove -= OnPreviewMouseMove;
            _canvas.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
            _canvas.LostMouseCapture -= OnLostMouseCapture;

            if (!UsesArbiterInkDispatchForThisCanvas)
            {
                _canvas.PreviewTouchDown -= OnPreviewTouchDownForMouseHybridGuard;
                _canvas.PreviewTouchUp -= OnPreviewTouchUpForMouseHybridGuard;
            }
        }

        _dryInkStroke.Dispose();

        ResetAllTransientEraserState();
        ReleaseStylusAndMouseCaptureToOurSurfacesOnly();
        try
        {
            _canvas.Focusable = _canvasOriginalFocusable;
            _canvas.EditingMode = _canvasOriginalEditingMode;
            _canvas.UseCustomCursor = _canvasOriginalUseCustomCursor;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[InkCanvasStrokeAdapter] restore canvas properties on Dispose threw: {ex.Message}");
        }

        // Callbacks and events are nulled so the adapter no longer calls into, or keeps references
        // to, host objects after disposal.
        RequestAbortTransientWetInk = null;
        HasActiveWetInkDrawing = null;
        BoardPhysicalSizeMmProvider = null;
        PenFlyoutFingerSelectEnterRequested = null;
        PenFlyoutFingerSelectTransientHandleStylusUp = null;
        PenFlyoutFingerSelectTransientDismissOnPenDownOutside = null;
        PenFlyoutFingerPageTurnRequested = null;

        LaserPointerSample = null;
        EraserPreviewChanged = null;
        EraserPreviewEnded = null;
        PreviewStylusDown = null;
        PreviewStylusMove = null;
        PreviewStylusUp = null;
    }
}
