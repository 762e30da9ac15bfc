/*
 * Runs a radial toolbar on a host canvas: a draggable core button plus round proxy petals whose
 * clicks are re-raised on real toolbar buttons, or on caller-given buttons in floating mode, where
 * no core is built and the core moves through caller delegates. Attach or AttachFloatingAnnotation
 * must run first. Petals sit on a flattened spiral spaced by arc length and scaled by host size
 * and DPI, and the anchor shifts so the open ring fits the margins. Core mouse, touch and stylus
 * input share one tracking state fed by core, host and window handlers; past 8 dip a press drags,
 * otherwise release toggles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalmeFen.DesktopAnnotation;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen;

/// <summary>
/// <para>설계 메모 (xsboard-desktop-annotation / 툴바 bloom / 입력 분리)</para>
/// <para>• <b>오버레이 소유</b>: 코어(레이포인터 달)와 8개 bloom 펫은 <see cref="BloomOverlayCanvas"/> 최상위 캔버스에 직접 둔다.</para>
/// <para>• <b>HitTest</b>: <see cref="IToolbarTouchHitTestTargetSource"/>에서 펫이 보일 때만 타겟에 넣어 펜/터치 선점을 막는다.</para>
/// <para>• <b>원형 재배치</b>: 펼침·접힘·리사이즈 시 동심 원 배치를 <b>같은 캔버스 프레임</b>에서 계산한다(라우팅과 분리되지 않음).</para>
/// <para>• <b>등장 시스템</b>: 펼침 오버레이 경로는 펫 버튼에 <see cref="ToolbarMouseOnlyHover.SetIsRealMouseHover"/>를 쓰지 않는다(의도적 등장 제외).</para>
/// </summary>
public partial class ToolbarBloomOverlay : UserControl
{
    /// <summary>
    /// Duration of the core slide that goes with expand and collapse when the fitted anchor differs
    /// from the resting anchor. Floating mode passes the same value to AnimateFloatingCoreNudge.
    /// </summary>
    private const int AnimMs = 220;
    /// <summary>
    /// Length of one petal's move, scale and fade. The stagger adds a per-index delay, so with 7
    /// petals expanding, the last one starts at 6 × 16 = 96 ms and settles at 96 + 260 = 356 ms.
    /// </summary>
    private const int PetalAnimMs = 260;
    /// <summary>
    /// Core fade-in length. AnimateCoreHide reuses it for the reverse, shrinking the core from 1
    /// back down to CoreAppearStartScale.
    /// </summary>
    private const int CoreAppearMs = 240;
    /// <summary>
    /// Total length of the absorb pulse played after a main-mode collapse that has no completion
    /// callback. The peak keyframe sits at 110 ms inside it.
    /// </summary>
    private const int CorePulseMs = 180;
    private const int CoreSlideMs = 220;
    /// <summary>펼칠 때 펫이 순서대로 등장(가까운 곳부터 바깥쪽).</summary>
    private const int PetalExpandStaggerMs = 16;
    /// <summary>접을 때 펫이 동시에 가운데로 흡수.</summary>
    private const int PetalCollapseStaggerMs = 12;
    /// <summary>
    /// Core diameter in dip. EdgeMargin (28) is half of it, so core Canvas.Left/Top are written as
    /// the anchor center minus 28 and read back by adding 28.
    /// </summary>
    private const double CoreSize = 56d;
    /// <summary>
    /// Petal diameter. The literal 23 used when placing petals is half of it, and it turns a spiral
    /// center point into the petal's top-left corner.
    /// </summary>
    private const double PetalSize = 46d;
    /// <summary>
    /// Petals grow from this scale to 1 while fading in. On collapse they shrink back to it while
    /// fading out.
    /// </summary>
    private const double PetalMotionScale = 0.26;
    /// <summary>
    /// The core starts its appear animation at this scale, and AnimateCoreHide shrinks it back to
    /// the same value.
    /// </summary>
    private const double CoreAppearStartScale = 0.52;
    /// <summary>
    /// Peak scale of the absorb pulse, reached 110 ms into CorePulseMs.
    /// </summary>
    private const double CoreAbsorbPulseScale = 1.14;
    /// <summary>
    /// Used both as the core half-size offset and as the inset of the fit bounds in
    /// ComputePetalFitShift and ClampAnchorPoint.
    /// </summary>
    private const double EdgeMargin = 28d;
    /// <summary>
    /// The default anchor sits at the horizontal center, this many dip above the bottom. A
    /// 1920×1080 host gives (960, 960).
    /// </summary>
    private const double DefaultAnchorBottomInsetDip = 120d;
    /// <summary>
    /// Per-axis dip threshold. A move of (8, 8) from the press point stays a click, while (9, 0)
    /// starts a drag and suppresses the toggle.
    /// </summary>
    private const double DragClickThreshold = 8d;
    /// <summary>
    /// Z-order on the host canvas: petals use 300 and the core uses 301. The core therefore draws
    /// and hit-tests above any petal it overlaps.
    /// </summary>
    private const int BloomElementZIndex = 300;
    private const int BloomCoreZIndex = 301;
    /// <summary>
    /// The spiral angle is 228° + s × 178°. On the canvas y grows downward, so s = 0 points
    /// up-left. s = 1 lands at 406°, which is 46°, pointing down-right.
    /// </summary>
    private const double PetalSpiralStartDeg = 228d;
    private const double PetalSpiralSweepDeg = 178d;
    /// <summary>
    /// Radius at s ≤ 0 and at s = 1 before layout scaling. SpiralRadiusAt blends between these two
    /// values.
    /// </summary>
    private const double PetalSpiralRadiusNear = 58d;
    private const double PetalSpiralRadiusFar = 118d;
    /// <summary>큰 화면에서 지수가 속도를 올려 먼 펫 간격이 벌어지도록 한다.</summary>
    private const double PetalSpiralCentrifugalPower = 1.22;
    /// <summary>중간 구간만 살짝 볼록해지게 하되, 마지막 펫은 기존 경로 끝점을 유지한다.</summary>
    private const double PetalSpiralTopBulge = 0.14;
    /// <summary>펫 같은 작은 기능성 UI는 화면 크기에 완전 비례하지 않도록 완만하게 확장한다.</summary>
    private const double PetalSpiralScreenScale = 0.00112;
    /// <summary>Windows 100% 기준에서 pixel gap/edge gap 비율을 맞추기 위한 배율(최대 +~20%).</summary>
    private const double PetalSpiralDpiSpacingStrength = 0.30;
    /// <summary>
    /// Upper bound on the combined screen and DPI scale; for example 1.14 × 1.30 = 1.482 is capped
    /// to 1.48.
    /// </summary>
    private const double PetalSpiralLayoutScaleMax = 1.48;
    /// <summary>
    /// Only the y offset of each spiral point is multiplied by this, which flattens the ring
    /// vertically.
    /// </summary>
    private const double PetalVerticalSquash = 0.88;
    /// <summary>
    /// Starting parameter before the minimum-radius check. SpiralRadiusAt treats negative s as 0
    /// for the radius, but the angle still moves to 228° − 0.26 × 178° ≈ 181.7°.
    /// </summary>
    private const double PetalSpiralPathStart = -0.26;
    /// <summary>
    /// First candidate path end. ResolveSpiralPathEnd raises it in 0.04 steps up to
    /// PetalSpiralPathEndMax when the petals do not fit.
    /// </summary>
    private const double PetalSpiralPathEnd = 1.0;
    /// <summary>작은 화면에서는 하나의 나선 끝을 연장해 인접 40dip 펫 4개를 같은 경로에 나란히 유지한다.</summary>
    private const double PetalSpiralPathEndMax = 1.28;
    private const double PetalEdgeGap = 4d;
    /// <summary>
    /// Number of straight segments used to approximate the arc length between two spiral
    /// parameters.
    /// </summary>
    private const int PetalSpiralArcSamples = 40;
    private const double CoreIconFontSize = 26d;
    private const double PetalIconFontSize = 22d;
    /// <summary>
    /// ARGB chrome fill for unselected petals. CreateToolbarDefaultFillBrush wraps it in a new
    /// brush on each call.
    /// </summary>
    private static readonly Color ToolbarDefaultChromeColor = Color.FromArgb(0xc0, 0xf2, 0xf2, 0xf2);
    /// <summary>
    /// Fill for the core and for selected select, pen or eraser petals.
    /// </summary>
    private static readonly Color ToolbarSelectedChromeColor = Color.FromArgb(0xff, 0x7a, 0xb8, 0x8a);
    /// <summary>
    /// Shared foreground for the core icon and all petal icons.
    /// </summary>
    private static readonly SolidColorBrush ToolbarIconForeground = new SolidColorBrush(Colors.Black);

    /// <summary>
    /// Resolved from resources on the first CreatePetalButton call and reused for all later petals.
    /// </summary>
    private Style? _bloomPetalButtonStyle;

    /// <summary>
    /// Main-mode core button. It stays null when the first build happens in floating mode, and
    /// several paths test it to choose between main and floating behaviour.
    /// </summary>
    private Button? _coreButton;
    /// <summary>
    /// Icon inside the core. UpdateCorePresentation switches it to match the selected tool.
    /// </summary>
    private FluentIcon? _coreIconBlock;
    /// <summary>
    /// Main-mode toolbar whose buttons the petals forward to. It is set to null by
    /// AttachFloatingAnnotation.
    /// </summary>
    private BottomToolbarControl? _toolbar;
    /// <summary>
    /// Canvas that owns the core and petals as direct children and provides the layout size.
    /// </summary>
    private BloomOverlayCanvas? _hostCanvas;
    /// <summary>
    /// True from Show or AttachFloatingAnnotation until Hide finishes. Most public entry points do
    /// nothing while it is false.
    /// </summary>
    private bool _sessionActive;
    /// <summary>
    /// Logical expansion state. It flips at the start of an expand or collapse, before any
    /// animation finishes.
    /// </summary>
    private bool _petalsExpanded;
    /// <summary>
    /// Set while an expand or collapse animation runs, so size-change relayouts do not snap petals
    /// in the middle of their motion.
    /// </summary>
    private bool _petalLayoutBusy;
    /// <summary>
    /// Remembers the current suppression so ArePetalsPointerSuppressed can report it.
    /// </summary>
    private bool _petalPointerInteractionSuppressed;
    /// <summary>
    /// Petal proxies in spiral order, with index 0 nearest the core. Collapse staggers them in
    /// reverse index order.
    /// </summary>
    private readonly List<Button> _petalButtons = new();

    /// <summary>펼친 오버레이 펫 프록시 → 실제 <see cref="BottomToolbarControl"/> 기능 버튼.</summary>
    private readonly Dictionary<Button, Button> _petalTargetByButton = new();

    /// <summary>
    /// Board color used to tint the face shadows. UpdateForBoardBackground replaces it.
    /// </summary>
    private Color _boardBackgroundColor = Color.FromRgb(0x1B, 0x3A, 0x2D);
    private bool _coreInputWired;
    /// <summary>
    /// Set once a tracked press moves past the threshold. ClearCorePointerState clears it.
    /// </summary>
    private bool _coreDragging;
    /// <summary>
    /// Set together with dragging so that the release does not toggle. OnCoreButtonClick clears it
    /// when it swallows the Click that follows a drag.
    /// </summary>
    private bool _suppressCoreClick;
    /// <summary>
    /// Center of the core in host-canvas coordinates. During expansion it may hold a fitted
    /// position, while _restingAnchorCenter keeps the collapsed spot.
    /// </summary>
    private Point _anchorCenter;
    /// <summary>
    /// Pointer and anchor positions at press time. ApplyCoreDrag adds the pointer delta to the
    /// stored anchor instead of adding up the deltas of each move.
    /// </summary>
    private Point _dragPointerStart;
    private Point _dragAnchorStart;
    /// <summary>
    /// Device objects kept so the active touch or stylus contact can be captured and later
    /// released.
    /// </summary>
    private TouchDevice? _dragTouchDevice;
    private StylusDevice? _dragStylusDevice;
    /// <summary>
    /// Ids of the touch and stylus contacts that own the gesture; events with other ids are
    /// ignored. A finger seen as a touch-tablet stylus is stored as a touch id.
    /// </summary>
    private int? _coreActiveTouchId;
    private int? _coreActiveStylusId;
    /// <summary>
    /// True when the current core gesture came from a real mouse press.
    /// </summary>
    private bool _coreActiveMouse;
    /// <summary>
    /// True between a press on the core and its release or abandonment. Every forwarding helper
    /// checks it before acting.
    /// </summary>
    private bool _corePointerTracking;
    /// <summary>
    /// Allows one toggle per gesture even if both the pointer-up path and the Button Click reach
    /// HandleCoreToggleClick. Each new press resets it.
    /// </summary>
    private bool _coreToggleConsumedThisGesture;
    /// <summary>
    /// False until an anchor is set, so the first Show uses the bottom-center default instead of
    /// (0, 0).
    /// </summary>
    private bool _hasSavedAnchorCenter;
    /// <summary>
    /// Callback and animate flag stored when the core could not be laid out yet.
    /// TryCompletePendingCoreAppear replays them on the next size change.
    /// </summary>
    private Action? _pendingCoreAppearComplete;
    private bool _pendingCoreAppearAnimate;
    /// <summary>
    /// Set by AttachFloatingAnnotation and cleared by Attach. It switches the petal specs,
    /// selection rules, anchor source and core movement over to the floating delegates.
    /// </summary>
    private bool _floatingAnnotationMode;
    /// <summary>
    /// Supplies the core center in host coordinates while floating. SyncFloatingAnchor and
    /// TryGetCoreVisualCenter read it.
    /// </summary>
    private Func<Point>? _floatingResolveAnchorInHost;
    private (Button toolbarButton, string icon)[]? _floatingPetalSpecs;
    private readonly HashSet<Button> _floatingSelectableTargets = new();
    /// <summary>
    /// Incremented on every expand, collapse and immediate floating hide. Each petal animation
    /// captures the value at its start and ignores its own completion if the value has changed
    /// since.
    /// </summary>
    private int _petalMotionGeneration;
    /// <summary>
    /// Collapsed (resting) core center. Expansion fits from it and collapse returns to it. It is
    /// updated when expansion is prepared, during drags and on absorb.
    /// </summary>
    private Point _restingAnchorCenter;
    private bool _hasRestingAnchorCenter;
    /// <summary>
    /// Whether the current expansion moved the anchor by more than 0.5 dip, and by which vector.
    /// </summary>
    private bool _expandAnchorAdjusted;
    private Vector _expandNudgeApplied;
    /// <summary>
    /// Incremented to cancel in-flight core slides. SettleOnTarget snaps the core and calls back
    /// only if its captured value still matches.
    /// </summary>
    private int _coreSlideGeneration;
    private const string ToolbarToggleSelectedTag = "ToolbarSelected";
    /// <summary>
    /// Screen-capture suspension flag and the expansion state to restore afterwards.
    /// </summary>
    private bool _suspendedForScreenCapture;
    private bool _petalsExpandedBeforeScreenCapture;
    /// <summary>
    /// Guards the host-canvas preview handlers so they are added only once.
    /// </summary>
    private bool _coreHostMoveWired;
    /// <summary>플로팅: 코어가 0° 대신 1번째 나선점에서 시작(코어·첫 펫 겹침 방지).</summary>
    private const int FloatingAnnotationSpiralStartOffset = 1;

    /// <summary>
    /// Only loads the XAML. Petals and the core are built later, by Attach or
    /// AttachFloatingAnnotation, once a host canvas is known.
    /// </summary>
    public ToolbarBloomOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Logical petal state: true from the start of an expand until a collapse begins.
    /// </summary>
    public bool IsPetalsExpanded => _petalsExpanded;

    /// <summary>
    /// Raised in floating mode after a non-animated layout while expanded, and when an animated
    /// expand finishes.
    /// </summary>
    public event Action? FloatingPetalsLayoutChanged;

    /// <summary>펼침 시 마지막 화살표(첫 펫) 옆 확보를 위해 코어를 접힌 위치에서 살짝 밀기 (적용/복원/애니메이트).</summary>
    public Action<double, double>? ApplyFloatingCoreNudge { get; set; }
    /// <summary>
    /// Invoked to undo any applied nudge before the floating anchor is re-read, and when a fit
    /// needs no nudge.
    /// </summary>
    public Action? RestoreFloatingCoreNudge { get; set; }
    /// <summary>
    /// Invoked just before the floating anchor is re-read, when a drag starts or
    /// AbsorbFloatingAnchorAsResting runs. The position read right after it becomes the new resting
    /// center.
    /// </summary>
    public Action? CommitFloatingCoreNudge { get; set; }
    /// <summary><see cref="IAnnotationOverlayModeBridge.AnimateCoreOffset"/> 응답에 쓰이는 델리게이트</summary>
    public Action<double, double, int, Action?>? AnimateFloatingCoreNudge { get; set; }

    /// <summary>
    /// Reports the bloom session, not petal expansion; IsPetalsExpanded reports expansion.
    /// </summary>
    public bool IsExpanded => _sessionActive;

    /// <summary>펜/지우개 플라이아웃이 열려 있으면 닫고, 열려 있지 않으면 false(코어 토글만 진행).</summary>
    public Func<bool>? TryDismissPenOrEraserFlyoutOnCoreClick { get; set; }

    /// <summary>코어(레이포인터 달)가 오버레이 캔버스에서 차지하는 사각형 — 펜 스트로크 게이트·검증용.</summary>
    public bool TryGetCoreBoundsInVisual(Visual relativeTo, out Rect bounds)
    {
        // Fails when no session is active, when there is no core (floating mode), or when the core
        // is nearly transparent, so a fading core no longer counts. The bounds use the transformed
        // top-left plus the laid-out size, falling back to CoreSize before the first measure. Any
        // exception from the transform yields false.
        bounds = Rect.Empty;
        if (!_sessionActive || _coreButton == null)
        {
            return false;
        }

        if (_coreButton.Visibility != Visibility.Visible || _coreButton.Opacity <= 0.01)
        {
            return false;
        }

        try
        {
            var topLeft = _coreButton.TransformToVisual(relativeTo).Transform(new Point(0, 0));
            var width = _coreButton.ActualWidth > 0 ? _coreButton.ActualWidth : CoreSize;
            var height = _coreButton.ActualHeight > 0 ? _coreButton.ActualHeight : CoreSize;
            bounds = new Rect(topLeft.X, topLeft.Y, width, height);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Converts through the window that contains the host canvas. Returns false when there is no
    /// canvas or the canvas is not in a window.
    /// </summary>
    internal bool IsPointOnCoreInWindow(Point posInWindow)
    {
        if (_hostCanvas == null)
        {
            return false;
        }

        var window = Window.GetWindow(_hostCanvas);
        if (window == null)
        {
            return false;
        }

        return TryGetCoreBoundsInVisual(window, out var bounds) && bounds.Contains(posInWindow);
    }

    /// <summary>펼친 펫(노드 한 개)의 히트 프록시 — 펜/터치가 프록시만 눌러도 실제 펫 <see cref="Button"/>을 건드리게 한다.</summary>
    public bool TryGetVisiblePetalProxy(Button toolbarTarget, out Button petalProxy)
    {
        // Linear reverse lookup over the proxy map. The first visible proxy whose target is the
        // given toolbar button wins; a proxy with opacity 0.01 or less counts as hidden.
        petalProxy = null!;
        if (toolbarTarget == null || !_sessionActive)
        {
            return false;
        }

        foreach (var kv in _petalTargetByButton)
        {
            if (!ReferenceEquals(kv.Value, toolbarTarget))
            {
                continue;
            }

            var proxy = kv.Key;
            if (proxy.Visibility != Visibility.Visible || proxy.Opacity <= 0.01)
            {
                continue;
            }

            petalProxy = proxy;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Switches to main-toolbar mode and clears all floating state. Petals and the core are built
    /// only when the petal list is empty; later calls reuse them. Each call adds a SizeChanged
    /// handler that relays out only while a session is active and no animation runs.
    /// </summary>
    public void Attach(BottomToolbarControl toolbar, BloomOverlayCanvas bloomHost)
    {
        _floatingAnnotationMode = false;
        _floatingResolveAnchorInHost = null;
        _floatingPetalSpecs = null;
        _floatingSelectableTargets.Clear();
        _toolbar = toolbar;
        _hostCanvas = bloomHost;
        if (_petalButtons.Count == 0)
        {
            BuildPetals();
        }

        bloomHost.SizeChanged += (_, _) =>
        {
            if (!_sessionActive)
            {
                return;
            }

            if (_petalLayoutBusy)
            {
                return;
            }

            // The anchor is first kept inside the new bounds. If a core appear was deferred for
            // lack of size, replaying it replaces the normal relayout.
            ClampAnchorToBounds();
            if (TryCompletePendingCoreAppear())
            {
                return;
            }

            // Expanded: refit from the resting anchor and place the petals instantly. Collapsed:
            // only the core is repositioned.
            if (_petalsExpanded)
            {
                PrepareExpandedPetalAnchor(instant: true);
                LayoutPetals(animate: false);
            }
            else
            {
                LayoutCoreOnly(animate: false);
            }
        };
    }

    /// <summary>
    /// Switches to floating mode. No core button is built, the anchor comes from the resolver, and
    /// the session becomes active at once with petals collapsed. The selectable targets decide
    /// which petals show the selected fill.
    /// </summary>
    public void AttachFloatingAnnotation(
        BloomOverlayCanvas bloomHost,
        Func<Point> resolveAnchorCenterInHost,
        (Button toolbarButton, string icon)[] petals,
        IEnumerable<Button> selectableTargets)
    {
        _floatingAnnotationMode = true;
        _floatingResolveAnchorInHost = resolveAnchorCenterInHost;
        _floatingPetalSpecs = petals;
        _floatingSelectableTargets.Clear();
        foreach (var b in selectableTargets)
        {
            _floatingSelectableTargets.Add(b);
        }

        _toolbar = null;
        _hostCanvas = bloomHost;
        _sessionActive = true;
        _petalsExpanded = false;

        // Only an empty petal list triggers BuildPetals, which then reads the floating specs set
        // above.
        if (_petalButtons.Count == 0)
        {
            BuildPetals();
        }

        // Floating resize handler. It relays out only an expanded ring that is not animating.
        bloomHost.SizeChanged += (_, _) => RelayoutFloatingPetalsIfExpanded();
        DesktopAnnotationInputDebug.LogBloom(
            $"AttachFloatingAnnotation petals={_petalButtons.Count} " +
            $"host={bloomHost.ActualWidth:F0}x{bloomHost.ActualHeight:F0} sessionActive={_sessionActive}");
    }

    /// <summary>
    /// Pulls the current core center from the floating resolver and marks the anchor as set. It
    /// does nothing outside floating mode.
    /// </summary>
    public void SyncFloatingAnchor()
    {
        if (!_floatingAnnotationMode || _floatingResolveAnchorInHost == null)
        {
            return;
        }

        _anchorCenter = _floatingResolveAnchorInHost();
        _hasSavedAnchorCenter = true;
    }

    /// <summary>
    /// Uses the same path as main-mode expansion. ExpandPetalsOnEnter skips the IsBloomExpanded
    /// check in floating mode.
    /// </summary>
    public void ExpandFloatingPetals(bool animate = true)
    {
        ExpandPetalsOnEnter(animate);
    }

    /// <summary>
    /// Outside floating mode the callback runs at once and nothing else changes.
    /// </summary>
    public void CollapseFloatingPetals(bool animate = true, Action? onComplete = null)
    {
        if (!_floatingAnnotationMode)
        {
            onComplete?.Invoke();
            return;
        }

        DesktopAnnotationInputDebug.LogBloom(
            $"CollapseFloatingPetals animate={animate} petalsExpanded={_petalsExpanded} layoutBusy={_petalLayoutBusy}");
        LogFloatingVisualState("CollapseBefore");

        // Non-animated collapse: the flags are cleared first, so later relayout calls see a
        // collapsed, idle state, and then the petals are hidden at once.
        if (!animate)
        {
            _petalsExpanded = false;
            _petalLayoutBusy = false;
            CollapsePetalsImmediate();
            onComplete?.Invoke();
            return;
        }

        CollapsePetalsAnimated(onComplete);
    }

    /// <summary>
    /// Debug dump of the host and of each petal. The parent tag shows whether a petal is still a
    /// child of the host canvas; unset positions print as -1.
    /// </summary>
    internal void LogFloatingVisualState(string tag)
    {
        if (!_floatingAnnotationMode)
        {
            return;
        }

        DesktopAnnotationInputDebug.LogBloom(
            $"BloomVisual[{tag}] session={_sessionActive} petalsExpanded={_petalsExpanded} " +
            $"layoutBusy={_petalLayoutBusy} anchor={DesktopAnnotationInputDebug.Pt(_anchorCenter)} " +
            $"host={DescribeBloomHostCanvas()}");

        for (var i = 0; i < _petalButtons.Count; i++)
        {
            var petal = _petalButtons[i];
            _petalTargetByButton.TryGetValue(petal, out var target);
            var parentTag = ReferenceEquals(petal.Parent, _hostCanvas)
                ? "onHost"
                : petal.Parent == null
                    ? "orphan"
                    : $"parent={petal.Parent.GetType().Name}";
            var left = Canvas.GetLeft(petal);
            var top = Canvas.GetTop(petal);
            if (double.IsNaN(left))
            {
                left = -1;
            }

            if (double.IsNaN(top))
            {
                top = -1;
            }

            DesktopAnnotationInputDebug.LogBloom(
                $"BloomVisual[{tag}] petal[{i}] tgt={DesktopAnnotationInputDebug.Btn(target)} {parentTag} " +
                $"vis={petal.Visibility} op={petal.Opacity:F2} hit={petal.IsHitTestVisible} " +
                $"pos=({left:F0},{top:F0}) sz={petal.ActualWidth:F0}x{petal.ActualHeight:F0} " +
                $"z={Panel.GetZIndex(petal)} bg={DescribeBloomBrush(petal.Background)}");
        }
    }

    private string DescribeBloomHostCanvas()
    {
        if (_hostCanvas == null)
        {
            return "(null)";
        }

        return $"{_hostCanvas.GetType().Name}:{_hostCanvas.Name} " +
               $"vis={_hostCanvas.Visibility} op={_hostCanvas.Opacity:F2} hit={_hostCanvas.IsHitTestVisible} " +
               $"sz={HostWidth:F0}x{HostHeight:F0} children={_hostCanvas.Children.Count}";
    }

    /// <summary>
    /// Solid brushes print as #AARRGGBB in hex; other brush types print their type name.
    /// </summary>
    private static string DescribeBloomBrush(Brush? brush)
    {
        if (brush == null)
        {
            return "(null)";
        }

        if (brush is SolidColorBrush solid)
        {
            return $"#{solid.Color.A:X2}{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}";
        }

        return brush.GetType().Name;
    }

    /// <summary>
    /// Floating relayout: an instant refit and relayout, done only when expanded and no animation
    /// is running.
    /// </summary>
    public void RelayoutFloatingPetalsIfExpanded()
    {
        if (!_floatingAnnotationMode || !_petalsExpanded || _petalLayoutBusy)
        {
            return;
        }

        PrepareExpandedPetalAnchor(instant: true);
        LayoutPetals(animate: false);
    }
    /// <summary>
    /// Zero without a host. This makes the layout, clamp and fit methods return early.
    /// </summary>
    private double HostWidth => _hostCanvas?.ActualWidth ?? 0d;
    private double HostHeight => _hostCanvas?.ActualHeight ?? 0d;

    /// <summary>
    /// 창 폭·높이 중 짧은 변에 비례해 펫 링 크기 조절(데스크톱 어노테이션 오버레이 포함).
    /// 너비만 쓰면 낮고 긴 창에서 링이 코어를 가득 덮음; 높이만 쓰면 좁고 높은 창에서 링이 비현실적으로 커짐.
    /// </summary>
    private double ResolveBloomScreenScale()
    {
        // Short side × 0.00112, clamped to [0.86, 1.14]. A short side of 1080 gives 1.2096,
        // clamped to 1.14; 800 gives 0.896; 600 gives 0.672, clamped to 0.86.
        var shortSide = Math.Min(HostWidth, HostHeight);
        return Math.Clamp(shortSide * PetalSpiralScreenScale, 0.86d, 1.14d);
    }

    /// <summary>
    /// 실제 호스트(오버레이/메인 창) DPI 배율. 150%·200% 모니터에서 동일 Bloom 크기가
    /// 더 촘촘해 보이지 않도록 나선 간격에만 약하게 보정한다.
    /// </summary>
    private double ResolveHostDpiScale()
    {
        // Horizontal DPI scale of the host. Returns 1.0 when there is no host, when the value is
        // not positive, or when GetDpi throws.
        if (_hostCanvas == null)
        {
            return 1.0d;
        }

        try
        {
            var dpi = VisualTreeHelper.GetDpi(_hostCanvas);
            return dpi.DpiScaleX > 0d ? dpi.DpiScaleX : 1.0d;
        }
        catch
        {
            return 1.0d;
        }
    }

    /// <summary>
    /// Only above 100% DPI, and only 30% of the excess is added: 1.5 gives 1.15 and 2.0 gives 1.30.
    /// Values of 1.0 or below give 1.0.
    /// </summary>
    private static double ResolveBloomDpiSpacingFactor(double dpiScale)
    {
        if (dpiScale <= 1.0d)
        {
            return 1.0d;
        }

        return 1.0d + ((dpiScale - 1.0d) * PetalSpiralDpiSpacingStrength);
    }

    /// <summary>
    /// 폭·높이 최솟값 기반 배율 + DPI 간격 보정. 펫 링·코어 간격·고정 반경에 공통 적용.
    /// </summary>
    private double ResolveBloomSpiralLayoutScale()
    {
        // Screen scale times the DPI spacing factor, then capped. At 150% DPI, 1.14 × 1.15 ≈
        // 1.311; at 200%, 1.14 × 1.30 = 1.482, which caps to 1.48. The radii and the 50-dip
        // spacing all multiply by this.
        var baseScale = ResolveBloomScreenScale();
        var dpiScale = ResolveHostDpiScale();
        var spacingScale = baseScale * ResolveBloomDpiSpacingFactor(dpiScale);
        return Math.Min(spacingScale, PetalSpiralLayoutScaleMax);
    }

    /// <summary>
    /// Same relayout as the main SizeChanged handler, but without the busy and pending-appear
    /// checks, so it can snap petals that are still animating.
    /// </summary>
    public void RefreshLayoutForDisplayChange()
    {
        if (!_sessionActive || _hostCanvas == null)
        {
            return;
        }

        ClampAnchorToBounds();
        if (_petalsExpanded)
        {
            PrepareExpandedPetalAnchor(instant: true);
            LayoutPetals(animate: false);
        }
        else
        {
            LayoutCoreOnly(animate: false);
        }
    }

    /// <summary>코어 앵커를 캔버스 하단 중앙(사용자 이동 반영 전)으로 되돌림.</summary>
    public void ResetAnchorBottomCenter()
    {
        // Writes the bottom-center anchor without clamping. It is skipped until the host has a
        // size.
        if (HostWidth <= 0 || HostHeight <= 0)
        {
            return;
        }

        _anchorCenter = new Point(HostWidth * 0.5, HostHeight - DefaultAnchorBottomInsetDip);
        _hasSavedAnchorCenter = true;
    }

    /// <summary>
    /// The first show with no saved anchor uses bottom-center. Later shows keep the user's position
    /// and pull it back inside the current bounds.
    /// </summary>
    private void EnsureAnchorForShow()
    {
        if (HostWidth <= 0 || HostHeight <= 0)
        {
            return;
        }

        if (!_hasSavedAnchorCenter)
        {
            ResetAnchorBottomCenter();
        }
        else
        {
            ClampAnchorToBounds();
        }
    }

    /// <summary>
    /// Inverse of core placement: center = Left/Top + 28. When Left or Top is unset, that axis
    /// falls back to the current anchor, so the coordinate stays unchanged.
    /// </summary>
    private void SyncAnchorFromCoreButton()
    {
        if (_coreButton == null)
        {
            return;
        }

        var left = Canvas.GetLeft(_coreButton);
        var top = Canvas.GetTop(_coreButton);
        if (double.IsNaN(left))
        {
            left = _anchorCenter.X - EdgeMargin;
        }

        if (double.IsNaN(top))
        {
            top = _anchorCenter.Y - EdgeMargin;
        }

        _anchorCenter = new Point(left + EdgeMargin, top + EdgeMargin);
        _hasSavedAnchorCenter = true;
        ClampAnchorToBounds();
    }

    /// <summary>
    /// Main mode only. It returns when no toolbar is attached, which is the case after
    /// AttachFloatingAnnotation, or when a session is already running.
    /// </summary>
    public void Show(bool animate = true, bool expandPetalsWhenReady = false, Action? afterCoreAppear = null)
    {
        if (_toolbar == null || _hostCanvas == null || _sessionActive)
        {
            return;
        }

        _sessionActive = true;
        _petalsExpanded = false;
        EnsureAnchorForShow();
        UpdateCorePresentation();
        // The callback runs afterCoreAppear first and then the expansion. It stays null when
        // neither is requested, so LayoutCoreOnly has nothing to defer.
        var coreAppearComplete = afterCoreAppear != null || expandPetalsWhenReady
            ? (Action)(() =>
            {
                afterCoreAppear?.Invoke();
                if (expandPetalsWhenReady)
                {
                    ExpandPetalsOnEnter(animate);
                }
            })
            : null;

        LayoutCoreOnly(animate, coreAppearComplete);
    }

    /// <summary>메뉴바 '불러오기' 등으로 펼침 상태일 때 나중에 펼치기 — bloom 세션은 유지.</summary>
    public void ExpandPetalsOnEnter(bool animate = true)
    {
        // Skips when there is no session or the petals are already expanded. In main mode it also
        // skips when the toolbar reports its bloom as not expanded.
        if (!_sessionActive || _petalsExpanded)
        {
            DesktopAnnotationInputDebug.LogBloom(
                $"ExpandPetalsOnEnter SKIP session={_sessionActive} alreadyExpanded={_petalsExpanded} floating={_floatingAnnotationMode}");
            return;
        }

        if (!_floatingAnnotationMode && _toolbar is { IsBloomExpanded: false })
        {
            DesktopAnnotationInputDebug.LogBloom("ExpandPetalsOnEnter SKIP mainWindow bloom not expanded");
            return;
        }

        // The flag is set before layout, so a toggle during the animation collapses instead of
        // expanding again.
        _petalsExpanded = true;
        // Non-animated expansion snaps the core to the fitted anchor now. The animated main-mode
        // path leaves it at the resting spot and slides it in AnimatePetalsExpand.
        PrepareExpandedPetalAnchor(instant: !animate);
        DesktopAnnotationInputDebug.LogBloom(
            $"ExpandPetalsOnEnter begin animate={animate} host={HostWidth:F0}x{HostHeight:F0} petals={_petalButtons.Count} " +
            $"anchor=({_anchorCenter.X:F0},{_anchorCenter.Y:F0}) shifted={_expandAnchorAdjusted}");
        // Main mode refreshes the core icon and all chrome. Floating mode has no core icon, so
        // only the petal chrome is refreshed.
        if (!_floatingAnnotationMode)
        {
            UpdateCorePresentation();
        }
        else
        {
            ApplyAllPetalProxyChrome();
        }

        LayoutPetals(animate);
        if (_floatingAnnotationMode)
        {
            LogFloatingVisualState("ExpandPetalsOnEnterAfterLayout");
        }
    }

    /// <summary>
    /// Collapses the petals first (animated if they were expanded), restores the resting anchor,
    /// then fades the core. _sessionActive becomes false, and onComplete runs, only after that
    /// fade.
    /// </summary>
    public void Hide(Action? onComplete = null)
    {
        if (!_sessionActive)
        {
            onComplete?.Invoke();
            return;
        }

        // Takes the anchor from the core's current Canvas position, unless an expansion holds a
        // resting center to return to.
        if (!_petalsExpanded || !_hasRestingAnchorCenter)
        {
            SyncAnchorFromCoreButton();
        }

        // Drops any deferred appear callback and resets pointer state, so nothing toggles or
        // expands during the hide.
        _pendingCoreAppearComplete = null;
        _coreDragging = false;
        ClearCorePointerState();

        // Runs after the petals are gone. When there is no core button to fade, the session ends
        // immediately.
        void FinishHide()
        {
            if (_hasRestingAnchorCenter)
            {
                _anchorCenter = _restingAnchorCenter;
                _hasSavedAnchorCenter = true;
                ClampAnchorToBounds();
            }
            else
            {
                SyncAnchorFromCoreButton();
            }

            if (_coreButton != null)
            {
                AnimateCoreHide(() =>
                {
                    _sessionActive = false;
                    onComplete?.Invoke();
                });
                return;
            }

            _sessionActive = false;
            onComplete?.Invoke();
        }

        if (_petalsExpanded)
        {
            CollapsePetalsAnimated(FinishHide);
        }
        else
        {
            // Not expanded: the petals are hidden without animation and the hide continues at
            // once.
            _petalsExpanded = false;
            CollapsePetalsImmediate();
            FinishHide();
        }
    }

    /// <summary>
    /// Chooses collapse or expand from the logical flag.
    /// </summary>
    private void TogglePetalsExpanded()
    {
        if (_petalsExpanded)
        {
            CollapsePetalsAnimated();
        }
        else
        {
            ExpandPetalsAnimated();
        }
    }

    private void ExpandPetalsAnimated()
    {
        ExpandPetalsOnEnter();
    }

    /// <summary>
    /// Bumping both generations makes any running expand and core slide ignore their completions,
    /// so from here the collapse alone controls the petals.
    /// </summary>
    private void CollapsePetalsAnimated(Action? onComplete = null)
    {
        _petalsExpanded = false;
        _petalMotionGeneration++;
        _coreSlideGeneration++;
        AnimatePetalsCollapse(onComplete);
    }

    /// <summary>
    /// Hides, disables and resets every petal and stops their animations. It does not touch the
    /// core, the flags or the anchor.
    /// </summary>
    private void CollapsePetalsImmediate()
    {
        foreach (var petal in _petalButtons)
        {
            petal.Visibility = Visibility.Collapsed;
            petal.IsHitTestVisible = false;
            SetPetalVisualState(petal, opacity: 0d, scale: 1d);
            ClearPetalMotion(petal);
        }
    }

    /// <summary>코어를 끌기 시작하면 펼침을 접어 정렬 충돌을 방지 (플로팅 모드도 적용).</summary>
    private void CollapsePetalsForCoreDrag()
    {
        // The current anchor (the fitted one, if the ring was shifted) becomes the resting center,
        // so the drag starts where the core is drawn. Floating mode first commits the nudge and
        // re-reads the anchor.
        if (!_petalsExpanded)
        {
            return;
        }

        _petalsExpanded = false;
        _petalLayoutBusy = false;
        _coreSlideGeneration++;
        if (_floatingAnnotationMode)
        {
            CommitFloatingCoreNudge?.Invoke();
            SyncFloatingAnchor();
        }
        _restingAnchorCenter = _anchorCenter;
        _hasRestingAnchorCenter = true;
        _expandAnchorAdjusted = false;
        _expandNudgeApplied = default;
        CollapsePetalsImmediate();
        UpdateCorePresentation();
        if (_coreButton != null && _hostCanvas != null)
        {
            LayoutCoreOnly(animate: false);
        }
    }

    /// <summary>생성자 캐시 변경(이미지 토글 등) 후 버튼 툴팁을 현재 선택 반영.</summary>
    public void RefreshCorePresentation()
    {
        UpdateCorePresentation();
    }

    public void RefreshPetalPresentation()
    {
        ApplyAllPetalProxyChrome();
    }

    /// <summary>
    /// Only visible, non-transparent petals change hit-testability; hidden ones stay non-hittable.
    /// Turning suppression on also drops hover flags and mouse captures.
    /// </summary>
    internal void SetPetalPointerInteractionSuppressed(bool suppressed)
    {
        _petalPointerInteractionSuppressed = suppressed;
        foreach (var petal in _petalButtons)
        {
            if (petal.Visibility == Visibility.Visible && petal.Opacity > 0d)
            {
                petal.IsHitTestVisible = !suppressed;
            }
        }

        if (suppressed)
        {
            ClearPetalTransientPointerState();
        }
    }

    /// <summary>
    /// Clears the hover flag and releases any mouse capture on visible petals. Exceptions from
    /// ReleaseMouseCapture are ignored.
    /// </summary>
    internal void ClearPetalTransientPointerState()
    {
        foreach (var petal in _petalButtons)
        {
            if (petal.Visibility != Visibility.Visible || petal.Opacity <= 0d)
            {
                continue;
            }

            ToolbarMouseOnlyHover.SetIsRealMouseHover(petal, false);
            try
            {
                if (petal.IsMouseCaptured)
                {
                    petal.ReleaseMouseCapture();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    internal bool ArePetalsPointerSuppressed => _petalPointerInteractionSuppressed;

    internal bool IsCorePointerActive => _corePointerTracking;

    internal bool IsCoreToolbarButton(Button button) =>
        button != null && ReferenceEquals(button, _coreButton);

    /// <summary>
    /// Compares against both nullable ids. A null id never equals an int, so with no tracked
    /// contact the result is false.
    /// </summary>
    internal bool IsCoreDigitizerContact(int contactId)
    {
        if (contactId == _coreActiveTouchId)
        {
            return true;
        }

        return contactId == _coreActiveStylusId;
    }

    /// <summary>
    /// WPF 디지타이저 폴백 Click이 코어 펫을 부활시키는 것을 막음(단일 접촉 화살표그림).
    /// 코어(레이포인터 달) — 펜(flick) → mirror Stylus(폴백 Click 없음); 손가락/골든 데스크톱 → 터치 Click.
    /// </summary>
    internal bool ShouldSuppressToolbarFallbackClickForContact(int contactId) =>
        ShouldSuppressInkForDigitizerContact(contactId);

    /// <summary>
    /// True only while a gesture is tracked and the contact is the tracked touch or stylus id.
    /// ShouldSuppressToolbarFallbackClickForContact returns the same answer.
    /// </summary>
    internal bool ShouldSuppressInkForDigitizerContact(int contactId)
    {
        if (!_corePointerTracking)
        {
            return false;
        }

        if (_coreActiveTouchId == contactId)
        {
            return true;
        }

        if (_coreActiveStylusId == contactId)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A different contact arriving during a tracked gesture that is not yet dragging ends that
    /// gesture without toggling. Drags, and the tracked contact itself, are left alone.
    /// </summary>
    internal void ClearStaleCorePointerTrackingForContact(int contactId)
    {
        if (!_corePointerTracking || _coreDragging)
        {
            return;
        }

        if (_coreActiveTouchId == contactId || _coreActiveStylusId == contactId)
        {
            return;
        }

        FinishCoreDragGesture();
    }

    /// <summary>
    /// Ends any tracked gesture and releases its captures, without toggling.
    /// </summary>
    internal void AbandonActiveCorePointerGesture()
    {
        if (!_corePointerTracking)
        {
            return;
        }

        FinishCoreDragGesture();
    }

    /// <summary>
    /// Global switch, reported as "selectMode" in the detail strings, that makes every core
    /// forwarding and begin helper decline.
    /// </summary>
    private static bool IsCorePointerDispatchSuppressed =>
        ToolbarPointerArbiter.IsBloomCorePointerDispatchSuppressed;

    /// <summary>
    /// Window <see cref="UIElement.PreviewTouchMoveEvent"/>: 코어가 <see cref="Mouse.Captured"/>만 쓰고
    /// 터치 캔버스 이벤트가 누락될 때 현재 접촉만 polling.
    /// </summary>
    internal bool TryForwardWindowCoreTouchMove(TouchEventArgs e, out string detail)
    {
        return TryForwardCoreTouchMove(e, forHostLayer: false, out detail);
    }

    /// <summary>Host 호스트 전용 — turnback(코어 밖 복귀) 이후에도 펜 이동 추적.</summary>
    internal bool TryForwardHostCoreTouchMove(TouchEventArgs e, out string detail)
    {
        return TryForwardCoreTouchMove(e, forHostLayer: true, out detail);
    }

    /// <summary>
    /// Shared touch-move path for the window and host layers. The prepare step decides which layer
    /// owns the move; then the point in host coordinates drives drag detection and movement.
    /// </summary>
    private bool TryForwardCoreTouchMove(TouchEventArgs e, bool forHostLayer, out string detail)
    {
        detail = "skip";
        if (!TryPrepareCoreTouchMoveFallback(e, forHostLayer, out detail))
        {
            return false;
        }

        var pointerInHost = e.GetTouchPoint(_hostCanvas).Position;
        ProcessCorePointerMove(pointerInHost);
        detail = FormatCoreMoveDetail(pointerInHost, e.TouchDevice);
        return true;
    }

    /// <summary>
    /// Ownership rule: when the host holds the capture, only the host layer forwards; when the core
    /// holds it, neither layer forwards because the core's own handler moves the core; with no
    /// capture on either, only the window layer forwards. Each capture state thus maps to one path.
    /// </summary>
    private bool TryPrepareCoreTouchMoveFallback(TouchEventArgs e, bool forHostLayer, out string detail)
    {
        detail = "skip";
        if (IsCorePointerDispatchSuppressed)
        {
            detail = "selectMode";
            return false;
        }

        if (e.TouchDevice != null && ClickGuard.IsInkDrawSuppressContact(e.TouchDevice.Id))
        {
            detail = "inkDrawSuppress";
            return false;
        }

        if (!_corePointerTracking || _hostCanvas == null)
        {
            detail = "notTracking";
            return false;
        }

        // Only the touch id stored at press time passes.
        if (_coreActiveTouchId != e.TouchDevice?.Id)
        {
            detail = $"idMismatch want={_coreActiveTouchId} got={e.TouchDevice?.Id}";
            return false;
        }

        if (IsCoreTouchCapturedToHost())
        {
            detail = forHostLayer ? "capHost" : "captureOnHost";
            return forHostLayer;
        }

        if (_dragTouchDevice?.Captured == _coreButton)
        {
            detail = "captureOnCore";
            return false;
        }

        return !forHostLayer;
    }

    internal bool TryForwardWindowCoreStylusMove(StylusEventArgs e, out string detail)
    {
        return TryForwardCoreStylusMove(e, forHostLayer: false, out detail);
    }

    internal bool TryForwardHostCoreStylusMove(StylusEventArgs e, out string detail)
    {
        return TryForwardCoreStylusMove(e, forHostLayer: true, out detail);
    }

    /// <summary>
    /// Same layering as the touch path. The detail string also records whether the pen is still
    /// captured to the host.
    /// </summary>
    private bool TryForwardCoreStylusMove(StylusEventArgs e, bool forHostLayer, out string detail)
    {
        detail = "skip";
        if (!TryPrepareCoreStylusMoveFallback(e, forHostLayer, out detail))
        {
            return false;
        }

        var pointerInHost = e.GetPosition(_hostCanvas);
        ProcessCorePointerMove(pointerInHost);
        detail = FormatCoreMoveDetail(pointerInHost, null) +
                 (IsCoreStylusCapturedToHost() ? " via=pen cap=host" : " via=pen cap=lost");
        return true;
    }

    /// <summary>
    /// A stylus event matches in two ways: as a touch-tablet mirror of the tracked touch id, or as
    /// a pen with the tracked stylus id while no touch is tracked. Unlike the touch path, capture
    /// on the core is checked before capture on the host.
    /// </summary>
    private bool TryPrepareCoreStylusMoveFallback(StylusEventArgs e, bool forHostLayer, out string detail)
    {
        detail = "skip";
        if (IsCorePointerDispatchSuppressed)
        {
            detail = "selectMode";
            return false;
        }

        if (e.StylusDevice != null && ClickGuard.IsInkDrawSuppressContact(e.StylusDevice.Id))
        {
            detail = "inkDrawSuppress";
            return false;
        }

        if (!_corePointerTracking || _hostCanvas == null)
        {
            detail = "notTracking";
            return false;
        }

        var tabletType = e.StylusDevice?.TabletDevice?.Type;
        var matchesTrackedContact = false;
        if (_coreActiveTouchId.HasValue && _coreActiveTouchId == e.StylusDevice?.Id &&
            tabletType == TabletDeviceType.Touch)
        {
            matchesTrackedContact = true;
        }
        else if (_coreActiveStylusId.HasValue && _coreActiveStylusId == e.StylusDevice?.Id)
        {
            if (tabletType == TabletDeviceType.Stylus && !_coreActiveTouchId.HasValue)
            {
                matchesTrackedContact = true;
            }
        }

        if (!matchesTrackedContact)
        {
            detail = "idMismatch";
            return false;
        }

        if (_dragStylusDevice?.Captured == _coreButton)
        {
            detail = "captureOnCore";
            return false;
        }

        if (IsCoreStylusCapturedToHost())
        {
            detail = forHostLayer ? "capHost" : "captureOnHost";
            return forHostLayer;
        }

        return !forHostLayer;
    }

    /// <summary>
    /// The core and host touch-up handlers also use this. A release toggles unless a drag set
    /// _suppressCoreClick. FinalizeCorePointerUp does nothing if tracking has already ended.
    /// </summary>
    internal bool TryForwardWindowCoreTouchUp(TouchEventArgs e, out string detail)
    {
        detail = "tracking=false";
        if (IsCorePointerDispatchSuppressed)
        {
            detail = "selectMode";
            return false;
        }

        if (_coreActiveTouchId != e.TouchDevice?.Id)
        {
            detail = $"idMismatch want={_coreActiveTouchId} got={e.TouchDevice?.Id}";
            return false;
        }

        // Read before FinalizeCorePointerUp, which resets _suppressCoreClick through
        // ClearCorePointerState.
        var toggle = !_suppressCoreClick;
        FinalizeCorePointerUp(toggle);
        detail = $"toggle={toggle} wasDragging={_coreDragging}";
        return true;
    }

    /// <summary>
    /// Handles two cases: a touch-tablet stylus mirror of the tracked touch, and a real pen. While
    /// the host still holds the touch capture, the mirror does nothing, so the touch-up path closes
    /// the gesture instead.
    /// </summary>
    internal bool TryForwardWindowCoreStylusUp(StylusEventArgs e, out string detail)
    {
        detail = "skip";
        if (IsCorePointerDispatchSuppressed)
        {
            detail = "selectMode";
            return false;
        }

        var tabletType = e.StylusDevice?.TabletDevice?.Type;
        if (_coreActiveTouchId.HasValue &&
            _coreActiveTouchId == e.StylusDevice?.Id &&
            tabletType == TabletDeviceType.Touch &&
            _corePointerTracking)
        {
            if (IsCoreTouchCapturedToHost())
            {
                detail = "waitTouchUp capture=host";
                return false;
            }

            var toggleTouch = !_suppressCoreClick;
            FinalizeCorePointerUp(toggleTouch);
            detail = $"toggle={toggleTouch} wasDragging={_coreDragging} via=stylusMirror cap=lost";
            return true;
        }

        // Pen branch: requires the tracked stylus id, a pen tablet, no tracked touch and a live
        // gesture.
        if (!_coreActiveStylusId.HasValue || _coreActiveStylusId != e.StylusDevice?.Id)
        {
            return false;
        }

        if (tabletType != TabletDeviceType.Stylus)
        {
            return false;
        }

        if (_coreActiveTouchId.HasValue)
        {
            return false;
        }

        if (!_corePointerTracking)
        {
            return false;
        }

        var toggle = !_suppressCoreClick;
        FinalizeCorePointerUp(toggle);
        detail = $"toggle={toggle} wasDragging={_coreDragging} via=pen cap={(IsCoreStylusCapturedToHost() ? "host" : "lost")}";
        return true;
    }

    internal bool TryForwardWindowCoreMouseMove(MouseEventArgs e, out string detail)
    {
        return TryForwardCoreMouseMove(e, forHostLayer: false, out detail);
    }

    internal bool TryForwardHostCoreMouseMove(MouseEventArgs e, out string detail)
    {
        return TryForwardCoreMouseMove(e, forHostLayer: true, out detail);
    }

    /// <summary>
    /// Forwards only while the left button is still down; after release, the up handlers take over.
    /// </summary>
    private bool TryForwardCoreMouseMove(MouseEventArgs e, bool forHostLayer, out string detail)
    {
        detail = "skip";
        if (!TryPrepareCoreMouseFallback(e, forHostLayer, out detail))
        {
            return false;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return false;
        }

        var pointerInHost = e.GetPosition(_hostCanvas);
        ProcessCorePointerMove(pointerInHost);
        detail = ReferenceEquals(Mouse.Captured, _hostCanvas) ? "via=mouse cap=host" : "via=mouse cap=lost";
        return true;
    }

    internal bool TryForwardWindowCoreMouseUp(MouseButtonEventArgs e, out string detail)
    {
        return TryForwardCoreMouseUp(e, forHostLayer: false, out detail);
    }

    internal bool TryForwardHostCoreMouseUp(MouseButtonEventArgs e, out string detail)
    {
        return TryForwardCoreMouseUp(e, forHostLayer: true, out detail);
    }

    /// <summary>
    /// 창 <see cref="UIElement.PreviewMouseLeftButtonUpEvent"/>: <see cref="Mouse.Captured"/>가 이미 풀렸을 때
    /// ESTAB와 동일하게 코어 마우스 제스처를 닫는다. 캡처가 남아 있으면 false(기존 Host 경로에 맡김).
    /// </summary>
    internal bool TryFinalizeCoreMouseUpAtWindowPreview(MouseButtonEventArgs e, out string detail)
    {
        // Closes a mouse gesture from the window preview; digitizer gestures are ignored. If some
        // unrelated element holds the capture, the gesture is abandoned without toggling but still
        // reported as handled.
        detail = "skip";
        if (!_coreActiveMouse || !_corePointerTracking)
        {
            return false;
        }

        if (_coreActiveTouchId.HasValue || _coreActiveStylusId.HasValue)
        {
            detail = "digitizerActive";
            return false;
        }

        if (e.ChangedButton != MouseButton.Left)
        {
            return false;
        }

        var captured = Mouse.Captured;
        if (captured != null && captured != _coreButton && captured != _hostCanvas)
        {
            AbandonCoreMouseGestureWithoutToggle();
            detail = "abandonForeignCapture cap=" + captured.GetType().Name;
            return true;
        }

        // Read before finalizing because FinalizeCorePointerUp clears the suppress flag.
        var toggle = !_suppressCoreClick;
        FinalizeCorePointerUp(toggle);
        detail = $"toggle={toggle} via=windowPreview cap={captured?.GetType().Name ?? "null"}";
        return true;
    }

    /// <summary>
    /// Same capture rules as mouse move. After them, a left release toggles unless a drag happened.
    /// </summary>
    private bool TryForwardCoreMouseUp(MouseButtonEventArgs e, bool forHostLayer, out string detail)
    {
        detail = "skip";
        if (!TryPrepareCoreMouseFallback(e, forHostLayer, out detail))
        {
            return false;
        }

        if (e.ChangedButton != MouseButton.Left)
        {
            return false;
        }

        // Read before finalizing because FinalizeCorePointerUp clears the suppress flag.
        var toggle = !_suppressCoreClick;
        FinalizeCorePointerUp(toggle);
        detail = ReferenceEquals(Mouse.Captured, _hostCanvas)
            ? $"toggle={toggle} via=mouse cap=host"
            : $"toggle={toggle} via=mouse cap=lost";
        return true;
    }

    /// <summary>
    /// 선택 도구 등에서 코어 마우스 제스처를 끊을 때 — 코어 클릭(토글)으로 해석하지 않음.
    /// </summary>
    internal void AbandonCoreMouseGestureWithoutToggle()
    {
        // Mouse gestures only; digitizer gestures keep running.
        if (!_coreActiveMouse || !_corePointerTracking)
        {
            return;
        }

        FinishCoreDragGesture();
    }

    internal bool IsCoreMousePointerTracking => _coreActiveMouse && _corePointerTracking;

    internal bool IsCoreDigitizerPointerTracking =>
        _corePointerTracking && (_coreActiveTouchId.HasValue || _coreActiveStylusId.HasValue);

    /// <summary>
    /// 코어(레이포인터 달) 마우스 폴백은 실제 USB/BT 마우스만 허용한다.
    /// 펜 hover/손가락 잔류 경로로 펼침은 됐으나 닫히지 않는 경우를 막는다.
    /// </summary>
    private static bool ShouldAcceptCoreRealMouseDrag(MouseEventArgs e)
    {
        // Checks in order: a real mouse with no stylus device passes at once. Otherwise,
        // touch-tablet input, a pen touching the surface, or any digitizer contact still down
        // rejects the event. The last check requires the arbiter to classify the event as a real
        // mouse.
        var stylus = e.StylusDevice;
        if (stylus == null && ToolbarPointerArbiter.ClassifyMouse(e) == PointerSource.RealMouse)
        {
            return true;
        }

        if (stylus?.TabletDevice?.Type == TabletDeviceType.Touch)
        {
            return false;
        }

        if (stylus?.TabletDevice?.Type == TabletDeviceType.Stylus && !stylus.InAir)
        {
            return false;
        }

        if (ToolbarPointerArbiter.DigitizerContactsDown > 0)
        {
            return false;
        }

        if (ToolbarPointerArbiter.ClassifyMouse(e) != PointerSource.RealMouse)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Capture rules: core capture means the core handlers own the gesture; host capture means only
    /// the host layer forwards; capture held elsewhere ends the gesture without a toggle; with no
    /// capture, either layer forwards.
    /// </summary>
    private bool TryPrepareCoreMouseFallback(MouseEventArgs e, bool forHostLayer, out string detail)
    {
        detail = "skip";
        if (!ShouldAcceptCoreRealMouseDrag(e))
        {
            detail = "notRealMouse";
            return false;
        }

        if (!_coreActiveMouse || !_corePointerTracking || _hostCanvas == null)
        {
            detail = "notMouseTracking";
            return false;
        }

        var captured = Mouse.Captured;
        if (ReferenceEquals(captured, _coreButton))
        {
            detail = "captureOnCore";
            return false;
        }

        if (ReferenceEquals(captured, _hostCanvas))
        {
            if (forHostLayer)
            {
                return true;
            }

            detail = "captureOnHost";
            return false;
        }

        if (captured != null)
        {
            AbandonCoreMouseGestureWithoutToggle();
            detail = "abandonForeignCapture";
            return false;
        }

        return true;
    }

    /// <summary>윈도우 Preview 펜 폴백 — 캔버스 히트가 끊겨도 코어는 잡아 접힘.</summary>
    internal bool TryBeginCorePenStylusFromWindow(StylusDownEventArgs e, Point posInHost, out string detail)
    {
        // Starts a pen gesture from the window preview when canvas hit-testing missed the core.
        // Only pen-tablet devices over the core bounds qualify. A gesture already tracked is ended
        // first, and the touch fields are cleared so the pen owns the gesture.
        detail = "notOnCore";
        if (IsCorePointerDispatchSuppressed)
        {
            detail = "selectMode";
            return false;
        }

        if (_coreButton == null || _hostCanvas == null)
        {
            return false;
        }

        if (e.StylusDevice?.TabletDevice?.Type != TabletDeviceType.Stylus)
        {
            return false;
        }

        if (!IsHostPointOnCoreButton(posInHost))
        {
            return false;
        }

        // Ends the previous gesture so its captures are released before the new contact takes
        // over.
        if (_corePointerTracking)
        {
            FinishCoreDragGesture();
        }

        _coreToggleConsumedThisGesture = false;
        _coreActiveStylusId = e.StylusDevice.Id;
        _dragStylusDevice = e.StylusDevice;
        _coreActiveTouchId = null;
        _dragTouchDevice = null;
        BeginCorePointerTrack(posInHost, "windowPenStylus", e.StylusDevice.Id);
        TryCaptureCorePointerForActiveContact();
        detail = $"CoreStylusDown id={_coreActiveStylusId} pos=({posInHost.X:F0},{posInHost.Y:F0}) tracking={_corePointerTracking}";
        return true;
    }

    /// <summary>
    /// 윈도우 Preview 손가락 폴백 — ESTAB(손가락)처럼 HitTest 없이 코어 터치를 잡아 접힘.
    /// </summary>
    internal bool TryBeginCoreTouchFromWindow(TouchEventArgs e, Point posInHost, out string detail)
    {
        // Passes the touch id and device. A missing device gives a null id, which the shared
        // helper rejects.
        return TryBeginCoreDigitizerFromWindow(
            posInHost,
            e.TouchDevice?.Id,
            e.TouchDevice,
            stylusDevice: null,
            via: "windowTouch",
            out detail);
    }

    /// <summary>손가락 코어 접촉만 — 펜 touch-tablet 스타일러스는 펜 목록(<see cref="TryBeginCorePenStylusFromWindow"/>)에서 처리.</summary>
    internal bool TryBeginCoreFingerStylusFromWindow(StylusDownEventArgs e, Point posInHost, out string detail)
    {
        // A finger reported as a stylus: it is stored as a touch id, and its stylus device is kept
        // for capture.
        if (e.StylusDevice?.TabletDevice?.Type != TabletDeviceType.Touch)
        {
            detail = "notTouchTablet";
            return false;
        }

        return TryBeginCoreDigitizerFromWindow(
            posInHost,
            e.StylusDevice.Id,
            null,
            e.StylusDevice,
            via: "windowStylusMirror",
            out detail);
    }

    /// <summary>
    /// Common begin for finger contacts. It checks that the point is over the core, restarts
    /// tracking, stores the contact as the touch id and captures it to the host canvas.
    /// </summary>
    private bool TryBeginCoreDigitizerFromWindow(
        Point posInHost,
        int? contactId,
        TouchDevice? touchDevice,
        StylusDevice? stylusDevice,
        string via,
        out string detail)
    {
        detail = "notOnCore";
        if (IsCorePointerDispatchSuppressed)
        {
            detail = "selectMode";
            return false;
        }

        if (_coreButton == null || _hostCanvas == null || contactId == null)
        {
            return false;
        }

        if (!IsHostPointOnCoreButton(posInHost))
        {
            return false;
        }

        if (_corePointerTracking)
        {
            FinishCoreDragGesture();
        }

        _coreToggleConsumedThisGesture = false;
        _coreActiveTouchId = contactId;
        _dragTouchDevice = touchDevice;
        _coreActiveStylusId = null;
        _dragStylusDevice = stylusDevice;
        BeginCorePointerTrack(posInHost, via, contactId);
        TryCaptureCorePointerForActiveContact();
        detail =
            $"CoreTouchDown id={contactId} pos=({posInHost.X:F0},{posInHost.Y:F0}) via={via}";
        return true;
    }

    /// <summary>
    /// Rectangle test against the core bounds in host coordinates, so it still works when
    /// element-tree hit testing missed the core.
    /// </summary>
    private bool IsHostPointOnCoreButton(Point posInHost)
    {
        if (_coreButton == null || _hostCanvas == null)
        {
            return false;
        }

        return TryGetCoreBoundsInVisual(_hostCanvas, out var bounds) && bounds.Contains(posInHost);
    }

    /// <summary>
    /// Any exception from the capture query counts as not captured.
    /// </summary>
    private bool IsCoreStylusCapturedToHost()
    {
        if (_dragStylusDevice == null || _hostCanvas == null)
        {
            return false;
        }

        try
        {
            return _dragStylusDevice.Captured == _hostCanvas;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any exception from the capture query counts as not captured.
    /// </summary>
    private bool IsCoreTouchCapturedToHost()
    {
        if (_dragTouchDevice == null || _hostCanvas == null)
        {
            return false;
        }

        try
        {
            return _dragTouchDevice.Captured == _hostCanvas;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds debug text; a failing capture query prints "?".
    /// </summary>
    private string FormatCoreMoveDetail(Point posInHost, TouchDevice? touchDevice)
    {
        var cap = "none";
        try
        {
            cap = touchDevice?.Captured?.GetType().Name ?? "none";
        }
        catch
        {
            cap = "?";
        }

        return
            $"tracking=true dragging={_coreDragging} suppressClick={_suppressCoreClick} " +
            $"pos=({posInHost.X:F0},{posInHost.Y:F0}) touchCap={cap}";
    }

    /// <summary>
    /// Adds the petals that the hit-test helper reports as interactive. Nothing is added without a
    /// session, or in floating mode while the petals are collapsed.
    /// </summary>
    public void CollectTouchTargetButtons(ICollection<Button> list)
    {
        if (!_sessionActive)
        {
            return;
        }

        if (_floatingAnnotationMode && !_petalsExpanded)
        {
            return;
        }

        foreach (var petal in _petalButtons)
        {
            if (!ToolbarOverlayHitTest.IsInteractive(petal))
            {
                continue;
            }

            list.Add(petal);
        }
    }

    /// <summary>
    /// Stores the board color and rebuilds the core and petal chrome so the shadows follow it.
    /// </summary>
    public void UpdateForBoardBackground(Color boardBackground)
    {
        _boardBackgroundColor = boardBackground;
        ApplyCoreToolbarChrome();
        ApplyAllPetalProxyChrome();
    }

    /// <summary>
    /// Weighted luminance in integer math. The default board color (27, 58, 45) gives (8073 + 34046
    /// + 5130) / 1000 = 47, so it counts as dark.
    /// </summary>
    private static bool IsLightBoardBackground(Color bg)
    {
        var luminance = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000;
        return luminance > 128;
    }

    /// <summary>기본 툴바와 동일 — MainWindow.ResetToolbarButtonChrome(BottomToolbarControl).</summary>
    private static SolidColorBrush CreateToolbarDefaultFillBrush() =>
        new SolidColorBrush(ToolbarDefaultChromeColor);

    /// <summary>선택 상태 — 펜·지우개·선택 도구 <c>Tag=ToolbarSelected</c>와 동일 녹색.</summary>
    private static SolidColorBrush CreateToolbarSelectedFillBrush() =>
        new SolidColorBrush(ToolbarSelectedChromeColor);

    /// <summary>
    /// Light boards get a plain black shadow at opacity 0.28. Dark boards get a tint of channel ×
    /// 0.4 + 153 at opacity 0.5, for example 27 becomes 163. The largest value, 255 × 0.4 + 153 =
    /// 255, still fits in a byte.
    /// </summary>
    private static void ApplyToolbarFloatingShadow(DropShadowEffect shadow, Color boardBackground)
    {
        var lightBoard = IsLightBoardBackground(boardBackground);
        shadow.Direction = 270;
        shadow.BlurRadius = 14;
        shadow.ShadowDepth = 5;

        if (lightBoard)
        {
            shadow.Color = Colors.Black;
            shadow.Opacity = 0.28;
            return;
        }

        var tintR = (byte)((boardBackground.R * 0.4) + 0x99);
        var tintG = (byte)((boardBackground.G * 0.4) + 0x99);
        var tintB = (byte)((boardBackground.B * 0.4) + 0x99);
        shadow.Color = Color.FromRgb(tintR, tintG, tintB);
        shadow.Opacity = 0.5;
    }

    /// <summary>코어 메인 구(하단 중앙) — 선택 상태 유지 + 녹색 배경만 판서면에 맞춤.</summary>
    private void ApplyCoreToolbarChrome()
    {
        // The core is always shown with the selected tag and fill, whatever tool is current.
        if (_coreButton == null)
        {
            return;
        }

        _coreButton.Tag = ToolbarToggleSelectedTag;
        _coreButton.Background = CreateToolbarSelectedFillBrush();
        ApplyBloomButtonFaceChrome(_coreButton);
    }

    /// <summary>
    /// Windows 사본과 다른 점: (1) 페이스 <see cref="Ellipse"/>에 그림자+BitmapCache — XAML의 Grid 그림자만으로는 씬 1장 모델과 불일치 →
    /// LCD MOIRE/그림자 스트라이프. (2) 플로팅 모드에서 캐시 생략.
    /// </summary>
    private void ApplyBloomButtonFaceChrome(Button button)
    {
        // If the template is not ready (no face ellipse found), the chrome is applied once on
        // Loaded and that handler removes itself.
        if (TryApplyBloomButtonFaceChromeCore(button))
        {
            return;
        }

        button.Loaded += OnBloomButtonLoadedApplyFaceChrome;
    }

    private void OnBloomButtonLoadedApplyFaceChrome(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.Loaded -= OnBloomButtonLoadedApplyFaceChrome;
            TryApplyBloomButtonFaceChromeCore(button);
        }
    }

    /// <summary>
    /// ApplyTemplate makes FindName work before the button loads. The shadow moves from the button
    /// onto the face ellipse, reusing any existing DropShadowEffect. Main mode caches the face as a
    /// bitmap at the host DPI scale clamped to [1, 4]; floating mode clears any cache. Returns
    /// false when there is no such ellipse.
    /// </summary>
    private bool TryApplyBloomButtonFaceChromeCore(Button button)
    {
        button.ApplyTemplate();
        if (button.Template?.FindName("FaceChrome", button) is Ellipse face)
        {
            button.Effect = null;
            var shadow = face.Effect as DropShadowEffect ?? new DropShadowEffect();
            ApplyToolbarFloatingShadow(shadow, _boardBackgroundColor);
            face.Effect = shadow;

            if (_floatingAnnotationMode)
            {
                face.ClearValue(UIElement.CacheModeProperty);
                _petalTargetByButton.TryGetValue(button, out var floatingTarget);
                DesktopAnnotationInputDebug.LogBloom(
                    $"FaceChrome skip BitmapCache floating tgt={DesktopAnnotationInputDebug.Btn(floatingTarget)}");
            }
            else
            {
                var cacheScale = Math.Clamp(ResolveHostDpiScale(), 1.0d, 4.0d);
                face.CacheMode = new BitmapCache(cacheScale)
                {
                    SnapsToDevicePixels = true,
                    EnableClearType = true
                };
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each proxy starts transparent, collapsed and non-hittable; layout makes it visible. The
    /// target mapping is stored before the chrome is applied, so chrome and logging can look the
    /// target up. Stylus press-and-hold and flicks are turned off on the proxy.
    /// </summary>
    private Button CreatePetalButton(string icon, Button target)
    {
        if (_bloomPetalButtonStyle == null)
        {
            _bloomPetalButtonStyle = (Style)FindResource("BloomToolbarCircleButtonStyle");
        }

        var dest = new FluentIcon
        {
            Icon = icon,
            FontSize = PetalIconFontSize,
            Foreground = ToolbarIconForeground,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var layout = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        layout.Children.Add(dest);

        var petal = new Button
        {
            Width = PetalSize,
            Height = PetalSize,
            MinWidth = PetalSize,
            MinHeight = PetalSize,
            Style = _bloomPetalButtonStyle,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Opacity = 0,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Content = layout
        };
        _petalTargetByButton[petal] = target;
        ApplyPetalProxyChrome(petal, target);
        BottomToolbarControl.WireButton(petal, (_, _) => OnPetalProxyClick(target));
        Stylus.SetIsPressAndHoldEnabled(petal, false);
        Stylus.SetIsFlicksEnabled(petal, false);
        return petal;
    }

    /// <summary>
    /// Raises Click directly on the target, so the target's Click handlers run as if the target
    /// itself were pressed.
    /// </summary>
    private void OnPetalProxyClick(Button target)
    {
        target.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, target));
    }

    /// <summary>
    /// The enabled state mirrors the target. Only selectable tools whose Tag equals the selected
    /// tag (compared ordinally) get the selected fill; every other proxy gets the default fill.
    /// </summary>
    private void ApplyPetalProxyChrome(Button proxy, Button target)
    {
        proxy.IsEnabled = target.IsEnabled;
        var selected = IsSelectableToolPetal(target)
                       && string.Equals(target.Tag as string, ToolbarToggleSelectedTag, StringComparison.Ordinal);
        proxy.Background = selected
            ? CreateToolbarSelectedFillBrush()
            : CreateToolbarDefaultFillBrush();
        ApplyBloomButtonFaceChrome(proxy);
    }

    /// <summary>
    /// Floating mode uses the caller's set. Main mode treats select, pen and eraser as selectable.
    /// </summary>
    private bool IsSelectableToolPetal(Button target)
    {
        if (_floatingAnnotationMode)
        {
            return _floatingSelectableTargets.Contains(target);
        }

        if (_toolbar == null)
        {
            return false;
        }

        return ReferenceEquals(target, _toolbar.SelectButton)
               || ReferenceEquals(target, _toolbar.PenButton)
               || ReferenceEquals(target, _toolbar.EraserButton);
    }

    private void ApplyAllPetalProxyChrome()
    {
        foreach (var petal in _petalButtons)
        {
            if (_petalTargetByButton.TryGetValue(petal, out var target))
            {
                ApplyPetalProxyChrome(petal, target);
            }
        }
    }

    /// <summary>
    /// Sets the core icon for the current tool and reapplies all chrome. Does nothing until the
    /// core icon exists.
    /// </summary>
    private void UpdateCorePresentation()
    {
        if (_coreIconBlock == null)
        {
            return;
        }

        _coreIconBlock.Foreground = ToolbarIconForeground;
        _coreIconBlock.HorizontalAlignment = HorizontalAlignment.Center;
        _coreIconBlock.VerticalAlignment = VerticalAlignment.Center;
        _coreIconBlock.Icon = ResolveCurrentToolIcon();
        _coreIconBlock.FontSize = CoreIconFontSize;
        ApplyCoreToolbarChrome();
        ApplyAllPetalProxyChrome();
    }

    /// <summary>
    /// Eraser wins over select. Anything else, including having no toolbar, shows the pen icon.
    /// </summary>
    private string ResolveCurrentToolIcon()
    {
        if (_toolbar == null)
        {
            return "pen";
        }

        if (_toolbar.EraserButton.Tag as string == ToolbarToggleSelectedTag)
        {
            return "eraser";
        }

        if (_toolbar.SelectButton.Tag as string == ToolbarToggleSelectedTag)
        {
            return "select";
        }

        return "pen";
    }

    /// <summary>
    /// Main mode adds the core to the canvas before the petals and wires its input once. Petals
    /// follow in spec order, each paired with its target.
    /// </summary>
    private void BuildPetals()
    {
        if (_hostCanvas == null)
        {
            return;
        }

        if (!_floatingAnnotationMode)
        {
            _coreButton = CreateCoreButton();
            _hostCanvas.Children.Add(_coreButton);
            WireCoreInput();
        }

        foreach (var spec in GetPetalSpecs())
        {
            var target = spec.toolbarButton;
            var icon = spec.icon;
            var petal = CreatePetalButton(icon, target);
            _petalButtons.Add(petal);
            _hostCanvas.Children.Add(petal);
        }

        if (!_floatingAnnotationMode)
        {
            UpdateCorePresentation();
        }
        else
        {
            ApplyAllPetalProxyChrome();
        }

        DesktopAnnotationInputDebug.LogBloom(
            $"BuildPetals done floating={_floatingAnnotationMode} count={_petalButtons.Count} " +
            $"{DescribeBloomHostCanvas()}");
        if (_floatingAnnotationMode)
        {
            LogFloatingVisualState("BuildPetals");
        }
    }

    /// <summary>
    /// Hides the core and petals without animation; the flags are left to the caller.
    /// </summary>
    private void HideBloomElementsImmediate()
    {
        HideCoreImmediate();
        CollapsePetalsImmediate();
    }

    /// <summary>
    /// Floating-only instant hide. Bumping the motion generation stops a running expand from
    /// re-enabling the petals, and the nudge is restored.
    /// </summary>
    public void HideFloatingPetalsImmediate()
    {
        if (!_floatingAnnotationMode)
        {
            return;
        }

        _petalsExpanded = false;
        _petalLayoutBusy = false;
        _petalMotionGeneration++;
        ClearExpandAnchorAdjustment(restoreVisual: true);
        CollapsePetalsImmediate();
    }

    /// <summary>
    /// Forces a repaint of every petal, in floating mode only.
    /// </summary>
    internal void InvalidateAllFloatingPetalsVisual()
    {
        if (!_floatingAnnotationMode)
        {
            return;
        }

        foreach (var petal in _petalButtons)
        {
            petal.InvalidateVisual();
        }
    }

    /// <summary>
    /// Stops the core animations, then makes the core transparent, unscaled, collapsed and
    /// non-hittable.
    /// </summary>
    private void HideCoreImmediate()
    {
        if (_coreButton == null)
        {
            return;
        }

        ClearCoreMotion(_coreButton);
        SetCoreVisualState(_coreButton, opacity: 0d, scale: 1d);
        _coreButton.Visibility = Visibility.Collapsed;
        _coreButton.IsHitTestVisible = false;
    }

    /// <summary>화면 캡처(모니터 리커버리) 직전 — 코어·펫은 항상 접어서 캡처·화면 보호기에서 제외.</summary>
    public void SuspendForScreenCapture()
    {
        // Remembers whether the petals were open, then hides everything at once. The session stays
        // active so ResumeAfterScreenCapture can restore it.
        if (!_sessionActive || _suspendedForScreenCapture)
        {
            return;
        }

        _suspendedForScreenCapture = true;
        _petalsExpandedBeforeScreenCapture = _petalsExpanded;
        _petalsExpanded = false;
        _petalLayoutBusy = false;
        HideBloomElementsImmediate();
    }

    /// <summary>
    /// Restores only while the session is active and, in main mode, while the toolbar still reports
    /// its bloom as expanded. The expansion is restored without animation.
    /// </summary>
    public void ResumeAfterScreenCapture()
    {
        if (!_suspendedForScreenCapture)
        {
            return;
        }

        _suspendedForScreenCapture = false;
        if (!_sessionActive || _toolbar is { IsBloomExpanded: false })
        {
            return;
        }

        EnsureAnchorForShow();
        UpdateCorePresentation();
        if (_petalsExpandedBeforeScreenCapture)
        {
            ExpandPetalsOnEnter(animate: false);
        }
        else
        {
            LayoutCoreOnly(animate: false);
        }
    }

    /// <summary>
    /// Makes the element visible and hittable and sets its z-index; the core uses the higher value.
    /// </summary>
    private static void PrepareCoreElement(UIElement element)
    {
        element.Visibility = Visibility.Visible;
        element.IsHitTestVisible = true;
        Panel.SetZIndex(element, BloomCoreZIndex);
    }

    private static void PreparePetalElement(UIElement element)
    {
        element.Visibility = Visibility.Visible;
        element.IsHitTestVisible = true;
        Panel.SetZIndex(element, BloomElementZIndex);
    }

    /// <summary>
    /// Builds the core with a pen icon. The shared circle style is preferred; when it is missing,
    /// BloomCoreButtonStyle is looked up with FindResource instead.
    /// </summary>
    private Button CreateCoreButton()
    {
        _coreIconBlock = new FluentIcon
        {
            Icon = "pen",
            FontSize = CoreIconFontSize,
            Foreground = ToolbarIconForeground,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var layout = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        layout.Children.Add(_coreIconBlock);
        Style? bloomCoreStyle = null;
        try
        {
            bloomCoreStyle = (Style)FindResource("BloomToolbarCircleButtonStyle");
        }
        catch (ResourceReferenceKeyNotFoundException)
        {
        }

        return new Button
        {
            Width = CoreSize,
            Height = CoreSize,
            MinWidth = CoreSize,
            MinHeight = CoreSize,
            Style = bloomCoreStyle ?? (Style)FindResource("BloomCoreButtonStyle"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Opacity = 0,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Content = layout
        };
    }

    /// <summary>
    /// Wires the click handler and the preview mouse, touch and stylus handlers on the core once,
    /// then the host-level handlers.
    /// </summary>
    private void WireCoreInput()
    {
        if (_coreButton == null || _coreInputWired)
        {
            return;
        }

        _coreInputWired = true;
        BottomToolbarControl.WireButton(_coreButton, OnCoreButtonClick);
        Stylus.SetIsPressAndHoldEnabled(_coreButton, false);
        Stylus.SetIsFlicksEnabled(_coreButton, false);
        _coreButton.PreviewMouseLeftButtonDown += OnCoreDragPointerDown;
        _coreButton.PreviewMouseMove += OnCoreDragPointerMove;
        _coreButton.PreviewMouseLeftButtonUp += OnCoreDragPointerUp;
        _coreButton.PreviewTouchDown += OnCoreDragTouchDown;
        _coreButton.PreviewTouchMove += OnCoreDragTouchMove;
        _coreButton.PreviewTouchUp += OnCoreDragTouchUp;
        _coreButton.PreviewStylusDown += OnCoreDragStylusDown;
        _coreButton.PreviewStylusMove += OnCoreDragStylusMove;
        _coreButton.PreviewStylusUp += OnCoreDragStylusUp;
        WireCoreHostPointerRouting();
    }

    /// <summary>
    /// The host handlers are registered with handledEventsToo set to true, so moves and releases
    /// still reach the core logic after capture moves to the canvas, even when other handlers
    /// marked them handled.
    /// </summary>
    private void WireCoreHostPointerRouting()
    {
        if (_hostCanvas == null || _coreHostMoveWired)
        {
            return;
        }

        _coreHostMoveWired = true;
        _hostCanvas.AddHandler(UIElement.PreviewTouchMoveEvent,
            new EventHandler<TouchEventArgs>(OnCoreHostPreviewTouchMove), true);
        _hostCanvas.AddHandler(UIElement.PreviewTouchUpEvent,
            new EventHandler<TouchEventArgs>(OnCoreHostPreviewTouchUp), true);
        _hostCanvas.AddHandler(UIElement.PreviewStylusMoveEvent,
            new StylusEventHandler(OnCoreHostPreviewStylusMove), true);
        _hostCanvas.AddHandler(UIElement.PreviewStylusUpEvent,
            new StylusEventHandler(OnCoreHostPreviewStylusUp), true);
        _hostCanvas.AddHandler(UIElement.PreviewMouseMoveEvent,
            new MouseEventHandler(OnCoreHostPreviewMouseMove), true);
        _hostCanvas.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler(OnCoreHostPreviewMouseLeftButtonUp), true);
    }

    /// <summary>
    /// Host-layer handlers mark an event handled only when the core logic consumed it.
    /// </summary>
    private void OnCoreHostPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (TryForwardHostCoreMouseMove(e, out _))
        {
            e.Handled = true;
        }
    }

    private void OnCoreHostPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (TryForwardHostCoreMouseUp(e, out _))
        {
            e.Handled = true;
        }
    }

    private void OnCoreHostPreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (TryForwardHostCoreTouchMove(e, out _))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Touch and stylus releases reuse the window-layer up methods. The touch one has no
    /// capture-layer check, so either layer can close the gesture.
    /// </summary>
    private void OnCoreHostPreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (TryForwardWindowCoreTouchUp(e, out _))
        {
            e.Handled = true;
        }
    }

    private void OnCoreHostPreviewStylusMove(object sender, StylusEventArgs e)
    {
        if (TryForwardHostCoreStylusMove(e, out _))
        {
            e.Handled = true;
        }
    }

    private void OnCoreHostPreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (TryForwardWindowCoreStylusUp(e, out _))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Every move first checks the drag threshold; once dragging, the core follows the pointer.
    /// </summary>
    private void ProcessCorePointerMove(Point pointerInHost)
    {
        TryStartCoreDrag(pointerInHost);
        if (_coreDragging)
        {
            ToolbarPointerArbiterDebug.LogCoreDrag(
                "ApplyCoreDrag",
                pointerInHost,
                _corePointerTracking,
                _coreDragging,
                _coreActiveStylusId ?? _coreActiveTouchId);
            ApplyCoreDrag(pointerInHost);
        }
    }

    /// <summary>
    /// Ends tracking and releases captures before toggling, so the toggle's layout work sees a
    /// clean pointer state.
    /// </summary>
    private void FinalizeCorePointerUp(bool toggleIfClick)
    {
        if (!_corePointerTracking)
        {
            return;
        }

        FinishCoreDragGesture();
        if (toggleIfClick)
        {
            HandleCoreToggleClick();
        }
    }

    /// <summary>
    /// Capture order: mouse to the core; a touch device to the host canvas; a pen stylus to the
    /// host, or to the core when there is no host; a mirrored finger stylus to the host.
    /// InvalidOperationException from any capture is ignored.
    /// </summary>
    private void TryCaptureCorePointerForActiveContact()
    {
        if (_coreButton == null)
        {
            return;
        }

        try
        {
            if (_coreActiveMouse && !_coreButton.IsMouseCaptured)
            {
                _coreButton.CaptureMouse();
            }
            else if (_dragTouchDevice != null && _hostCanvas != null)
            {
                _hostCanvas.CaptureTouch(_dragTouchDevice);
            }
            else if (_dragStylusDevice != null && _coreActiveTouchId == null)
            {
                _dragStylusDevice.Capture((IInputElement?)_hostCanvas ?? _coreButton);
            }
            else if (_dragStylusDevice != null && _coreActiveTouchId != null && _hostCanvas != null)
            {
                _dragStylusDevice.Capture(_hostCanvas);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// A Click after a drag only clears the suppress flag. Otherwise it toggles, unless this
    /// gesture has already toggled.
    /// </summary>
    private void OnCoreButtonClick(object sender, RoutedEventArgs e)
    {
        if (_suppressCoreClick)
        {
            _suppressCoreClick = false;
            return;
        }

        HandleCoreToggleClick();
    }

    /// <summary>
    /// The first caller in a gesture wins. When the flyout delegate reports it closed a flyout, the
    /// click is consumed without changing expansion.
    /// </summary>
    private void HandleCoreToggleClick()
    {
        if (_coreToggleConsumedThisGesture)
        {
            return;
        }

        _coreToggleConsumedThisGesture = true;

        if (TryDismissPenOrEraserFlyoutOnCoreClick?.Invoke() == true)
        {
            return;
        }

        if (_petalsExpanded)
        {
            CollapsePetalsAnimated();
        }
        else
        {
            ExpandPetalsAnimated();
        }
    }

    /// <summary>
    /// Resets the gesture flags and ids, but not the captures or device references;
    /// FinishCoreDragGesture releases those first.
    /// </summary>
    private void ClearCorePointerState()
    {
        _coreDragging = false;
        _corePointerTracking = false;
        _suppressCoreClick = false;
        _coreActiveTouchId = null;
        _coreActiveStylusId = null;
        _coreActiveMouse = false;
    }

    /// <summary>
    /// Accepts only a real-mouse left press inside the core bounds. A finger or pen gesture already
    /// on the core keeps it; a leftover mouse gesture is ended before restarting.
    /// </summary>
    private void OnCoreDragPointerDown(object sender, MouseButtonEventArgs e)
    {
        if (_coreButton == null || _hostCanvas == null)
        {
            return;
        }

        if (!ShouldAcceptCoreRealMouseDrag(e))
        {
            return;
        }

        var posInHost = e.GetPosition(_hostCanvas);
        if (!IsHostPointOnCoreButton(posInHost))
        {
            return;
        }

        if (_corePointerTracking)
        {
            // 손가락·펜 제스처가 이미 코어를 잡는 중이면 마우스 reset으로 가로채지 않음 (ESTAB·L3R230706 DETAIL).
            if (_coreActiveTouchId.HasValue || _coreActiveStylusId.HasValue)
            {
                return;
            }
        }

        if (_corePointerTracking)
        {
            FinishCoreDragGesture();
        }

        _coreToggleConsumedThisGesture = false;
        _coreActiveMouse = true;
        BeginCorePointerTrack(e.GetPosition(_hostCanvas), "coreMouse");
        TryCaptureCorePointerForActiveContact();
    }

    /// <summary>
    /// Starts a finger gesture on the core and captures the touch to the host canvas.
    /// </summary>
    private void OnCoreDragTouchDown(object sender, TouchEventArgs e)
    {
        if (_coreButton == null || _hostCanvas == null || e.TouchDevice == null)
        {
            return;
        }

        var pointerInHost = e.GetTouchPoint(_hostCanvas).Position;
        if (!IsHostPointOnCoreButton(pointerInHost))
        {
            return;
        }

        _coreToggleConsumedThisGesture = false;
        _coreActiveTouchId = e.TouchDevice.Id;
        _dragTouchDevice = e.TouchDevice;
        BeginCorePointerTrack(pointerInHost, "coreTouch", e.TouchDevice.Id);
        TryCaptureCorePointerForActiveContact();
    }

    /// <summary>
    /// Starts a stylus gesture on the core. When no touch is tracked, the stylus is captured to the
    /// host canvas.
    /// </summary>
    private void OnCoreDragStylusDown(object sender, StylusDownEventArgs e)
    {
        if (_coreButton == null || _hostCanvas == null || e.StylusDevice == null)
        {
            return;
        }

        var pointerInHost = e.GetPosition(_hostCanvas);
        if (!IsHostPointOnCoreButton(pointerInHost))
        {
            return;
        }

        _coreToggleConsumedThisGesture = false;
        _coreActiveStylusId = e.StylusDevice.Id;
        _dragStylusDevice = e.StylusDevice;
        BeginCorePointerTrack(pointerInHost, "coreStylus", e.StylusDevice.Id);
        TryCaptureCorePointerForActiveContact();
    }

    /// <summary>
    /// Records the press position and the anchor at that moment; drag offsets are measured from
    /// both.
    /// </summary>
    private void BeginCorePointerTrack(Point pointer, string via, int? contactId = null)
    {
        _corePointerTracking = true;
        _coreDragging = false;
        _suppressCoreClick = false;
        _dragPointerStart = pointer;
        _dragAnchorStart = _anchorCenter;
        ToolbarPointerArbiterDebug.LogCoreTrackBegin(via, pointer, contactId);
    }

    /// <summary>
    /// Per-axis threshold: a press at (100, 100) that moves to (105, 109) starts a drag because 9
    /// &gt; 8. Starting a drag collapses the petals, closes any flyout and makes sure the pointer
    /// is captured.
    /// </summary>
    private void TryStartCoreDrag(Point pointer)
    {
        if (!_corePointerTracking || _coreDragging || _coreButton == null)
        {
            return;
        }

        var delta = pointer - _dragPointerStart;
        if (Math.Abs(delta.X) <= DragClickThreshold && Math.Abs(delta.Y) <= DragClickThreshold)
        {
            return;
        }

        // The click is suppressed here, so the release after this drag never toggles.
        _coreDragging = true;
        _suppressCoreClick = true;
        CollapsePetalsForCoreDrag();
        TryDismissPenOrEraserFlyoutOnCoreClick?.Invoke();

        if (_coreActiveMouse && _coreButton != null && !_coreButton.IsMouseCaptured)
        {
            _coreButton.CaptureMouse();
        }
        else if (_dragTouchDevice != null && _hostCanvas != null)
        {
            _hostCanvas.CaptureTouch(_dragTouchDevice);
        }
        else if (_dragStylusDevice != null)
        {
            _dragStylusDevice.Capture((IInputElement?)_hostCanvas ?? _coreButton);
        }
    }

    /// <summary>
    /// Core-level mouse move. It acts only for a real mouse, an active mouse gesture and a held
    /// left button.
    /// </summary>
    private void OnCoreDragPointerMove(object sender, MouseEventArgs e)
    {
        if (!ShouldAcceptCoreRealMouseDrag(e))
        {
            return;
        }

        if (!_coreActiveMouse || !_corePointerTracking || _hostCanvas == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        ProcessCorePointerMove(e.GetPosition(_hostCanvas));
    }

    /// <summary>
    /// Tries the window-layer rules first. When the core itself holds the touch capture, the move
    /// is handled here for the tracked id.
    /// </summary>
    private void OnCoreDragTouchMove(object sender, TouchEventArgs e)
    {
        if (TryForwardWindowCoreTouchMove(e, out _))
        {
            e.Handled = true;
            return;
        }

        if (_dragTouchDevice?.Captured != _coreButton)
        {
            return;
        }

        if (e.TouchDevice?.Id != _coreActiveTouchId || !_corePointerTracking || _hostCanvas == null)
        {
            return;
        }

        ProcessCorePointerMove(e.GetTouchPoint(_hostCanvas).Position);
    }

    /// <summary>
    /// Pen moves captured by the core are handled here only for the tracked stylus id and only when
    /// no touch is tracked.
    /// </summary>
    private void OnCoreDragStylusMove(object sender, StylusEventArgs e)
    {
        if (TryForwardWindowCoreStylusMove(e, out _))
        {
            e.Handled = true;
            return;
        }

        if (_dragStylusDevice?.Captured != _coreButton)
        {
            return;
        }

        if (e.StylusDevice?.Id != _coreActiveStylusId || !_corePointerTracking || _hostCanvas == null)
        {
            return;
        }

        if (_coreActiveTouchId.HasValue)
        {
            return;
        }

        ProcessCorePointerMove(e.GetPosition(_hostCanvas));
    }

    /// <summary>
    /// Absolute, not incremental: anchor = anchor at press + (pointer − press point), then clamped.
    /// With anchor (960, 960), press (970, 965) and pointer (1070, 905), the anchor becomes (1060,
    /// 900). That value also becomes the resting center and clears any fit shift.
    /// </summary>
    private void ApplyCoreDrag(Point pointer)
    {
        var delta = pointer - _dragPointerStart;
        _anchorCenter = new Point(_dragAnchorStart.X + delta.X, _dragAnchorStart.Y + delta.Y);
        _hasSavedAnchorCenter = true;
        ClampAnchorToBounds();
        _restingAnchorCenter = _anchorCenter;
        _hasRestingAnchorCenter = true;
        _expandAnchorAdjusted = false;
        LayoutCoreOnly(animate: false);
    }

    /// <summary>
    /// A mouse release on the core toggles unless a drag happened. It is ignored unless the gesture
    /// came from the mouse.
    /// </summary>
    private void OnCoreDragPointerUp(object sender, MouseButtonEventArgs e)
    {
        if (!_coreActiveMouse)
        {
            return;
        }

        FinalizeCorePointerUp(!_suppressCoreClick);
    }

    private void OnCoreDragTouchUp(object sender, TouchEventArgs e)
    {
        if (TryForwardWindowCoreTouchUp(e, out _))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Tries the shared stylus-up rules first. Then it closes a core-captured pen gesture for the
    /// tracked id when no touch is tracked.
    /// </summary>
    private void OnCoreDragStylusUp(object sender, StylusEventArgs e)
    {
        if (TryForwardWindowCoreStylusUp(e, out _))
        {
            e.Handled = true;
            return;
        }

        if (e.StylusDevice?.Id != _coreActiveStylusId)
        {
            return;
        }

        if (_coreActiveTouchId.HasValue)
        {
            return;
        }

        FinalizeCorePointerUp(!_suppressCoreClick);
    }

    private void FinishCoreDragGesture()
    {
        ReleaseCoreCaptures();
        ClearCorePointerState();
    }

    /// <summary>
    /// Releases mouse capture from the core, touch capture from the host (or from the core), and
    /// stylus capture, then drops the device references. Exceptions from the touch release are
    /// ignored.
    /// </summary>
    private void ReleaseCoreCaptures()
    {
        if (_coreButton != null && _coreButton.IsMouseCaptured)
        {
            _coreButton.ReleaseMouseCapture();
        }

        if (_dragTouchDevice != null)
        {
            try
            {
                if (_hostCanvas != null)
                {
                    _hostCanvas.ReleaseTouchCapture(_dragTouchDevice);
                }
                else if (_coreButton != null)
                {
                    _coreButton.ReleaseTouchCapture(_dragTouchDevice);
                }
            }
            catch (InvalidOperationException)
            {
            }

            _dragTouchDevice = null;
        }

        if (_dragStylusDevice != null)
        {
            _dragStylusDevice.Capture(null);
            _dragStylusDevice = null;
        }
    }

    /// <summary>
    /// Replays a deferred core appear once the core, the host and a positive size all exist.
    /// Returns true so the caller skips its own relayout.
    /// </summary>
    private bool TryCompletePendingCoreAppear()
    {
        if (_pendingCoreAppearComplete == null)
        {
            return false;
        }

        if (_coreButton == null || _hostCanvas == null || HostWidth <= 0 || HostHeight <= 0)
        {
            return false;
        }

        EnsureAnchorForShow();
        var afterAppear = _pendingCoreAppearComplete;
        var animate = _pendingCoreAppearAnimate;
        _pendingCoreAppearComplete = null;
        LayoutCoreOnly(animate, afterAppear);
        return true;
    }

    /// <summary>
    /// Places the core at the anchor and hides all petals. Without a core, a host or a size, the
    /// callback and animate flag are stored for TryCompletePendingCoreAppear instead.
    /// </summary>
    private void LayoutCoreOnly(bool animate, Action? onCoreAppearComplete = null)
    {
        if (_coreButton == null || _hostCanvas == null)
        {
            if (onCoreAppearComplete != null)
            {
                _pendingCoreAppearComplete = onCoreAppearComplete;
                _pendingCoreAppearAnimate = animate;
            }

            return;
        }

        if (HostWidth <= 0 || HostHeight <= 0)
        {
            if (onCoreAppearComplete != null)
            {
                _pendingCoreAppearComplete = onCoreAppearComplete;
                _pendingCoreAppearAnimate = animate;
            }

            return;
        }

        _pendingCoreAppearComplete = null;

        PrepareCoreElement(_coreButton);
        Canvas.SetLeft(_coreButton, _anchorCenter.X - EdgeMargin);
        Canvas.SetTop(_coreButton, _anchorCenter.Y - EdgeMargin);

        foreach (var petal in _petalButtons)
        {
            petal.IsHitTestVisible = false;
            petal.Opacity = 0;
            petal.Visibility = Visibility.Collapsed;
        }

        if (animate)
        {
            AnimateCoreAppear(onCoreAppearComplete);
        }
        else
        {
            SetCoreVisualState(_coreButton, opacity: 1d, scale: 1d);
            onCoreAppearComplete?.Invoke();
        }
    }

    /// <summary>
    /// Animated layout hands off to AnimatePetalsExpand. The instant path places the core at the
    /// fitted center and every petal at its final spot, fully visible and hittable.
    /// </summary>
    private void LayoutPetals(bool animate)
    {
        if (animate)
        {
            AnimatePetalsExpand();
            return;
        }

        if (_hostCanvas == null)
        {
            return;
        }

        if (!_floatingAnnotationMode && _coreButton == null)
        {
            return;
        }

        if (HostWidth <= 0 || HostHeight <= 0)
        {
            return;
        }

        ApplyAllPetalProxyChrome();
        var positions = ComputePetalPositions(out var cx, out var cy);
        // A count mismatch means the spiral parameters could not be built. Layout is skipped and
        // the petals keep their previous state.
        if (positions.Count != _petalButtons.Count)
        {
            return;
        }

        // The core is drawn at (cx, cy), the fitted anchor the positions were computed from.
        if (_coreButton != null)
        {
            PrepareCoreElement(_coreButton);
            ClearCorePositionMotion(_coreButton);
            Canvas.SetLeft(_coreButton, cx - EdgeMargin);
            Canvas.SetTop(_coreButton, cy - EdgeMargin);
            SetCoreVisualState(_coreButton, opacity: 1d, scale: 1d);
        }

        for (var i = 0; i < _petalButtons.Count; i++)
        {
            var petal = _petalButtons[i];
            var (left, top) = positions[i];
            ClearPetalMotion(petal);
            PreparePetalElement(petal);
            Canvas.SetLeft(petal, left);
            Canvas.SetTop(petal, top);
            SetPetalVisualState(petal, opacity: 1d, scale: 1d);
            petal.IsHitTestVisible = true;
        }

        NotifyFloatingPetalsLayoutChangedIfNeeded();
    }

    /// <summary>
    /// Marks the layout busy and bumps both generations, then moves each petal from the resting
    /// center to its spiral slot. The core is drawn at the resting center and slides to the fitted
    /// center when the two differ by more than 0.5 dip.
    /// </summary>
    private void AnimatePetalsExpand()
    {
        if (_hostCanvas == null)
        {
            DesktopAnnotationInputDebug.LogBloom("AnimatePetalsExpand SKIP hostCanvas=null");
            return;
        }

        if (!_floatingAnnotationMode && _coreButton == null)
        {
            DesktopAnnotationInputDebug.LogBloom("AnimatePetalsExpand SKIP no coreButton (main window)");
            return;
        }

        if (HostWidth <= 0 || HostHeight <= 0)
        {
            DesktopAnnotationInputDebug.LogBloom(
                $"AnimatePetalsExpand SKIP hostSize={HostWidth:F0}x{HostHeight:F0} (layout not ready)");
            return;
        }

        _petalLayoutBusy = true;
        _petalMotionGeneration++;
        _coreSlideGeneration++;
        ApplyAllPetalProxyChrome();
        var positions = ComputePetalPositions(out var cx, out var cy);
        if (positions.Count != _petalButtons.Count)
        {
            DesktopAnnotationInputDebug.LogBloom(
                $"AnimatePetalsExpand SKIP positionMismatch positions={positions.Count} " +
                $"petals={_petalButtons.Count} anchor=({cx:F0},{cy:F0})");
            _petalLayoutBusy = false;
            return;
        }

        if (_petalButtons.Count == 0)
        {
            DesktopAnnotationInputDebug.LogBloom("AnimatePetalsExpand SKIP petalButtons=0");
            _petalLayoutBusy = false;
            return;
        }

        // With no resting center recorded, the petals start from the fitted center and no slide
        // happens.
        var restingCenter = _hasRestingAnchorCenter ? _restingAnchorCenter : new Point(cx, cy);
        var startLeft = restingCenter.X - 23d;
        var startTop = restingCenter.Y - 23d;
        var slideCore = Math.Abs(restingCenter.X - cx) > 0.5 || Math.Abs(restingCenter.Y - cy) > 0.5;
        DesktopAnnotationInputDebug.LogBloom(
            $"AnimatePetalsExpand start petals={_petalButtons.Count} " +
            $"resting=({restingCenter.X:F0},{restingCenter.Y:F0}) target=({cx:F0},{cy:F0}) slide={slideCore}");

        if (_coreButton != null)
        {
            PrepareCoreElement(_coreButton);
            ClearCorePositionMotion(_coreButton);
            Canvas.SetLeft(_coreButton, restingCenter.X - EdgeMargin);
            Canvas.SetTop(_coreButton, restingCenter.Y - EdgeMargin);
            SetCoreVisualState(_coreButton, opacity: 1d, scale: 1d);
            if (slideCore)
            {
                AnimateCoreSlide(restingCenter, new Point(cx, cy), AnimMs, null);
            }
        }
        else if (_floatingAnnotationMode && slideCore)
        {
            AnimateFloatingCoreNudge?.Invoke(_expandNudgeApplied.X, _expandNudgeApplied.Y, AnimMs, null);
        }

        // Countdown over completions: only the last one re-enables hit testing, snaps the core and
        // clears the busy flag. Interrupted runs never reach zero, because their stale completions
        // are ignored by generation.
        var remaining = _petalButtons.Count;
        for (var i = 0; i < _petalButtons.Count; i++)
        {
            var petal = _petalButtons[i];
            var (toLeft, toTop) = positions[i];
            _petalTargetByButton.TryGetValue(petal, out var petalTarget);
            if (i == 0 || i == _petalButtons.Count - 1)
            {
                DesktopAnnotationInputDebug.LogBloom(
                    $"AnimatePetalsExpand petal[{i}] tgt={DesktopAnnotationInputDebug.Btn(petalTarget)} " +
                    $"from=({startLeft:F0},{startTop:F0}) to=({toLeft:F0},{toTop:F0}) delay={i * PetalExpandStaggerMs}ms");
            }
            PreparePetalElement(petal);
            Canvas.SetLeft(petal, startLeft);
            Canvas.SetTop(petal, startTop);
            SetPetalVisualState(petal, opacity: 0d, scale: PetalMotionScale);
            petal.IsHitTestVisible = false;

            // Delay grows by 16 ms per index, and BackEase overshoots slightly as each petal
            // arrives.
            AnimatePetalMotion(petal, startLeft, startTop, toLeft, toTop, from: PetalMotionScale, to: 1d, fromOpacity: 0d, toOpacity: 1d, delayMs: i * PetalExpandStaggerMs, easeOut: true, onComplete: () =>
            {
                remaining--;
                if (remaining > 0)
                {
                    return;
                }

                foreach (var btn in _petalButtons)
                {
                    btn.IsHitTestVisible = true;
                }

                if (_coreButton != null)
                {
                    // Snaps the core to the fitted center so it ends there even if its slide was
                    // cancelled.
                    SnapCoreVisualTo(new Point(cx, cy));
                }

                _petalLayoutBusy = false;
                if (_floatingAnnotationMode)
                {
                    DesktopAnnotationInputDebug.LogBloom(
                        $"AnimatePetalsExpand DONE petals={_petalButtons.Count} " +
                        $"firstOpacity={_petalButtons[0].Opacity:F2} firstVis={_petalButtons[0].Visibility}");
                    ApplyAllPetalProxyChrome();
                    foreach (var pb in _petalButtons)
                    {
                        pb.InvalidateVisual();
                    }

                    _hostCanvas?.InvalidateVisual();
                    LogFloatingVisualState("AnimateExpandDone");
                    FloatingPetalsLayoutChanged?.Invoke();
                }
            });
        }
    }

    /// <summary>
    /// Raises the floating layout event only for an expanded floating bloom.
    /// </summary>
    private void NotifyFloatingPetalsLayoutChangedIfNeeded()
    {
        if (_floatingAnnotationMode && _petalsExpanded)
        {
            FloatingPetalsLayoutChanged?.Invoke();
        }
    }

    /// <summary>
    /// Shrinks the visible petals into the resting center and slides the core there too.
    /// CompleteCollapse then hides all petals, restores the resting anchor and clears the busy
    /// flag. Without a host, the callback runs immediately.
    /// </summary>
    private void AnimatePetalsCollapse(Action? onComplete = null)
    {
        if (_hostCanvas == null)
        {
            onComplete?.Invoke();
            return;
        }

        _petalLayoutBusy = true;
        _petalMotionGeneration++;
        _coreSlideGeneration++;

        // Moves from the drawn core center (or the anchor, if unknown) to the resting center.
        // Petals aim at the top-left of a 46-dip box around it.
        var core = TryGetCoreVisualCenter();
        var from = core ?? _anchorCenter;
        var to = _hasRestingAnchorCenter ? _restingAnchorCenter : _anchorCenter;
        var toLeft = to.X - 23d;
        var toTop = to.Y - 23d;
        var slideCore = Math.Abs(from.X - to.X) > 0.5 || Math.Abs(from.Y - to.Y) > 0.5;
        // Only petals that are actually visible animate. An empty list skips straight to
        // completion, after the slide if one is needed.
        var activePetals = new List<Button>();

        foreach (var petal in _petalButtons)
        {
            if (petal.Visibility == Visibility.Visible && petal.Opacity > 0.01)
            {
                activePetals.Add(petal);
            }
        }

        // Main mode re-lays the core at the resting anchor without animation. Floating mode
        // restores the nudge only when a slide happened. A supplied onComplete replaces the
        // main-mode absorb pulse.
        void CompleteCollapse()
        {
            foreach (var cleanup in _petalButtons)
            {
                ClearPetalMotion(cleanup);
                cleanup.Opacity = 0;
                cleanup.Visibility = Visibility.Collapsed;
                cleanup.IsHitTestVisible = false;
            }

            if (_hasRestingAnchorCenter)
            {
                _anchorCenter = _restingAnchorCenter;
            }

            _expandAnchorAdjusted = false;
            _expandNudgeApplied = default;
            if (_floatingAnnotationMode)
            {
                if (slideCore)
                {
                    ApplyFloatingCoreNudgeInstantResting();
                }
            }
            else
            {
                UpdateCorePresentation();
                LayoutCoreOnly(animate: false);
            }

            _petalLayoutBusy = false;
            if (_floatingAnnotationMode)
            {
                DesktopAnnotationInputDebug.LogBloom(
                    $"AnimatePetalsCollapse DONE activeBefore={activePetals.Count}");
                LogFloatingVisualState("CollapseDone");
            }
            if (onComplete != null)
            {
                onComplete.Invoke();
            }
            else if (!_floatingAnnotationMode)
            {
                AnimateCoreAbsorbPulse();
            }
        }

        if (activePetals.Count == 0)
        {
            DesktopAnnotationInputDebug.LogBloom(
                $"AnimatePetalsCollapse SKIP no visible petals active=0 expanded={_petalsExpanded}");
            if (slideCore)
            {
                BeginCoreSlideToResting(from, to, onComplete: CompleteCollapse);
                return;
            }

            CompleteCollapse();
            return;
        }

        DesktopAnnotationInputDebug.LogBloom(
            $"AnimatePetalsCollapse begin active={activePetals.Count} " +
            $"from=({from.X:F0},{from.Y:F0}) to=({to.X:F0},{to.Y:F0}) slide={slideCore}");
        LogFloatingVisualState("CollapseAnimBegin");

        // The slide runs without a callback; the petal countdown drives completion.
        if (slideCore)
        {
            BeginCoreSlideToResting(from, to, onComplete: null);
        }

        var remaining = activePetals.Count;

        // Reverse stagger by original index: with 7 petals, index 6 starts at once and index 0
        // starts after 6 × 12 = 72 ms.
        for (var i = 0; i < activePetals.Count; i++)
        {
            var petal = activePetals[i];
            var index = _petalButtons.IndexOf(petal);
            var delay = (_petalButtons.Count - 1 - index) * PetalCollapseStaggerMs;
            petal.IsHitTestVisible = false;

            AnimatePetalMotion(petal, Canvas.GetLeft(petal), Canvas.GetTop(petal), toLeft, toTop, from: 1d, to: PetalMotionScale, fromOpacity: petal.Opacity, toOpacity: 0d, delayMs: delay, easeOut: false, onComplete: () =>
            {
                remaining--;
                if (remaining > 0)
                {
                    return;
                }

                CompleteCollapse();
            });
        }
    }

    /// <summary>
    /// 플로팅(데스크톱 어노테이션): 코어 중심 t=0(0° 방향), 버튼 간 <b>원호(호) 길이</b>가 항상
    /// <paramref name="minCenterSpacing"/> 이상(코드 상 최소 50dip). 한 나선(L(s) 등간격)만 따른다.
    /// 작은 창에서는 적합 끝점을 찾아 40dip 중심간 간격을 물리적으로 보장한다.
    /// 펼침 중엔 링크·펫만(데스크톱 그림 없음)으로 클릭이 뒤 네이티브/캔버스에 묻히지 않도록 한다.
    /// 캔버스: z=300(펫), z=301(코어).
    /// </summary>
    private static double[] ResolveFloatingAnnotationSpiralParameters(
        int count,
        double radiusNear,
        double radiusFar,
        double minCenterSpacing,
        double layoutScale)
    {
        // Samples one extra slot and drops the first, so no petal sits at the core position. For 7
        // petals, 8 parameters are built and indices 1 to 7 are returned.
        if (count <= 0)
        {
            return Array.Empty<double>();
        }

        var totalSlots = count + FloatingAnnotationSpiralStartOffset;
        var pathEnd = ResolveSpiralPathEnd(totalSlots, radiusNear, radiusFar, minCenterSpacing, layoutScale);
        var fromOrigin = SampleSpiralParametersByArcLength(
            totalSlots,
            radiusNear,
            radiusFar,
            minCenterSpacing,
            pathEnd,
            layoutScale);
        var result = new double[count];
        for (var i = 0; i < count; i++)
        {
            result[i] = fromOrigin[i + FloatingAnnotationSpiralStartOffset];
        }

        return result;
    }

    /// <summary>
    /// 펼침 중엔 코어=슬라이드 접힌 기준(_restingAnchorCenter). 펼칠 때 나선 척력(50dip)에 의해
    /// 마지막 화살표가 코어와 겹치지 않게 종이+펫 전체를 우·하(4)·좌·상(3) 초과만큼 Min-Shift 여백한다.
    /// 코어만 접힘 기준을 유지해 펼쳐짐과 정지 위치가 일치한다.
    /// </summary>
    private void PrepareExpandedPetalAnchor(bool instant = true)
    {
        // Floating: undo the nudge, re-read the anchor and use it as the resting center. Main: if
        // no fit is active, the clamped current anchor becomes the resting center; otherwise the
        // existing resting center is re-clamped and reused. Either way, the fit shift is applied
        // afterwards.
        if (HostWidth <= 0 || HostHeight <= 0)
        {
            return;
        }

        if (_floatingAnnotationMode)
        {
            RestoreFloatingCoreNudge?.Invoke();
            SyncFloatingAnchor();
            _restingAnchorCenter = _anchorCenter;
            _hasRestingAnchorCenter = true;
            _expandAnchorAdjusted = false;
            _expandNudgeApplied = default;
        }
        else if (!_hasRestingAnchorCenter || !_expandAnchorAdjusted)
        {
            ClampAnchorToBounds();
            _restingAnchorCenter = _anchorCenter;
            _hasRestingAnchorCenter = true;
        }
        else
        {
            _anchorCenter = _restingAnchorCenter;
            ClampAnchorToBounds();
            _restingAnchorCenter = _anchorCenter;
        }

        ApplyExpandAnchorFitFromResting(instant);
    }

    /// <summary>
    /// 플로팅: 드래그/nudge animate 직후 <c>UI</c>가 코어 바퀴축에 안착했을 때, 재펼침 앵커 기준을 맞춤. 닿지 않으면 no-op.
    /// </summary>
    public void AbsorbFloatingAnchorAsResting()
    {
        // Floating only: commits the nudge, re-reads the anchor and makes it the resting center,
        // with no fit active.
        if (!_floatingAnnotationMode)
        {
            return;
        }

        CommitFloatingCoreNudge?.Invoke();
        SyncFloatingAnchor();
        _restingAnchorCenter = _anchorCenter;
        _hasRestingAnchorCenter = true;
        _expandAnchorAdjusted = false;
        _expandNudgeApplied = default;
    }

    /// <summary>
    /// Fits from the resting center: adds the bounding-box shift, clamps the target, then
    /// recomputes the shift from the clamped point, so it records only what was actually applied.
    /// Shifts of 0.5 dip or less count as none.
    /// </summary>
    private void ApplyExpandAnchorFitFromResting(bool instant = false)
    {
        var resting = _hasRestingAnchorCenter ? _restingAnchorCenter : _anchorCenter;
        var nudge = ComputePetalFitShift(resting);
        var target = new Point(resting.X + nudge.X, resting.Y + nudge.Y);
        target = ClampAnchorPoint(target);
        nudge = new Vector(target.X - resting.X, target.Y - resting.Y);

        _expandNudgeApplied = nudge;
        _expandAnchorAdjusted = Math.Abs(nudge.X) > 0.5 || Math.Abs(nudge.Y) > 0.5;
        _anchorCenter = target;

        // Instant: floating mode applies or restores the nudge, re-reads the anchor and then keeps
        // the computed target, while main mode snaps the core. Animated main-mode runs keep the
        // core at the resting spot for the later slide.
        if (instant)
        {
            if (_floatingAnnotationMode)
            {
                if (_expandAnchorAdjusted)
                {
                    ApplyFloatingCoreNudge?.Invoke(nudge.X, nudge.Y);
                }
                else
                {
                    RestoreFloatingCoreNudge?.Invoke();
                }

                SyncFloatingAnchor();
                _anchorCenter = target;
            }
            else
            {
                SnapCoreVisualTo(target);
            }
        }
        else if (!_floatingAnnotationMode)
        {
            SnapCoreVisualTo(resting);
        }

        if (_expandAnchorAdjusted)
        {
            DesktopAnnotationInputDebug.LogBloom(
                $"ExpandAnchorFit resting=({resting.X:F0},{resting.Y:F0}) " +
                $"target=({target.X:F0},{target.Y:F0}) nudge=({nudge.X:F0},{nudge.Y:F0}) " +
                $"instantVisual={instant}");
        }
    }

    /// <summary>
    /// Cancels core slides and restores the resting anchor. In main mode with a sized host, it also
    /// snaps the core back.
    /// </summary>
    private void ClearExpandAnchorAdjustment(bool restoreVisual = true)
    {
        _coreSlideGeneration++;
        if (_floatingAnnotationMode && restoreVisual)
        {
            RestoreFloatingCoreNudge?.Invoke();
        }

        if (_hasRestingAnchorCenter)
        {
            _anchorCenter = _restingAnchorCenter;
        }

        if (restoreVisual && !_floatingAnnotationMode && _coreButton != null && _hostCanvas != null &&
            HostWidth > 0 && HostHeight > 0)
        {
            ClampAnchorToBounds();
            SnapCoreVisualTo(_anchorCenter);
        }

        _expandAnchorAdjusted = false;
        _expandNudgeApplied = default;
    }


    /// <summary>코어가 재펼침 앵커에 코어 바퀴축에 정지(접힘 팁)으로 잔상 방지.</summary>
    private void BeginCoreSlideToResting(
        Point from,
        Point to,
        Action? onComplete)
    {
        // Floating mode animates the external nudge back to zero. When no delegate is set, the
        // callback runs immediately so the collapse still completes.
        if (_floatingAnnotationMode)
        {
            AnimateFloatingCoreNudge?.Invoke(0d, 0d, AnimMs, onComplete);
            if (AnimateFloatingCoreNudge == null)
            {
                onComplete?.Invoke();
            }

            return;
        }

        AnimateCoreSlide(from, to, AnimMs, onComplete);
    }

    /// <summary>
    /// Instant floating reset: restore the nudge, then use the resting center, or re-read the
    /// anchor when there is none.
    /// </summary>
    private void ApplyFloatingCoreNudgeInstantResting()
    {
        RestoreFloatingCoreNudge?.Invoke();
        if (_hasRestingAnchorCenter)
        {
            _anchorCenter = _restingAnchorCenter;
        }
        else
        {
            SyncFloatingAnchor();
        }
    }
    /// <summary>
    /// Cancels position animations before writing Left/Top, so held animation values do not
    /// override the new position.
    /// </summary>
    private void SnapCoreVisualTo(Point center)
    {
        if (_coreButton == null)
        {
            return;
        }

        ClearCorePositionMotion(_coreButton);
        Canvas.SetLeft(_coreButton, center.X - EdgeMargin);
        Canvas.SetTop(_coreButton, center.Y - EdgeMargin);
    }

    /// <summary>
    /// Floating: the resolver's result, or null if it throws. Main: the center derived from the
    /// Canvas position, or null while that is unset.
    /// </summary>
    private Point? TryGetCoreVisualCenter()
    {
        if (_floatingAnnotationMode)
        {
            if (_floatingResolveAnchorInHost == null)
            {
                return null;
            }

            try
            {
                return _floatingResolveAnchorInHost();
            }
            catch
            {
                return null;
            }
        }

        if (_coreButton == null)
        {
            return null;
        }

        var left = Canvas.GetLeft(_coreButton);
        var top = Canvas.GetTop(_coreButton);
        if (double.IsNaN(left) || double.IsNaN(top))
        {
            return null;
        }

        return new Point(left + EdgeMargin, top + EdgeMargin);
    }

    /// <summary>
    /// Slides the core with ease-in-out; differences of 0.5 dip or less snap instantly. A fresh
    /// slide generation lets a newer slide or collapse cancel this slide's settle step.
    /// </summary>
    private void AnimateCoreSlide(Point from, Point to, int durationMs, Action? onComplete)
    {
        if (_coreButton == null)
        {
            onComplete?.Invoke();
            return;
        }

        if (Math.Abs(from.X - to.X) <= 0.5 && Math.Abs(from.Y - to.Y) <= 0.5)
        {
            SnapCoreVisualTo(to);
            onComplete?.Invoke();
            return;
        }

        var generation = ++_coreSlideGeneration;
        PrepareCoreElement(_coreButton);
        ClearCorePositionMotion(_coreButton);
        Canvas.SetLeft(_coreButton, from.X - EdgeMargin);
        Canvas.SetTop(_coreButton, from.Y - EdgeMargin);

        var duration = TimeSpan.FromMilliseconds(durationMs);
        var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

        var targetLeft = to.X - EdgeMargin;
        var targetTop = to.Y - EdgeMargin;
        var leftAnimation = new DoubleAnimation(Canvas.GetLeft(_coreButton), targetLeft, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };
        var topAnimation = new DoubleAnimation(Canvas.GetTop(_coreButton), targetTop, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.Stop
        };

        // Both axis animations complete and call SettleOnTarget; this flag makes the snap and
        // callback run once.
        var completed = false;
        void SettleOnTarget()
        {
            if (completed || generation != _coreSlideGeneration)
            {
                return;
            }

            completed = true;
            SnapCoreVisualTo(to);
            onComplete?.Invoke();
        }

        leftAnimation.Completed += (_, _) => SettleOnTarget();
        topAnimation.Completed += (_, _) => SettleOnTarget();

        _coreButton.BeginAnimation(Canvas.LeftProperty, leftAnimation);
        _coreButton.BeginAnimation(Canvas.TopProperty, topAnimation);
    }

    /// <summary>
    /// Reads the current Left/Top, including any animated value, removes the animations and writes
    /// the values back. The core stays where it was drawn instead of jumping to its base value.
    /// </summary>
    private static void ClearCorePositionMotion(Button core)
    {
        var savedLeft = Canvas.GetLeft(core);
        var savedTop = Canvas.GetTop(core);
        core.BeginAnimation(Canvas.LeftProperty, null);
        core.BeginAnimation(Canvas.TopProperty, null);
        if (!double.IsNaN(savedLeft))
        {
            Canvas.SetLeft(core, savedLeft);
        }

        if (!double.IsNaN(savedTop))
        {
            Canvas.SetTop(core, savedTop);
        }
    }

    /// <summary>
    /// Builds the ring's bounding box around the anchor (the core box ±28 plus each petal ±23).
    /// Returns the per-axis shift that brings the box inside the host, inset by 28 on every side.
    /// </summary>
    private Vector ComputePetalFitShift(Point anchor)
    {
        // 펼침 앵커 보정은 실제 펫 타원(46×46dip)의 bbox 외곽만 사용한다.
        var count = _petalButtons.Count;
        if (count == 0 || HostWidth <= 0 || HostHeight <= 0)
        {
            return default;
        }

        if (!TryBuildSpiralParameters(count, out _, out var radiusNear, out var radiusFar, out var s))
        {
            return default;
        }

        var petalSpread = PetalSize * 0.5;
        var ccx = anchor.X;
        var ccy = anchor.Y;
        var mostLeft = ccx - EdgeMargin;
        var mostRight = ccx + EdgeMargin;
        var mostTop = ccy - EdgeMargin;
        var mostBottom = ccy + EdgeMargin;
        for (var i = 0; i < count; i++)
        {
            var pos = SampleSpiralPoint(s[i], ccx, ccy, radiusNear, radiusFar);
            mostLeft = Math.Min(mostLeft, pos.X - petalSpread);
            mostRight = Math.Max(mostRight, pos.X + petalSpread);
            mostTop = Math.Min(mostTop, pos.Y - petalSpread);
            mostBottom = Math.Max(mostBottom, pos.Y + petalSpread);
        }

        var boundLeft = EdgeMargin;
        var boundTop = EdgeMargin;
        var boundRight = Math.Max(boundLeft, HostWidth - EdgeMargin);
        var boundBottom = Math.Max(boundTop, HostHeight - EdgeMargin);
        var nudgeX = ComputeAxisFitShift(mostLeft, mostRight, boundLeft, boundRight);
        var nudgeY = ComputeAxisFitShift(mostTop, mostBottom, boundTop, boundBottom);
        return new Vector(nudgeX, nudgeY);
    }

    /// <summary>
    /// When the content is smaller than the bounds, it is pushed right or down if it overflows the
    /// low edge, then left or up if it overflows the high edge, and the high edge wins. With bounds
    /// [28, 772]: content [10, 300] gives +18; content [500, 800] gives −28.
    /// </summary>
    private static double ComputeAxisFitShift(
        double contentMin,
        double contentMax,
        double viewMin,
        double viewMax)
    {
        var len = contentMax - contentMin;
        var boundLen = viewMax - viewMin;
        if (boundLen <= 0)
        {
            return 0;
        }

        // 폭·높이가 여백보다 크면: 중앙 정렬(양쪽 균등 초과). Min-Shift이면 둘 중 하나만 맞추고 코어가 눈 밖으로.
        if (len >= boundLen)
        {
            // Centered: with bounds [28, 328] and content [0, 400], shift = 178 − 200 = −22, which
            // leaves an overflow of 50 on each side.
            return viewMin + boundLen / 2 - (contentMin + contentMax) / 2;
        }

        double shift = 0;
        if (contentMin < viewMin)
        {
            shift = viewMin - contentMin;
        }

        // 좌상 경계 보정 뒤에도 우하 벽이 막히면 끝만 충족.
        if (contentMax + shift > viewMax)
        {
            shift = viewMax - contentMax;
        }

        return shift;
    }

    /// <summary>
    /// Shared by layout and fitting. Radii 58 and 118 and the 50-dip minimum spacing all scale by
    /// the layout scale, and floating mode drops the first slot. Returns false when the parameter
    /// count differs from the petal count.
    /// </summary>
    private bool TryBuildSpiralParameters(int count, out double layoutScale, out double radiusNear, out double radiusFar, out double[] sValues)
    {
        layoutScale = ResolveBloomSpiralLayoutScale();
        radiusNear = PetalSpiralRadiusNear * layoutScale;
        radiusFar = PetalSpiralRadiusFar * layoutScale;
        var minCenterSpacing = 50d * layoutScale;

        if (_floatingAnnotationMode)
        {
            sValues = ResolveFloatingAnnotationSpiralParameters(count, radiusNear, radiusFar, minCenterSpacing, layoutScale);
        }
        else
        {
            var pathEnd = ResolveSpiralPathEnd(count, radiusNear, radiusFar, minCenterSpacing, layoutScale);
            sValues = SampleSpiralParametersByArcLength(
                count,
                radiusNear,
                radiusFar,
                minCenterSpacing,
                pathEnd,
                layoutScale);
        }

        return sValues.Length == count;
    }

    /// <summary>
    /// Positions are relative to the current anchor, so an expansion must fit the anchor before
    /// calling this. Each spiral point becomes a top-left corner by subtracting 23.
    /// </summary>
    private List<(double left, double top)> ComputePetalPositions(out double cx, out double cy)
    {
        cx = _anchorCenter.X;
        cy = _anchorCenter.Y;
        var totalShown = _petalButtons.Count;
        var positions = new List<(double left, double top)>(totalShown);
        if (totalShown == 0)
        {
            return positions;
        }

        if (!TryBuildSpiralParameters(totalShown, out _, out var radiusNear, out var radiusFar, out var parameters))
        {
            return positions;
        }

        for (var i = 0; i < totalShown; i++)
        {
            var pos = SampleSpiralPoint(parameters[i], cx, cy, radiusNear, radiusFar);
            // Subtracting half of PetalSize centers the 46-dip petal on the spiral point.
            positions.Add((pos.X - 23d, pos.Y - 23d));
        }

        if (_floatingAnnotationMode && positions.Count > 0)
        {
            var (left0, top0) = positions[0];
            var (left1, top1) = positions[positions.Count - 1];
            DesktopAnnotationInputDebug.LogBloom(
                $"ComputePetalPositions anchor=({cx:F0},{cy:F0}) count={totalShown} " +
                $"first=({left0:F0},{top0:F0}) last=({left1:F0},{top1:F0}) " +
                $"host={HostWidth:F0}x{HostHeight:F0} shifted={_expandAnchorAdjusted}");
        }

        return positions;
    }

    /// <summary>
    /// 간격이 줄어들지 않도록 같은 나선 <c>s</c> 범위 안에서 호 길이 N이 간격과 같아지는 지점을 이분 탐색.
    /// <paramref name="pathEnd"/>는 중심간 배열 합이 모자랄 때 <see cref="ResolveSpiralPathEnd"/>가 반환.
    /// <paramref name="count"/>+<paramref name="layoutScale"/>로 반경 상수를 넘겨 준다.
    /// </summary>
    private static double[] SampleSpiralParametersByArcLength(int count, double radiusNear, double radiusFar, double minCenterSpacing, double pathEnd, double layoutScale)
    {
        // Walks the spiral from the start parameter, placing each next petal at the smallest s
        // whose arc length from the previous petal reaches the spacing. When the remaining path is
        // too short, petals stack at pathEnd.
        if (count <= 0)
        {
            return Array.Empty<double>();
        }

        if (count == 1)
        {
            return new[] { ResolveSpiralPathStart(radiusNear, radiusFar, layoutScale) };
        }

        var s = new double[count];
        s[0] = ResolveSpiralPathStart(radiusNear, radiusFar, layoutScale);
        for (var i = 1; i < count; i++)
        {
            s[i] = FindSpiralParameterForArcLength(s[i - 1], minCenterSpacing, pathEnd, radiusNear, radiusFar);
        }

        return s;
    }

    /// <summary>
    /// Tries path ends 1.00, 1.04 and so on up to 1.28, and keeps the first on which every petal
    /// fits with full spacing. If none fits, it uses the maximum.
    /// </summary>
    private static double ResolveSpiralPathEnd(int count, double radiusNear, double radiusFar, double minCenterSpacing, double layoutScale)
    {
        if (count <= 1)
        {
            return PetalSpiralPathEnd;
        }

        // The small epsilon keeps 1.28 in the loop despite floating-point error from repeatedly
        // adding 0.04.
        for (var pathEnd = PetalSpiralPathEnd; pathEnd <= PetalSpiralPathEndMax + 1e-9; pathEnd += 0.04)
        {
            if (CanFitPetalsOnSpiral(count, radiusNear, radiusFar, minCenterSpacing, pathEnd, layoutScale))
            {
                return pathEnd;
            }
        }

        return PetalSpiralPathEndMax;
    }

    /// <summary>
    /// Simulates placement and fails as soon as the arc left between the current petal and pathEnd
    /// is shorter than one spacing.
    /// </summary>
    private static bool CanFitPetalsOnSpiral(int count, double radiusNear, double radiusFar, double minCenterSpacing, double pathEnd, double layoutScale)
    {
        var current = ResolveSpiralPathStart(radiusNear, radiusFar, layoutScale);
        for (var i = 1; i < count; i++)
        {
            var length = MeasureSpiralArcLength(current, pathEnd, radiusNear, radiusFar);
            const double arcEps = 1e-6;
            if (length + arcEps < minCenterSpacing)
            {
                return false;
            }

            current = FindSpiralParameterForArcLength(current, minCenterSpacing, pathEnd, radiusNear, radiusFar);
        }

        return true;
    }

    /// <summary>
    /// Advances in 0.02 steps until the radius reaches 55 × scale. Because SpiralRadiusAt gives 58
    /// × scale for any s ≤ 0, the start stays at −0.26 with these constants.
    /// </summary>
    private static double ResolveSpiralPathStart(double radiusNear, double radiusFar, double layoutScale)
    {
        var minRadius = 55d * layoutScale;
        var start = PetalSpiralPathStart;
        while (start < 1d && SpiralRadiusAt(start, radiusNear, radiusFar) < minRadius)
        {
            start += 0.02;
        }

        return start;
    }

    /// <summary>sFrom부터 L(s)가 targetArcLength 포함할 때까지의 최소 s_end.</summary>
    private static double FindSpiralParameterForArcLength(double sFrom, double targetArcLength, double sMax, double radiusNear, double radiusFar)
    {
        // Bisection over [sFrom, sMax] for 24 rounds, which shrinks the bracket by a factor of
        // 2^24. Returning the upper bound keeps the arc at or above the target. If even sMax is
        // too short, sMax is returned.
        const double arcEps = 1e-6;
        if (MeasureSpiralArcLength(sFrom, sMax, radiusNear, radiusFar) + arcEps < targetArcLength)
        {
            return sMax;
        }

        var low = sFrom;
        var high = sMax;
        for (var k = 0; k < 24; k++)
        {
            var mid = (low + high) * 0.5;
            var length = MeasureSpiralArcLength(sFrom, mid, radiusNear, radiusFar);
            if (length < targetArcLength)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return high;
    }

    /// <summary>
    /// Polyline length over 40 equal parameter steps, measured around the origin because
    /// translation does not change length. Returns zero for an empty or reversed range.
    /// </summary>
    private static double MeasureSpiralArcLength(double s0, double s1, double radiusNear, double radiusFar)
    {
        if (s1 <= s0)
        {
            return 0;
        }

        var samples = Math.Max(8, PetalSpiralArcSamples);
        var delta = (s1 - s0) / samples;
        var prev = SampleSpiralPoint(s0, 0, 0, radiusNear, radiusFar);
        var total = 0d;

        for (var i = 1; i <= samples; i++)
        {
            var pos = SampleSpiralPoint(s0 + i * delta, 0, 0, radiusNear, radiusFar);
            var dx = pos.X - prev.X;
            var dy = pos.Y - prev.Y;
            total += Math.Sqrt(dx * dx + dy * dy);
            prev = pos;
        }

        return total;
    }

    /// <summary>
    /// At scale 1 and s = 0: the angle is 228° and the radius is 58, giving an offset of (58·cos
    /// 228°, 58·sin 228°·0.88) ≈ (−38.8, −37.9) from the center.
    /// </summary>
    private static Point SampleSpiralPoint(double s, double cx, double cy, double radiusNear, double radiusFar)
    {
        var angle = (PetalSpiralStartDeg + s * PetalSpiralSweepDeg) * Math.PI / 180d;
        var radius = SpiralRadiusAt(s, radiusNear, radiusFar);
        // 살짝 납작한 타원: `sin` 부호와 무관하게 각 팔(한 쪽) s 순서 = 중심(코어) → 바깥
        return new Point(cx + Math.Cos(angle) * radius, cy + Math.Sin(angle) * radius * PetalVerticalSquash);
    }

    /// <summary>
    /// Inside [0, 1], the radius blends from near to far with exponent 1.22, multiplied by a sine
    /// bulge that is zero at both ends. At scale 1, s = 0.5 gives (58 + 60 × 0.429) × 1.14 ≈ 95.5,
    /// and s = 1 gives 118.
    /// </summary>
    private static double SpiralRadiusAt(double s, double radiusNear, double radiusFar)
    {
        if (s <= 1d)
        {
            var clamped = Math.Max(0d, s);
            // 원형 유지 + 가운데쪽(근접 구간)에서는 따로 모이기, 중간 이후에는 멀어지는 속도가 조금 증가.
            var bulge = clamped * Math.PI;
            return (radiusNear + (radiusFar - radiusNear) * Math.Pow(clamped, PetalSpiralCentrifugalPower)) *
                   (1d + PetalSpiralTopBulge * Math.Sin(bulge));
        }

        // Beyond s = 1, the radius grows linearly by 60 × 0.42 = 25.2 per unit, so s = 1.28 gives
        // about 125.1 at scale 1.
        var end = SpiralRadiusAt(1d, radiusNear, radiusFar);
        return end + (s - 1d) * (radiusFar - radiusNear) * 0.42;
    }

    /// <summary>
    /// Cancels any earlier motion and sets the start values, then runs the position, scale and
    /// opacity animations with the same delay and HoldEnd, so the final values stay until
    /// ClearPetalMotion. Only the opacity completion calls back, and only if no newer expand or
    /// collapse has started.
    /// </summary>
    private void AnimatePetalMotion(Button petal, double fromLeft, double fromTop, double toLeft, double toTop,
        double from, double to, double fromOpacity, double toOpacity, int delayMs, bool easeOut, Action onComplete)
    {
        var duration = TimeSpan.FromMilliseconds(PetalAnimMs);
        var begin = TimeSpan.FromMilliseconds(delayMs);
        IEasingFunction easing = easeOut
            ? new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.28 }
            : new CubicEase { EasingMode = EasingMode.EaseIn };

        ClearPetalMotion(petal);
        Canvas.SetLeft(petal, fromLeft);
        Canvas.SetTop(petal, fromTop);
        var scale = EnsurePetalScaleTransform(petal);
        scale.ScaleX = from;
        scale.ScaleY = from;
        petal.Opacity = fromOpacity;

        var leftAnimation = new DoubleAnimation(toLeft, duration)
        {
            BeginTime = begin,
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };
        var topAnimation = new DoubleAnimation(toTop, duration)
        {
            BeginTime = begin,
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };
        var scaleAnimation = new DoubleAnimation(to, duration)
        {
            BeginTime = begin,
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };
        var opacityAnimation = new DoubleAnimation(toOpacity, duration)
        {
            BeginTime = begin,
            EasingFunction = new CubicEase { EasingMode = easeOut ? EasingMode.EaseOut : EasingMode.EaseIn },
            FillBehavior = FillBehavior.HoldEnd
        };

        var motionGeneration = _petalMotionGeneration;
        opacityAnimation.Completed += (_, _) =>
        {
            if (motionGeneration != _petalMotionGeneration)
            {
                return;
            }

            onComplete();
        };

        petal.BeginAnimation(Canvas.LeftProperty, leftAnimation);
        petal.BeginAnimation(Canvas.TopProperty, topAnimation);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        petal.BeginAnimation(OpacityProperty, opacityAnimation);
    }

    /// <summary>
    /// Fades the core in and springs it from scale 0.52 to 1. The callback runs on fade completion
    /// only if the session is still active, so a hide during the appear cancels a queued expansion.
    /// </summary>
    private void AnimateCoreAppear(Action? onComplete = null)
    {
        if (_coreButton == null)
        {
            return;
        }

        ClearCoreMotion(_coreButton);
        SetCoreVisualState(_coreButton, opacity: 0d, scale: CoreAppearStartScale);
        var duration = TimeSpan.FromMilliseconds(CoreAppearMs);
        var springEase = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.34 };
        var fadeEase = new CubicEase { EasingMode = EasingMode.EaseOut };
        var scale = EnsureCoreScaleTransform(_coreButton);
        var opacityAnimation = new DoubleAnimation(1d, duration) { EasingFunction = fadeEase, FillBehavior = FillBehavior.HoldEnd };
        if (onComplete != null)
        {
            opacityAnimation.Completed += (_, _) =>
            {
                if (_sessionActive)
                {
                    onComplete();
                }
            };
        }

        _coreButton.BeginAnimation(OpacityProperty, opacityAnimation);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1d, duration) { EasingFunction = springEase, FillBehavior = FillBehavior.HoldEnd });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1d, duration) { EasingFunction = springEase, FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>
    /// Keyframes on both axes: scale 1, then 1.14 at 110 ms with ease-out, then back to 1 at 180 ms
    /// with ease-in-out.
    /// </summary>
    private void AnimateCoreAbsorbPulse()
    {
        if (_coreButton == null)
        {
            return;
        }

        var scale = EnsureCoreScaleTransform(_coreButton);
        ClearCoreMotion(_coreButton);
        SetCoreVisualState(_coreButton, opacity: 1d, scale: 1d);
        var duration = TimeSpan.FromMilliseconds(CorePulseMs);
        var pulse = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame(1d, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        pulse.KeyFrames.Add(new EasingDoubleKeyFrame(CoreAbsorbPulseScale, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(110)), new CubicEase { EasingMode = EasingMode.EaseOut }));
        pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1d, KeyTime.FromTimeSpan(duration), new CubicEase { EasingMode = EasingMode.EaseInOut }));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
    }

    /// <summary>
    /// Reverse of the appear animation. When it completes, everything is hidden at once before the
    /// callback runs.
    /// </summary>
    private void AnimateCoreHide(Action onComplete)
    {
        if (_coreButton == null)
        {
            onComplete?.Invoke();
            return;
        }

        PrepareCoreElement(_coreButton);
        ClearCoreMotion(_coreButton);
        SetCoreVisualState(_coreButton, opacity: 1d, scale: 1d);
        var scale = EnsureCoreScaleTransform(_coreButton);
        var duration = TimeSpan.FromMilliseconds(CoreAppearMs);
        var springEase = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.34 };
        var fadeEase = new CubicEase { EasingMode = EasingMode.EaseIn };
        var opacityAnimation = new DoubleAnimation(1d, 0d, duration) { EasingFunction = fadeEase, FillBehavior = FillBehavior.HoldEnd };
        opacityAnimation.Completed += (_, _) =>
        {
            HideBloomElementsImmediate();
            onComplete?.Invoke();
        };
        _coreButton.BeginAnimation(OpacityProperty, opacityAnimation);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1d, CoreAppearStartScale, duration) { EasingFunction = springEase, FillBehavior = FillBehavior.HoldEnd });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1d, CoreAppearStartScale, duration) { EasingFunction = springEase, FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>
    /// Sets local values; animations still running on these properties override them until they are
    /// cleared.
    /// </summary>
    private static void SetCoreVisualState(Button core, double opacity, double scale)
    {
        core.Opacity = opacity;
        var transform = EnsureCoreScaleTransform(core);
        transform.ScaleX = scale;
        transform.ScaleY = scale;
    }

    private static void SetPetalVisualState(Button petal, double opacity, double scale)
    {
        petal.Opacity = opacity;
        var transform = EnsurePetalScaleTransform(petal);
        transform.ScaleX = scale;
        transform.ScaleY = scale;
    }

    /// <summary>
    /// Installs a centered ScaleTransform on first use. An existing RenderTransform of any other
    /// type is replaced.
    /// </summary>
    private static ScaleTransform EnsureCoreScaleTransform(Button core)
    {
        if (core.RenderTransform is ScaleTransform scale)
        {
            return scale;
        }

        scale = new ScaleTransform(1d, 1d);
        core.RenderTransformOrigin = new Point(0.5d, 0.5d);
        core.RenderTransform = scale;
        return scale;
    }

    private static ScaleTransform EnsurePetalScaleTransform(Button petal)
    {
        if (petal.RenderTransform is ScaleTransform scale)
        {
            return scale;
        }

        scale = new ScaleTransform(1d, 1d);
        petal.RenderTransformOrigin = new Point(0.5d, 0.5d);
        petal.RenderTransform = scale;
        return scale;
    }

    /// <summary>
    /// Stops the opacity, position and scale animations; the position values are kept as drawn.
    /// </summary>
    private static void ClearCoreMotion(Button core)
    {
        core.BeginAnimation(OpacityProperty, null);
        ClearCorePositionMotion(core);
        if (core.RenderTransform is ScaleTransform scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }
    }

    /// <summary>
    /// Stops the petal animations. Unlike the core, Left and Top return to their local values,
    /// which AnimatePetalMotion set to the start position.
    /// </summary>
    private static void ClearPetalMotion(Button petal)
    {
        petal.BeginAnimation(OpacityProperty, null);
        petal.BeginAnimation(Canvas.LeftProperty, null);
        petal.BeginAnimation(Canvas.TopProperty, null);
        if (petal.RenderTransform is ScaleTransform scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }
    }

    /// <summary>
    /// Floating mode returns the caller's specs. Main mode uses seven toolbar buttons in this
    /// order, which is also the spiral order outward from the core.
    /// </summary>
    private (Button toolbarButton, string icon)[] GetPetalSpecs()
    {
        if (_floatingAnnotationMode && _floatingPetalSpecs != null)
        {
            return _floatingPetalSpecs;
        }

        if (_toolbar == null)
        {
            return Array.Empty<(Button, string)>();
        }

        return new[]
        {
            (_toolbar.DesktopButton, "desktop"),
            (_toolbar.UndoButton, "undo"),
            (_toolbar.RedoButton, "redo"),
            (_toolbar.AiAnswerButton, "ai"),
            (_toolbar.SelectButton, "select"),
            (_toolbar.PenButton, "pen"),
            (_toolbar.EraserButton, "eraser")
        };
    }

    private void ClampAnchorToBounds()
    {
        if (HostWidth <= 0 || HostHeight <= 0)
        {
            return;
        }

        _anchorCenter = ClampAnchorPoint(_anchorCenter);
    }

    /// <summary>
    /// X stays in [56, width − 56] and Y in [56, height − 56]; for 1920×1080 that is [56, 1864] ×
    /// [56, 1024]. A host narrower than 112 pins the coordinate at 56.
    /// </summary>
    private Point ClampAnchorPoint(Point anchor)
    {
        if (HostWidth <= 0 || HostHeight <= 0)
        {
            return anchor;
        }

        const double halfW = CoreSize;
        var minX = halfW;
        var maxX = HostWidth - EdgeMargin - EdgeMargin;
        const double halfH = CoreSize;
        var offsetH = HostHeight - EdgeMargin - EdgeMargin;
        var minY = halfH;
        var maxY = offsetH;
        if (maxX < minX)
        {
            maxX = minX;
        }

        if (maxY < minY)
        {
            maxY = minY;
        }

        return new Point(Math.Clamp(anchor.X, minX, maxX), Math.Clamp(anchor.Y, minY, maxY));
    }
}
