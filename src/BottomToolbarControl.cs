/*
 * Switches the bottom toolbar between classic bars and bloom mode, shown by a ToolbarBloomOverlay.
 * ExpandBloom and CollapseBloom flip _bloomExpanded, then update chevrons, z-order, toggle chrome
 * and hit-testing. They then fade and slide the five classic bars with a stagger, show or hide the
 * overlay, and raise BloomModeChanged. Both return early until InitializeBloom has supplied the
 * overlay. _toolbarFadeToken lets a newer fade or an immediate hide cancel the completion work of
 * an older fade.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CalmeFen;

public partial class BottomToolbarControl : UserControl
{
    /// <summary>
    /// Per-bar fade durations. Hiding takes 320 ms and showing takes 440 ms; the toggle chrome
    /// animation reuses them (floating uses the hide duration).
    /// </summary>
    private const int BloomHideFadeMs = 320;
    private const int BloomShowFadeMs = 440;
    /// <summary>
    /// Delay between successive bars. Five bars hiding finish after 4*45+320 = 500 ms; showing
    /// finishes after 4*55+440 = 660 ms.
    /// </summary>
    private const int BloomHideStaggerMs = 45;
    // 加大错开间隔让整体收束节奏更慢、更安静。
    private const int BloomShowStaggerMs = 55;
    /// <summary>
    /// Horizontal slide distance, multiplied by _bloomSlideSign; a sign of -1 gives -20 px.
    /// </summary>
    private const double BloomSlidePx = 20.0;

    // 主工具栏 z 序：
    // - 蓬开态：上层（52）；
    // - 常规态：底层（50）。
    private const int ToolbarHostZIndexNormal = 50;
    private const int ToolbarHostZIndexBloom = 52;
    /// <summary>
    /// The default chrome is more opaque (alpha 0xC0) than the floating chrome (alpha 0x48) used
    /// while bloom is expanded.
    /// </summary>
    private static readonly System.Windows.Media.Color ToolbarDefaultChromeColor =
        System.Windows.Media.Color.FromArgb(0xC0, 0xF2, 0xF2, 0xF2);
    private static readonly System.Windows.Media.Color ToolbarFloatingChromeColor =
        System.Windows.Media.Color.FromArgb(0x48, 0xF2, 0xF2, 0xF2);
    private static readonly System.Windows.Media.Color ToolbarFloatingBorderColor =
        System.Windows.Media.Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF);
    private ToolbarBloomOverlay? _bloomOverlay;
    private BloomToolbarToggleChrome? _bloomToggleLeft;
    private BloomToolbarToggleChrome? _bloomToggleRight;
    private bool _bloomExpanded;
    /// <summary>
    /// Incremented by each fade start and each immediate hide; a completion handler whose captured
    /// token no longer matches does nothing.
    /// </summary>
    private int _toolbarFadeToken;
    private bool _inputInitialized;
    private Action? _onToolbarBorderLayoutChanged;
    private Func<int, bool>? _isTrackingEraserStylus;
    private Action? _releaseCanvasCapture;

    // 镜像开关状态
    private Button[]? _leftGroupButtons;
    private Button[]? _rightGroupButtons;
    private Button[]? _rightGroupMirroredButtons;
    private bool _toolbarMirrored;
    private bool _mirrorGroupsInitialized;

    /// <summary>
    /// 从 Loaded 起关闭手写笔的内置交互（「按住」/ Press and Hold 与 Flicks）。
    /// </summary>
    private void OnLoadedDisableStylusGestures(object sender, RoutedEventArgs e)
    {
        // Turning off press-and-hold and flicks means a held or flicked pen on the toolbar is not
        // turned into system gestures.
        Stylus.SetIsPressAndHoldEnabled(this, false);
        Stylus.SetIsFlicksEnabled(this, false);
    }

    public bool IsBloomExpanded => _bloomExpanded;

    /// <summary>
    /// 展开/折叠状态改变时触发。payload = true 表示蓬开，false 表示折叠。
    /// </summary>
    public event Action<bool>? BloomModeChanged;

    /// <summary>
    /// No-op when already expanded; also silently does nothing before InitializeBloom, since
    /// ExpandBloom needs the overlay.
    /// </summary>
    public void TryEnterBloomMode(bool animate = true)
    {
        if (_bloomExpanded) return;
        ExpandBloom(animate: animate);
    }

    /// <summary>
    /// 启动阶段提前把工具条摆成「蓬开」外观，避免显示前闪一下经典工具条。
    /// </summary>
    public void PrepareStartupBloomChrome()
    {
        // Gives the bloom look without setting _bloomExpanded or showing the overlay, so a later
        // TryEnterBloomMode still runs the full expansion. Toggles not yet assigned are skipped.
        SetClassicToolbarBarsHiddenImmediate();
        Panel.SetZIndex(this, ToolbarHostZIndexBloom);
        SetBloomToolbarChromeFloating(floating: true);
        IsHitTestVisible = false;
        SetBloomToggleHostsHitTestVisible(true);
    }

    public void RefreshBloomCorePresentation()
    {
        // Only refreshes while expanded; the overlay's core and petals are refreshed in that
        // order.
        if (!_bloomExpanded) return;
        _bloomOverlay?.RefreshCorePresentation();
        _bloomOverlay?.RefreshPetalPresentation();
    }

    /// <summary>将蓬开壳体与左右折叠开关条绑定到 bloomHost。</summary>
    public void InitializeBloom(
        ToolbarBloomOverlay overlay,
        BloomOverlayCanvas bloomHost,
        BloomToolbarToggleChrome leftToggle,
        BloomToolbarToggleChrome? rightToggle,
        Action onBloomToolbarLayoutChanged)
    {
        _bloomOverlay = overlay;
        _bloomToggleLeft = leftToggle;
        _bloomToggleRight = rightToggle;
        // The right toggle is optional; all later toggle code checks both for null.
        WireBloomToggle(leftToggle, onBloomToolbarLayoutChanged);
        if (rightToggle != null)
            WireBloomToggle(rightToggle, onBloomToolbarLayoutChanged);
        WireBloomOverlayInput(bloomHost);
        overlay.Attach(this, bloomHost);
        // Chevrons can only be set once the toggles are known.
        UpdateBloomModeButtonGlyph();
    }

    private void WireBloomToggle(
        BloomToolbarToggleChrome toggle,
        Action onBloomToolbarLayoutChanged)
    {
        toggle.Host.SizeChanged += (_, _) =>
        {
            // The toggle host is re-clipped before the host is told its layout changed.
            ApplyToolbarBorderClip(toggle.Host);
            onBloomToolbarLayoutChanged();
        };

        WireButton(toggle.ModeButton, (_, _) =>
        {
            // The pressed toggle's slide sign is stored before the mode flips, so the bar fade
            // that follows slides in that toggle's direction.
            _bloomSlideSign = toggle.SlideSign;
            if (_bloomExpanded)
                CollapseBloom();
            else
                ExpandBloom(animate: true);
        });
    }

    public void RefreshBloomChevronDirection() => UpdateBloomModeButtonGlyph();

    // 常规态（经典工具条显示）：双 chevron，LTR 左条朝左、右条朝右；RTL 左条朝右、右条朝左。
    // 蓬开态：方向翻转。
    private void UpdateBloomModeButtonGlyph()
    {
        UpdateToggleGlyph(_bloomToggleLeft, isRight: false);
        UpdateToggleGlyph(_bloomToggleRight, isRight: true);
    }

    private void UpdateToggleGlyph(BloomToolbarToggleChrome? toggle, bool isRight)
    {
        if (toggle == null) return;
        // Example: left toggle, LTR, collapsed gives useRightBase false and chevronDoubleLeft;
        // expanding gives chevronDoubleRight. In RTL the same left toggle starts at
        // chevronDoubleRight.
        bool rtl = Localizer.UiFlowDirection == FlowDirection.RightToLeft;
        // 常规态下左条：LTR 朝左（←），RTL 朝右（→）；右条反之。
        bool useRightBase = rtl ? !isRight : isRight;
        string code = useRightBase
            ? (_bloomExpanded ? "chevronDoubleLeft" : "chevronDoubleRight")
            : (_bloomExpanded ? "chevronDoubleRight" : "chevronDoubleLeft");
        toggle.Chevron.Icon = code;
    }

    private void ExpandBloom(bool animate = true)
    {
        if (_bloomOverlay == null || _bloomExpanded) return;
        // The flag is set before the glyph update, because UpdateToggleGlyph reads it to pick the
        // expanded direction.
        _bloomExpanded = true;
        UpdateBloomModeButtonGlyph();
        Panel.SetZIndex(this, ToolbarHostZIndexBloom);
        SetBloomToolbarChromeFloating(floating: true, animate: animate);
        ApplyToolbarInputIsolation();
        // Without animation the bars are hidden at once, and the token bump cancels any fade still
        // running.
        if (animate)
        {
            FadeClassicToolbarBars(0, EasingMode.EaseIn);
            _bloomOverlay.Show(animate: true);
        }
        else
        {
            SetClassicToolbarBarsHiddenImmediate();
            _bloomOverlay.Show(animate: false);
        }

        BloomModeChanged?.Invoke(true);
    }

    private void CollapseBloom()
    {
        // Collapsing always animates: the bars fade back in with EaseOut while the overlay hides.
        if (_bloomOverlay == null || !_bloomExpanded) return;
        _bloomExpanded = false;
        UpdateBloomModeButtonGlyph();
        Panel.SetZIndex(this, ToolbarHostZIndexNormal);
        SetBloomToolbarChromeFloating(floating: false, animate: true);
        ApplyToolbarInputIsolation();
        FadeClassicToolbarBars(1, EasingMode.EaseOut);
        _bloomOverlay.Hide();

        BloomModeChanged?.Invoke(false);
    }

    private void ApplyToolbarInputIsolation()
    {
        // The classic toolbar stops taking hits while bloom is expanded. The toggle host flags are
        // set true on both transitions.
        IsHitTestVisible = !_bloomExpanded;
        SetBloomToggleHostsHitTestVisible(true);
    }

    private void SetBloomToggleHostsHitTestVisible(bool visible)
    {
        if (_bloomToggleLeft != null)
            _bloomToggleLeft.Host.IsHitTestVisible = visible;
        if (_bloomToggleRight != null)
            _bloomToggleRight.Host.IsHitTestVisible = visible;
    }

    private void SetBloomToolbarChromeFloating(bool floating, bool animate = false)
    {
        foreach (BloomToolbarToggleChrome? toggle in new[] { _bloomToggleLeft, _bloomToggleRight })
        {
            // Toggles lacking a ShadowChrome are skipped.
            if (toggle?.ShadowChrome is not { } shadow) continue;
            if (!animate)
                ApplyBloomToolbarChromeFloating(toggle, floating);
            else
                AnimateBloomToolbarChromeFloating(toggle, floating);
        }
    }

    /// <summary>
    /// Floating gives a translucent fill, a 1 px light border, and a copy of the left toolbar
    /// shadow at reduced opacity. Non-floating uses the ToolbarButtonDefaultBrush resource or the
    /// default color, no border, and the left toolbar's own effect.
    /// </summary>
    private void ApplyBloomToolbarChromeFloating(BloomToolbarToggleChrome toggle, bool floating)
    {
        Border shadow = toggle.ShadowChrome;
        if (floating)
        {
            shadow.Background = new SolidColorBrush(ToolbarFloatingChromeColor);
            shadow.BorderBrush = new SolidColorBrush(ToolbarFloatingBorderColor);
            shadow.BorderThickness = new Thickness(1);
            shadow.Effect = CreateSubtleToolbarShadow(LeftToolbarShadowChrome?.Effect as DropShadowEffect);
        }
        else
        {
            shadow.Background = TryFindResource("ToolbarButtonDefaultBrush") as Brush
                                ?? new SolidColorBrush(ToolbarDefaultChromeColor);
            shadow.BorderBrush = null;
            shadow.BorderThickness = new Thickness(0);
            shadow.Effect = LeftToolbarShadowChrome?.Effect;
        }
    }

    private void AnimateBloomToolbarChromeFloating(BloomToolbarToggleChrome toggle, bool floating)
    {
        Border shadow = toggle.ShadowChrome;
        SolidColorBrush bg = EnsureAnimatableBrush(shadow, ToolbarDefaultChromeColor);
        Color targetBg = floating ? ToolbarFloatingChromeColor : ToolbarDefaultChromeColor;
        CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // Going floating (expanding) uses 320 ms; returning (collapsing) uses 440 ms, matching the
        // bar fades.
        TimeSpan duration = TimeSpan.FromMilliseconds(floating ? BloomHideFadeMs : BloomShowFadeMs);

        bg.BeginAnimation(
            SolidColorBrush.ColorProperty,
            new ColorAnimation(targetBg, duration) { EasingFunction = ease });

        if (floating)
        {
            // A frozen brush cannot be animated, so it is replaced by a new transparent brush that
            // then animates to the border color.
            if (shadow.BorderBrush is not SolidColorBrush solidBorder || solidBorder.IsFrozen)
            {
                solidBorder = new SolidColorBrush(Colors.Transparent);
                shadow.BorderBrush = solidBorder;
            }

            shadow.BorderThickness = new Thickness(1);
            solidBorder.BeginAnimation(
                SolidColorBrush.ColorProperty,
                new ColorAnimation(ToolbarFloatingBorderColor, duration) { EasingFunction = ease });

            // The softened shadow is swapped in only after the color animation's duration, via a
            // one-shot timer.
            var timer = new DispatcherTimer { Interval = duration };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                shadow.Effect = CreateSubtleToolbarShadow(LeftToolbarShadowChrome?.Effect as DropShadowEffect);
            };
            timer.Start();
        }
        else
        {
            // The normal shadow returns at once, while the border fades to transparent and is
            // removed by a one-shot timer after the same duration.
            shadow.Effect = LeftToolbarShadowChrome?.Effect;
            if (shadow.BorderBrush is SolidColorBrush solidBorder && !solidBorder.IsFrozen)
            {
                solidBorder.BeginAnimation(
                    SolidColorBrush.ColorProperty,
                    new ColorAnimation(Colors.Transparent, duration) { EasingFunction = ease });
            }

            var clearBorderTimer = new DispatcherTimer { Interval = duration };
            clearBorderTimer.Tick += (_, _) =>
            {
                clearBorderTimer.Stop();
                shadow.BorderBrush = null;
                shadow.BorderThickness = new Thickness(0);
            };
            clearBorderTimer.Start();
        }
    }

    /// <summary>
    /// Returns the background brush if it is an unfrozen SolidColorBrush. Otherwise it installs a
    /// new one with the old solid color, or the fallback for a null or non-solid background. The
    /// installed brush is the visible one, so animating it changes what is drawn.
    /// </summary>
    private static SolidColorBrush EnsureAnimatableBrush(Border border, Color fallback)
    {
        if (border.Background is SolidColorBrush solid && !solid.IsFrozen)
            return solid;

        solid = new SolidColorBrush(
            border.Background is SolidColorBrush existing ? existing.Color : fallback);
        border.Background = solid;
        return solid;
    }

    /// <summary>
    /// 经典工具条各段错开淡入/淡出，并沿滑动方向水平位移。
    /// </summary>
    private void FadeClassicToolbarBars(double to, EasingMode easing, Action? onComplete = null)
    {
        // Taking a new token here makes every earlier fade's completion handlers return without
        // finalizing.
        int token = ++_toolbarFadeToken;
        Border?[] targets = GetClassicToolbarBloomFadeTargets();
        bool isShowing = to >= 1.0;
        int perBarMs = isShowing ? BloomShowFadeMs : BloomHideFadeMs;
        int staggerMs = isShowing ? BloomShowStaggerMs : BloomHideStaggerMs;

        // Index order follows GetClassicToolbarBloomFadeTargets. Showing with a 55 ms stagger
        // gives 0, 55, 110, 165, 220, so the left bar leads. Hiding with 45 ms gives 180, 135, 90,
        // 45, 0, so the right bar leads.
        int[] delayMs = isShowing
            ? new[] { 0, staggerMs, staggerMs * 2, staggerMs * 3, staggerMs * 4 }
            : new[] { staggerMs * 4, staggerMs * 3, staggerMs * 2, staggerMs, 0 };

        int remaining = targets.Length;
        var duration = TimeSpan.FromMilliseconds(perBarMs);
        var ease = new CubicEase { EasingMode = easing };
        double offsetPx = _bloomSlideSign * BloomSlidePx;

        for (int target = 0; target < targets.Length; target++)
        {
            Border? bar = targets[target];
            // Missing bars count down immediately, so onComplete still fires once every present
            // bar has finished.
            if (bar == null)
            {
                remaining--;
                if (remaining == 0)
                    onComplete?.Invoke();
                continue;
            }

            ClearBarAnimations(bar);
            // Hiding starts from the bar's resting place: visible, at opacity 1 if it had reached
            // 0, with taps blocked from the first frame.
            if (to < 1.0)
            {
                // 隐藏：从原位朝按钮侧淡出。
                bar.Visibility = Visibility.Visible;
                bar.IsHitTestVisible = false;
                if (bar.Opacity <= 0d)
                    bar.Opacity = 1.0;
                ResetBarTranslate(bar);
            }
            else
            {
                // 显示：从按钮侧淡入并回到原位。
                PrepareBarForShow(bar);
            }

            TimeSpan delay = TimeSpan.FromMilliseconds(delayMs[target]);
            var opacityAnim = new DoubleAnimation
            {
                To = to,
                Duration = duration,
                BeginTime = delay,
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };
            // With FillBehavior.Stop the animated value snaps back to its base when done, so
            // FinalizeBarAnimation writes the final local values. A stale token skips this.
            opacityAnim.Completed += (_, _) =>
            {
                if (token != _toolbarFadeToken)
                    return;
                FinalizeBarAnimation(bar, to);
                remaining--;
                if (remaining == 0)
                    onComplete?.Invoke();
            };

            TranslateTransform translate = EnsureBarTranslateTransform(bar);
            // Showing slides from the offset back to 0; hiding slides from 0 to the offset.
            var slideAnim = new DoubleAnimation
            {
                From = to >= 1.0 ? offsetPx : 0d,
                To = to >= 1.0 ? 0d : offsetPx,
                Duration = duration,
                BeginTime = delay,
                EasingFunction = ease,
                FillBehavior = FillBehavior.Stop
            };

            bar.BeginAnimation(OpacityProperty, opacityAnim);
            translate.BeginAnimation(TranslateTransform.XProperty, slideAnim);
        }
    }

    /// <summary>显示前：设为可见、全透明，并移到滑动起点。</summary>
    private void PrepareBarForShow(Border bar)
    {
        bar.Visibility = Visibility.Visible;
        bar.IsHitTestVisible = true;
        bar.Opacity = 0.0;
        TranslateTransform translate = EnsureBarTranslateTransform(bar);
        translate.X = _bloomSlideSign * BloomSlidePx;
    }

    private void FinalizeBarAnimation(Border bar, double to)
    {
        ClearBarAnimations(bar);
        if (to >= 1.0)
        {
            bar.Visibility = Visibility.Visible;
            bar.IsHitTestVisible = true;
            bar.Opacity = to;
            ResetBarTranslate(bar);
        }
        else
        {
            HideClassicToolbarBarForBloom(bar);
        }
    }

    private void HideClassicToolbarBarForBloom(Border bar)
    {
        bar.Visibility = Visibility.Hidden;
        bar.Opacity = 0.0;
        TranslateTransform translate = EnsureBarTranslateTransform(bar);
        translate.X = _bloomSlideSign * BloomSlidePx;
    }

    /// <summary>
    /// Reuses an existing TranslateTransform; any other kind of RenderTransform is replaced by a
    /// new one.
    /// </summary>
    private static TranslateTransform EnsureBarTranslateTransform(Border bar)
    {
        TranslateTransform? existing = bar.RenderTransform as TranslateTransform;
        if (existing != null)
        {
            return existing;
        }
        existing = new TranslateTransform();
        bar.RenderTransform = existing;
        bar.RenderTransformOrigin = new Point(0, 0.5);
        return existing;
    }

    private static void ClearBarAnimations(Border bar)
    {
        // Passing null removes the running animation, so the property falls back to its local
        // value.
        bar.BeginAnimation(OpacityProperty, null);
        if (bar.RenderTransform is TranslateTransform translate)
            translate.BeginAnimation(TranslateTransform.XProperty, null);
    }

    private static void ResetBarTranslate(Border bar)
    {
        if (bar.RenderTransform is TranslateTransform translate)
        {
            translate.X = 0;
            translate.Y = 0;
        }
    }

    private void SetClassicToolbarBarsHiddenImmediate()
    {
        // The token bump stops completions of an in-flight fade from later overwriting this
        // immediate hidden state.
        _toolbarFadeToken++;
        foreach (Border? bar in GetClassicToolbarBloomFadeTargets())
        {
            if (bar == null) continue;
            ClearBarAnimations(bar);
            HideClassicToolbarBarForBloom(bar);
        }
    }

    /// <summary>
    /// The five entries line up with the five delays in FadeClassicToolbarBars; the order sets the
    /// stagger sequence.
    /// </summary>
    private Border?[] GetClassicToolbarBloomFadeTargets() =>
    [
        LeftToolbarBorder,
        MirrorToolbarToggleHostLeft,
        CenterToolbarBorder,
        MirrorToolbarToggleHostRight,
        RightToolbarBorder
    ];

    /// <summary>
    /// Copies the source shadow at 35% of its opacity; for example, 0.6 becomes 0.21. A null source
    /// gives null, meaning no shadow.
    /// </summary>
    private static DropShadowEffect? CreateSubtleToolbarShadow(DropShadowEffect? source)
    {
        if (source == null)
            return null;

        return new DropShadowEffect
        {
            BlurRadius = source.BlurRadius,
            ShadowDepth = source.ShadowDepth,
            Direction = source.Direction,
            Color = source.Color,
            Opacity = source.Opacity * 0.35
        };
    }

    /// <summary>主栏滑动方向符号：−1 左滑、+1 右滑。</summary>
    private int _bloomSlideSign = -1;
}
