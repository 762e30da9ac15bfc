/*
 * Shows a side window docked to the host meeting window's left edge, or right edge in
 * right-to-left layouts, listing one card per meeting page with a rendered thumbnail, page number,
 * an optional live label and a delete button. Page state comes from the host, and clicks, pager
 * buttons and deletes go back to it as page switches and deletes. When the host's page changes,
 * the existing cards are restyled in place, and the current card is scrolled into view through a
 * request counter that makes stale deferred scrolls drop out. A grip lets mouse, stylus or touch
 * drag the card width, which is applied on a ~16 ms timer, saved, and turned into a full rebuild
 * when the drag ends. It also reports and hides a thumbnail's screen rectangle for a collect
 * animation, and holds opacity at zero while a first reveal or page-turn hold is pending.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CalmeFen;

public partial class MeetingPagePreviewWindow : Window
{
    /// <summary>
    /// ShadowPadRight is the window width added beyond the card (window width = card width + 18).
    /// BoardKeepDip sets the card-width ceiling in DisplayCardWidth.
    /// </summary>
    private const double ShadowPadRight = 18, BoardKeepDip = 480;

    // Horizontal space the card chrome takes around each thumbnail.
    private const double ThumbChrome = 70;
    /// <summary>
    /// Corner radius of each page card's Border.
    /// </summary>
    private const double ThumbCornerRadius = 4;
    /// <summary>
    /// Border thickness of the current card. Other cards get a 1-DIP rim, and ApplyCardChrome adds
    /// the difference to their padding so every card's content sits at the same place.
    /// </summary>
    private const double ThumbFrame = 3;
    /// <summary>
    /// Which input lane owns the live resize drag. None means no drag is in progress, and several
    /// members check this to tell a drag apart from a normal placement.
    /// </summary>
    private enum ResizePointer { None, Mouse, Stylus, Touch }
    private readonly MeetingWindow _host;
    private bool _hostHooked;
    /// <summary>
    /// One-shot flag, so the saved width is read from MeetingSetupStore only on the first
    /// placement.
    /// </summary>
    private bool _widthLoaded;
    /// <summary>
    /// True while this window scrolls PagesScroller itself, so OnPagesScrolled does not pin the
    /// preview for that scroll.
    /// </summary>
    private bool _suppressScrollPin;
    /// <summary>
    /// Generation counter for scroll requests: each new request increments it, and deferred
    /// callbacks act only if their captured value still matches.
    /// </summary>
    private int _scrollRequest;
    /// <summary>
    /// Set by BeginFirstReveal; the window stays at opacity 0 until FinishFirstReveal clears it
    /// after the first scroll attempt.
    /// </summary>
    private bool _revealWhenReady;
    /// <summary>
    /// Set by HoldForPageTurn; keeps opacity at 0 until ReleasePageTurnHold, and also stops
    /// FinishFirstReveal from showing the window early.
    /// </summary>
    private bool _heldForPageTurn;

    /// <summary>
    /// Thumbnail image width derived from the card width, e.g. card 280 gives 280 - 70 = 210; never
    /// below 120.
    /// </summary>
    private double ThumbWidth => Math.Max(120, _cardWidth - ThumbChrome);
    /// <summary>
    /// Index of the page the cards were last styled as current for; -1 before the first build.
    /// SyncToCurrentPage reads it to refresh the previously current thumbnail.
    /// </summary>
    private int _thumbShownIndex = -1;
    /// <summary>
    /// Index of the card whose thumbnail is hidden for a collect landing; -1 when none is hidden.
    /// </summary>
    private int _collectHiddenThumb = -1;
    /// <summary>
    /// Width the user asked for (loaded or dragged); DisplayCardWidth clamps it to what the host
    /// can fit.
    /// </summary>
    private double _preferredCardWidth = 280;
    /// <summary>
    /// Clamped width currently in effect; during a drag it runs ahead of what is on screen.
    /// </summary>
    private double _cardWidth = 280;
    /// <summary>
    /// Card width the thumbnails were last rendered at by Rebuild; a difference of more than 0.5
    /// from _cardWidth triggers a rebuild.
    /// </summary>
    private double _renderedCardWidth = 280;
    /// <summary>
    /// Owning pointer lane of the active drag, or None.
    /// </summary>
    private ResizePointer _resizePointer;
    /// <summary>
    /// The touch device that started a touch drag; moves and ups from other fingers are ignored.
    /// </summary>
    private System.Windows.Input.TouchDevice _resizeTouch;
    /// <summary>
    /// Screen X and card width captured when the drag started; every move is measured from these,
    /// not from the previous move.
    /// </summary>
    private double _resizeStartScreenX, _resizeStartWidth;
    /// <summary>
    /// Scroll offset, scroll extent and thumbnail height captured at drag start, used by
    /// ApplyResizeScroll to keep the same scroll ratio.
    /// </summary>
    private double _resizeOffset, _resizeExtent, _resizeThumbH;
    /// <summary>
    /// Shadow effect taken off ShadowPlate during a drag and put back by RestoreResizeChrome.
    /// </summary>
    private Effect _resizeShadow;
    /// <summary>
    /// Card width last pushed to the window and thumbnails by ApplyResizeFrame; the timer compares
    /// it with _cardWidth to skip idle ticks.
    /// </summary>
    private double _resizeShownWidth;
    /// <summary>
    /// Timer that applies drag frames at Render priority, created lazily and reused across drags.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _resizeTimer;
    /// <summary>
    /// Tick interval of the resize timer, roughly one frame at 60 Hz.
    /// </summary>
    private const double ResizeApplyIntervalMs = 16;
    /// <summary>
    /// True while EndResize finishes up, so BeginResize refuses a new drag during the final frame
    /// and rebuild.
    /// </summary>
    private bool _resizeEnding;

    /// <summary>
    /// Width of the shadow strip added to the window beyond the card, exposed to other code in the
    /// assembly.
    /// </summary>
    internal double ShadowGutter => ShadowPadRight;

    /// <summary>
    /// Docking side follows the UI flow direction: right-to-left layouts dock on the host's right
    /// edge and mirror drag and shadow math.
    /// </summary>
    private static bool DockOnRight => Localizer.UiFlowDirection == FlowDirection.RightToLeft;

    /// <summary>
    /// A host is required, because every page query and command goes through it.
    /// </summary>
    public MeetingPagePreviewWindow(MeetingWindow host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Runs once, since the handler unsubscribes itself. PlaceOnHost runs before Rebuild so the
    /// saved card width is loaded and clamped before the first thumbnails are rendered; with no
    /// cards yet, PlaceOnHost's own rebuild check does not fire.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        ApplyLanguage();
        PlaceOnHost();
        HookHostLayout();
        BottomToolbarControl.WireButton(CloseButton, OnCloseClicked);
        BottomToolbarControl.WireButton(FirstPageButton, OnFirstPageClicked);
        BottomToolbarControl.WireButton(PrevThumbButton, OnPrevThumbClicked);
        BottomToolbarControl.WireButton(NextThumbButton, OnNextThumbClicked);
        BottomToolbarControl.WireButton(LastPageButton, OnLastPageClicked);
        // Every click inside the window pins its auto-close, including the
        // title bar, pager, scroller, and empty chrome - tunneling catches
        // them before any of those can swallow the click.
        ClickGuard.AttachMeetingDialogTree(this);
        Share.ShareDialogChrome.WireModalDialogCursorManagement(this);
        // Registered with handledEventsToo = true, so presses and wheel turns that child controls
        // already handled still reach OnPreviewPin.
        AddHandler(PreviewMouseLeftButtonDownEvent,
            new System.Windows.Input.MouseButtonEventHandler(OnPreviewPin), true);
        AddHandler(PreviewStylusDownEvent,
            new System.Windows.Input.StylusDownEventHandler(OnPreviewPin), true);
        AddHandler(PreviewTouchDownEvent,
            new EventHandler<System.Windows.Input.TouchEventArgs>(OnPreviewTouchPin), true);
        AddHandler(PreviewMouseWheelEvent,
            new System.Windows.Input.MouseWheelEventHandler(OnPreviewPin), true);
        // The scroller is reached through a null check, like every other named element here.
        if (PagesScroller != null)
        {
            PagesScroller.ScrollChanged += OnPagesScrolled;
        }
        WireResizeGrip();
        Rebuild();
        // With no cards there is nothing to scroll into view, so the reveal finishes now instead
        // of waiting for the deferred retry in RequestScrollCurrentIntoView.
        if (_revealWhenReady)
        {
            if (PagesHost is not { Children.Count: > 0 })
            {
                FinishFirstReveal();
            }
        }
    }

    /// <summary>
    /// Makes the window transparent until the first scroll attempt completes, so it does not appear
    /// at the wrong scroll position.
    /// </summary>
    internal void BeginFirstReveal()
    {
        _revealWhenReady = true;
        Opacity = 0;
    }

    /// <summary>
    /// Clears the pending reveal. Opacity stays 0 if a page-turn hold is active, leaving
    /// ReleasePageTurnHold to show the window.
    /// </summary>
    private void FinishFirstReveal()
    {
        if (!_revealWhenReady)
        {
            return;
        }
        _revealWhenReady = false;
        if (!_heldForPageTurn)
        {
            Opacity = 1;
        }
    }

    /// <summary>
    /// Ignored while hidden or while the first reveal is still pending, because opacity is already
    /// 0 in that case and the reveal path owns it.
    /// </summary>
    internal void HoldForPageTurn()
    {
        if (!IsVisible || _revealWhenReady)
        {
            return;
        }
        _heldForPageTurn = true;
        Opacity = 0;
    }

    /// <summary>
    /// Forces a layout pass before setting opacity back to 1, so the cards are measured and
    /// positioned when the window becomes visible again.
    /// </summary>
    internal void ReleasePageTurnHold()
    {
        if (!_heldForPageTurn)
        {
            return;
        }
        UpdateLayout();
        _heldForPageTurn = false;
        Opacity = 1;
    }

    /// <summary>
    /// Each of the three input lanes gets down, move, up and lost-capture handlers; lost capture
    /// ends the drag like an up.
    /// </summary>
    private void WireResizeGrip()
    {
        if (ResizeGrip == null)
        {
            return;
        }
        ResizeGrip.MouseLeftButtonDown += OnResizeMouseDown;
        ResizeGrip.MouseMove += OnResizeMouseMove;
        ResizeGrip.MouseLeftButtonUp += OnResizeMouseUp;
        ResizeGrip.LostMouseCapture += OnResizeLostMouse;
        ResizeGrip.StylusDown += OnResizeStylusDown;
        ResizeGrip.StylusMove += OnResizeStylusMove;
        ResizeGrip.StylusUp += OnResizeStylusUp;
        ResizeGrip.LostStylusCapture += OnResizeLostStylus;
        ResizeGrip.TouchDown += OnResizeTouchDown;
        ResizeGrip.TouchMove += OnResizeTouchMove;
        ResizeGrip.TouchUp += OnResizeTouchUp;
        ResizeGrip.LostTouchCapture += OnResizeLostTouch;
    }

    /// <summary>
    /// Same action as OnPreviewPin; it exists separately because touch preview events use a
    /// different handler delegate type.
    /// </summary>
    private void OnPreviewTouchPin(object sender, System.Windows.Input.TouchEventArgs e)
    {
        _host.CloseMoreMenu();
        _host.PinMeetingPagePreview();
    }

    /// <summary>
    /// Any press, stylus tap or wheel turn in the window closes the host's more menu and pins the
    /// preview.
    /// </summary>
    private void OnPreviewPin(object sender, RoutedEventArgs e)
    {
        _host.CloseMoreMenu();
        _host.PinMeetingPagePreview();
    }

    /// <summary>
    /// Changes under half a DIP are treated as layout jitter, not user scrolling.
    /// </summary>
    private void OnPagesScrolled(object sender, ScrollChangedEventArgs e)
    {
        // Programmatic scrolls (collect landing) stay auto-close; a user
        // wheel/touch drag or a pinned move pin the window as usual.
        if (_suppressScrollPin || Math.Abs(e.VerticalChange) < 0.5)
        {
            return;
        }
        _host.PinMeetingPagePreview();
    }

    /// <summary>
    /// Aligns the window with the host. Top sits below the host's top chrome inset, Left is on the
    /// docking edge, and the height fills the rest of the host. While a drag is live, the window
    /// keeps its current Width.
    /// </summary>
    internal void PlaceOnHost()
    {
        Point origin;
        try
        {
            // PointToScreen returns device pixels, while Left and Top are in DIPs. Dividing by the
            // DPI scale converts them, e.g. screen X 300 at 150% becomes 200.
            var p = _host.PointToScreen(new Point(0, 0));
            var dpi = VisualTreeHelper.GetDpi(_host);
            double sx = dpi.DpiScaleX > 0.01 ? dpi.DpiScaleX : 1;
            double sy = dpi.DpiScaleY > 0.01 ? dpi.DpiScaleY : 1;
            origin = new Point(p.X / sx, p.Y / sy);
        }
        catch
        {
            // PointToScreen throws when the host has no presentation source; the host's Left and
            // Top are used instead.
            origin = new Point(_host.Left, _host.Top);
        }
        // Falls back to the declared Height before the host has been measured; a height under 200
        // is replaced by the work area height.
        double hostH = _host.ActualHeight > 1 ? _host.ActualHeight : _host.Height;
        if (hostH < 200)
        {
            hostH = SystemParameters.WorkArea.Height;
        }

        EnsureCardWidthLoaded();
        // A live drag owns Width and the card width - re-placements (focus,
        // visibility, host moves) must not snap the window back to the
        // committed width mid-drag.
        bool resizing = _resizePointer != ResizePointer.None;
        if (!resizing)
        {
            _cardWidth = DisplayCardWidth();
        }
        double topInset = _host.GetTopChromeInset();
        double hostW = _host.ActualWidth > 1 ? _host.ActualWidth : _host.Width;
        // Outside a drag the width is the card width plus the shadow strip, e.g. 280 + 18 = 298.
        double width = resizing && Width > 1
            ? Width
            : _cardWidth + ShadowPadRight;
        Top = origin.Y + topInset;
        if (!resizing)
        {
            Width = width;
        }
        // The preview sits at the host's left edge, or at its right edge
        // when the UI flows right to left.
        Left = DockOnRight
            ? origin.X + Math.Max(0, hostW - width)
            : origin.X;
        ApplyShadowDirection();
        // Height never drops below 280 DIPs, even if the top inset eats most of the host.
        Height = Math.Max(280, hostH - topInset);

        // A host resize can change the clamped card width; the existing thumbnails were rendered
        // for the old width, so they are rebuilt. This is skipped before the first build, when
        // there are no cards yet.
        if (!resizing && PagesHost is { Children.Count: > 0 } &&
            Math.Abs(_cardWidth - _renderedCardWidth) > 0.5)
        {
            Rebuild();
        }
    }

    // Minimum is usable; the ceiling keeps at least BoardKeepDip DIPs of
    // canvas behind the preview (counted against the host window - the
    // shadow strip and this window's own padding come out of it too).
    private void EnsureCardWidthLoaded()
    {
        // One-time load of the stored preferred width, clamped at once against the host's current
        // size.
        if (_widthLoaded)
        {
            return;
        }
        _widthLoaded = true;
        _preferredCardWidth = MeetingSetupStore.LoadPagePreviewWidth();
        _cardWidth = DisplayCardWidth();
    }

    /// <summary>
    /// Clamps the preferred width to 280..keep. Host 1200: keep = min(480, 720) = 480. Host 700:
    /// min(480, 220) = 220, raised to 280. A host of 480 or less keeps 480. A preferred width of
    /// 600 on a 1200 host becomes 480.
    /// </summary>
    private double DisplayCardWidth()
    {
        double hostW = _host.ActualWidth > 1 ? _host.ActualWidth : _host.Width;
        double keep = BoardKeepDip;
        if (hostW > keep)
        {
            keep = Math.Min(keep, hostW - keep);
        }
        keep = Math.Max(280, keep);
        return Math.Clamp(_preferredCardWidth, 280, keep);
    }

    /// <summary>
    /// Guarded so the host events are subscribed only once; OnClosed undoes this and resets the
    /// flag.
    /// </summary>
    private void HookHostLayout()
    {
        if (_hostHooked)
        {
            return;
        }
        _hostHooked = true;
        _host.LocationChanged += OnHostLayoutChanged;
        _host.StateChanged += OnHostLayoutChanged;
        _host.SizeChanged += OnHostSizeChanged;
    }

    /// <summary>
    /// Abandons any live drag first, so its width is saved and pointer capture released before the
    /// host handlers are removed.
    /// </summary>
    private void OnClosed(object sender, EventArgs e)
    {
        Closed -= OnClosed;
        AbandonResize();
        if (!_hostHooked)
        {
            return;
        }
        _hostHooked = false;
        _host.LocationChanged -= OnHostLayoutChanged;
        _host.StateChanged -= OnHostLayoutChanged;
        _host.SizeChanged -= OnHostSizeChanged;
    }

    /// <summary>
    /// Host moves and state changes re-place the window only while it is visible; a hidden preview
    /// is not tracked.
    /// </summary>
    private void OnHostLayoutChanged(object sender, EventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }
        PlaceOnHost();
    }

    /// <summary>
    /// Same re-placement for host size changes, which can also change the clamped card width and
    /// trigger a rebuild.
    /// </summary>
    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }
        PlaceOnHost();
    }

    /// <summary>
    /// Sets the window title, visible title text and the close button's automation name from
    /// localized strings, then relabels any live page label.
    /// </summary>
    private void ApplyLanguage()
    {
        Title = Localizer.GetString("meeting.page.preview");
        if (TitleText != null)
        {
            TitleText.Text = Localizer.GetString("meeting.page.preview");
        }
        if (CloseButton != null)
        {
            System.Windows.Automation.AutomationProperties.SetName(
                CloseButton, Localizer.GetString("dialog.close"));
        }
        ApplyLivePageLabelLanguage();
    }

    /// <summary>
    /// Only the text blocks tagged "live" are updated; page numbers are left alone. Cards are
    /// searched by tag, so this works on cards built by Rebuild without rebuilding them.
    /// </summary>
    internal void ApplyLivePageLabelLanguage()
    {
        if (PagesHost == null)
        {
            return;
        }
        string liveLabel = Localizer.GetString("meeting.page.live");
        foreach (var child in PagesHost.Children)
        {
            if (child is not DependencyObject card)
            {
                continue;
            }
            var text = FindTaggedText(card, "live");
            if (text != null)
            {
                text.Text = liveLabel;
            }
        }
    }

    /// <summary>
    /// Discards every card and builds one per host page. Each thumbnail is rendered at ThumbWidth,
    /// with its height taken from the canvas aspect, e.g. 1920x1080 at width 210 gives 118.125.
    /// Math.Max(sourceW, 1) prevents a division by zero for an empty canvas.
    /// </summary>
    private void Rebuild()
    {
        if (PagesHost == null)
        {
            return;
        }
        PagesHost.Children.Clear();

        int count = _host.MeetingPageCount;
        int current = _host.CurrentMeetingPageIndex;
        var (sourceW, sourceH) = _host.GetMeetingCanvasSize();
        double thumbW = ThumbWidth;
        double thumbH = thumbW * sourceH / Math.Max(sourceW, 1);
        // Resources are looked up per build. The two current-page brushes fall back to the normal
        // rim and tint when missing, so a null is never assigned where the fallback exists.
        Brush rimBrush = TryFindResource("MeetingChipIconBrush") as Brush;
        Brush tintBrush = TryFindResource("MeetingChipTint") as Brush;
        Brush chipBorder = TryFindResource("MeetingChipRim") as Brush;
        Brush currentRimBrush =
            TryFindResource("MeetingPageCurrentRim") as Brush ?? rimBrush;
        Brush currentFillBrush =
            TryFindResource("MeetingPageCurrentFill") as Brush ?? tintBrush;
        Style pageIconButtonStyle =
            TryFindResource("MeetingPageIconButtonStyle") as Style;
        Style pageThumbButtonStyle =
            TryFindResource("MeetingPageThumbButtonStyle") as Style;
        for (int index = 0; index < count; index++)
        {
            // Copy of the loop variable for the click lambdas; a for loop's variable is shared
            // across iterations, so capturing index directly would give every card the final
            // count.
            int captured = index;
            bool on = index == current;
            var thumb = _host.RenderMeetingPageThumbnail(index, thumbW);
            var image = new Image
            {
                Source = thumb,
                Width = thumbW,
                Height = thumbH,
                Stretch = Stretch.Fill,
                SnapsToDevicePixels = true,
            };
            // The thumbnail is the button's Content, not a logical child, which is why the Find
            // helpers look into ContentControl.Content explicitly.
            var thumbButton = new Button
            {
                Style = pageThumbButtonStyle,
                Content = image,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            BottomToolbarControl.WireButton(
                thumbButton, (_, _) => OnPageClicked(captured));
            // The "page" tag lets SyncToCurrentPage find and recolor this label without
            // rebuilding.
            var pageLabel = new TextBlock
            {
                Tag = "page",
                Text = (index + 1).ToString(CultureInfo.CurrentCulture),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = on ? currentRimBrush : rimBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The delete button exists on every card but is shown only on the current page when it
            // is not the live page; SyncToCurrentPage toggles this visibility.
            bool notLive = index != _host.MeetingLivePageIndex;
            var deleteButton = new Button
            {
                Tag = "delete",
                Style = pageIconButtonStyle,
                Margin = new Thickness(6, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = on && notLive ? Visibility.Visible : Visibility.Collapsed,
                Content = new FluentIcon
                {
                    Icon = "delete",
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = rimBrush,
                },
            };
            BottomToolbarControl.WireButton(
                deleteButton, (_, _) => OnDeleteClicked(captured));
            var labelRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Only the live page gets the "live" label, placed before the number in the centered
            // row; it ignores hit testing.
            if (index == _host.MeetingLivePageIndex)
            {
                labelRow.Children.Add(new TextBlock
                {
                    Tag = "live",
                    Text = Localizer.GetString("meeting.page.live"),
                    FontSize = 14,
                    Foreground = on ? currentRimBrush : rimBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    IsHitTestVisible = false,
                });
            }
            labelRow.Children.Add(pageLabel);
            var labelGrid = new Grid
            {
                Margin = new Thickness(0, 6, 0, 0),
                Height = 28,
            };
            // Star, Auto, Star columns keep the label row centered on the card while the delete
            // button sits in the right-hand star column without pushing it off center.
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(labelRow, 1);
            Grid.SetColumn(deleteButton, 2);
            labelGrid.Children.Add(labelRow);
            labelGrid.Children.Add(deleteButton);
            var column = new StackPanel();
            column.Children.Add(thumbButton);
            column.Children.Add(labelGrid);
            var card = new Border
            {
                CornerRadius = new CornerRadius(ThumbCornerRadius),
                Margin = new Thickness(6),
                Child = column,
                SnapsToDevicePixels = true,
            };
            ApplyCardChrome(card, on, currentFillBrush,
                tintBrush, currentRimBrush, chipBorder);
            PagesHost.Children.Add(card);
        }
        // Records what was built, so SyncToCurrentPage knows the previously current index and
        // PlaceOnHost can detect a width change.
        _thumbShownIndex = current;
        _renderedCardWidth = _cardWidth;
        UpdatePager();
        RequestScrollCurrentIntoView();
    }

    /// <summary>
    /// Rebuilding a hidden window is skipped; the next PlaceOnHost or SyncToCurrentPage handles the
    /// cards when it is shown.
    /// </summary>
    internal void RebuildFromInk()
    {
        if (!IsVisible)
        {
            return;
        }
        Rebuild();
    }

    // Page switch: re-style the existing cards in place instead of
    // rebuilding them, then bring the current card into view.
    internal void SyncToCurrentPage()
    {
        // Cards can be restyled in place only if there is one per page; any added or removed page
        // forces a full rebuild.
        if (PagesHost == null || PagesHost.Children.Count != _host.MeetingPageCount)
        {
            Rebuild();
            return;
        }
        int current = _host.CurrentMeetingPageIndex;
        int previous = _thumbShownIndex;
        Brush rimBrush = TryFindResource("MeetingChipIconBrush") as Brush;
        Brush tintBrush = TryFindResource("MeetingChipTint") as Brush;
        Brush chipBorder = TryFindResource("MeetingChipRim") as Brush;
        Brush currentRimBrush =
            TryFindResource("MeetingPageCurrentRim") as Brush ?? rimBrush;
        Brush currentFillBrush =
            TryFindResource("MeetingPageCurrentFill") as Brush ?? tintBrush;
        // Restyles every card, not just the old and new current ones, so styling is correct even
        // if _thumbShownIndex is stale.
        for (int i = 0; i < PagesHost.Children.Count; i++)
        {
            if (PagesHost.Children[i] is not Border card)
            {
                continue;
            }
            bool on = i == current;
            ApplyCardChrome(card, on, currentFillBrush,
                tintBrush, currentRimBrush, chipBorder);
            var label = FindPageLabel(card);
            if (label != null)
            {
                label.Foreground = on ? currentRimBrush : rimBrush;
            }
            var liveText = FindTaggedText(card, "live");
            if (liveText != null)
            {
                liveText.Foreground = on ? currentRimBrush : rimBrush;
            }
            var deleteButton = FindTaggedButton(card, "delete");
            if (deleteButton != null)
            {
                deleteButton.Visibility = on && i != _host.MeetingLivePageIndex
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }
        // Only while the window is hidden, the previously current and the newly current thumbnails
        // are re-rendered; the previous one is skipped if it is the same page or none was
        // recorded.
        if (!IsVisible)
        {
            if (previous >= 0 && previous != current)
            {
                RefreshThumbBitmap(previous);
            }
            RefreshThumbBitmap(current);
        }
        _thumbShownIndex = current;
        UpdatePager();
        RequestScrollCurrentIntoView();
    }

    /// <summary>
    /// The current card gets a 3-DIP rim and padding 10,8. Others get a 1-DIP rim plus an inset of
    /// 2, giving padding 12,10. Rim plus padding is 13 by 11 either way, so thumbnails do not move
    /// when the selection changes.
    /// </summary>
    private static void ApplyCardChrome(
        Border card, bool on, Brush currentFill, Brush tint,
        Brush currentRim, Brush rim)
    {
        double rim_width = on ? ThumbFrame : 1;
        double inset = ThumbFrame - rim_width;
        card.Background = on ? currentFill : tint;
        card.BorderBrush = on ? currentRim : rim;
        card.BorderThickness = new Thickness(rim_width);
        card.Padding = new Thickness(10 + inset, 8 + inset, 10 + inset, 8 + inset);
    }

    /// <summary>
    /// Entry point for other code; goes through the request counter, so it cancels any pending
    /// deferred scroll.
    /// </summary>
    internal void ScrollCurrentIntoView()
    {
        RequestScrollCurrentIntoView();
    }

    /// <summary>
    /// Re-renders one card's thumbnail at the current ThumbWidth; out-of-range indexes and cards
    /// without an image are ignored.
    /// </summary>
    private void RefreshThumbBitmap(int index)
    {
        if (PagesHost == null || index < 0 || index >= PagesHost.Children.Count)
        {
            return;
        }
        var element = PagesHost.Children[index];
        if (element == null)
        {
            return;
        }
        var thumb = FindThumbImage(element);
        if (thumb == null)
        {
            return;
        }
        thumb.Source = _host.RenderMeetingPageThumbnail(index, ThumbWidth);
    }

    /// <summary>
    /// Finds the page-number label placed by Rebuild.
    /// </summary>
    private static TextBlock FindPageLabel(DependencyObject node) => FindTaggedText(node, "page");

    /// <summary>
    /// Depth-first search that returns the first TextBlock whose string Tag equals the given tag,
    /// checking the node itself, then a ContentControl's Content, then logical children.
    /// </summary>
    private static TextBlock FindTaggedText(DependencyObject node, string tag)
    {
        if (node is TextBlock { Tag: string t } text && t == tag)
        {
            return text;
        }
        // A ContentControl's Content isn't a logical child, so reach into
        // the button's face explicitly - otherwise the live slide's color
        // never follows the current page.
        if (node is ContentControl { Content: DependencyObject content })
        {
            var inContent = FindTaggedText(content, tag);
            if (inContent != null)
            {
                return inContent;
            }
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dep)
            {
                var found = FindTaggedText(dep, tag);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Same depth-first search as FindTaggedText, but matches a Button by its string Tag; used to
    /// find each card's delete button.
    /// </summary>
    private static Button FindTaggedButton(DependencyObject node, string tag)
    {
        if (node is Button { Tag: string t } button && t == tag)
        {
            return button;
        }
        if (node is ContentControl { Content: DependencyObject content })
        {
            var inContent = FindTaggedButton(content, tag);
            if (inContent != null)
            {
                return inContent;
            }
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dep)
            {
                var found = FindTaggedButton(dep, tag);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    // The first Image under a card - the thumbnail inside its page button.
    private static Image FindThumbImage(DependencyObject node)
    {
        if (node is Image image)
        {
            return image;
        }
        if (node is ContentControl { Content: DependencyObject content })
        {
            var inContent = FindThumbImage(content);
            if (inContent != null)
            {
                return inContent;
            }
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dep)
            {
                var found = FindThumbImage(dep);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Tries to scroll now. If the cards are not laid out, it retries once at Render priority,
    /// unless a newer request has replaced this one. The reveal finishes after that retry whether
    /// or not the scroll succeeded, so the window cannot stay invisible.
    /// </summary>
    private void RequestScrollCurrentIntoView()
    {
        int request = ++_scrollRequest;
        if (TryScrollCurrentIntoView(request))
        {
            FinishFirstReveal();
            return;
        }
        // Cards not laid out yet: retry once after the next layout pass.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (request != _scrollRequest)
            {
                return;
            }
            TryScrollCurrentIntoView(request);
            FinishFirstReveal();
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Always targets the host's current page, read at call time, so a deferred retry uses the page
    /// that is current then.
    /// </summary>
    private bool TryScrollCurrentIntoView(int request)
    {
        return TryScrollIndexIntoView(_host.CurrentMeetingPageIndex, request);
    }

    // Collecting lands a page's thumbnail in its card's slot: scroll the
    // card into view synchronously, report the thumbnail's screen rect in
    // DIPs, and hide the thumbnail until the landing is restored.
    internal bool TryPrepareCollectLanding(int index, out Rect screenDip)
    {
        screenDip = Rect.Empty;
        _scrollRequest++;
        _suppressScrollPin = false;
        if (PagesHost == null || PagesScroller == null)
        {
            return false;
        }
        if (index < 0 || index >= PagesHost.Children.Count)
        {
            return false;
        }
        // Forced layout passes before and after scrolling make the thumbnail's position and size
        // readable synchronously in the same call.
        UpdateLayout();
        int request = _scrollRequest;
        int current = _host.CurrentMeetingPageIndex;
        // Prefers keeping the current page in view; only if that fails is the target card scrolled
        // to.
        if (!TryScrollIndexIntoView(current, request))
        {
            TryScrollIndexIntoView(index, request);
        }
        UpdateLayout();
        if (PagesHost.Children[index] is not DependencyObject element)
        {
            return false;
        }
        var thumb = FindThumbImage(element);
        if (thumb == null || thumb.ActualWidth < 2 || thumb.ActualHeight < 2)
        {
            return false;
        }
        // If the card still sits outside the scroller, scroll to it directly.
        if (IsOutsideScroller(thumb))
        {
            TryScrollIndexIntoView(index, request);
            UpdateLayout();
        }
        if (!TryElementScreenDip(thumb, out screenDip))
        {
            return false;
        }
        // Hide only the image - the card chrome (number + delete) stays put
        // while the flight stands in for the thumbnail.
        thumb.Opacity = 0;
        // Remembered so RestoreCollectThumb can make this image visible again; only one hidden
        // thumbnail is tracked at a time.
        _collectHiddenThumb = index;
        return true;
    }

    /// <summary>
    /// Clears the marker before anything else, so a second call does nothing; a rebuilt list whose
    /// cards are new needs no restore.
    /// </summary>
    internal void RestoreCollectThumb()
    {
        int index = _collectHiddenThumb;
        _collectHiddenThumb = -1;
        if (PagesHost == null || index < 0 || index >= PagesHost.Children.Count)
        {
            return;
        }
        if (PagesHost.Children[index] is not DependencyObject element)
        {
            return;
        }
        var thumb = FindThumbImage(element);
        if (thumb != null)
        {
            thumb.Opacity = 1;
        }
    }

    /// <summary>
    /// True when the element's top is within 4 DIPs of the viewport top or its bottom within 4 DIPs
    /// of the viewport bottom. With no viewport yet, or when the transform throws, it reports
    /// false.
    /// </summary>
    private bool IsOutsideScroller(FrameworkElement element)
    {
        if (PagesScroller == null || PagesScroller.ViewportHeight < 1)
        {
            return false;
        }
        try
        {
            var p = element.TransformToAncestor(PagesScroller).Transform(new Point(0, 0));
            return p.Y < 4 || p.Y + element.ActualHeight > PagesScroller.ViewportHeight - 4;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Converts the element's top-left and bottom-right from device pixels to DIPs using the
    /// element's DPI. Returns false for rects of 2 DIPs or less or when the element is not on
    /// screen and PointToScreen throws.
    /// </summary>
    private bool TryElementScreenDip(FrameworkElement element, out Rect dip)
    {
        dip = Rect.Empty;
        try
        {
            var dpi = VisualTreeHelper.GetDpi(element);
            double sx = dpi.DpiScaleX > 0.01 ? dpi.DpiScaleX : 1;
            double sy = dpi.DpiScaleY > 0.01 ? dpi.DpiScaleY : 1;
            var topLeft = element.PointToScreen(new Point(0, 0));
            var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            dip = new Rect(
                new Point(topLeft.X / sx, topLeft.Y / sy),
                new Point(bottomRight.X / sx, bottomRight.Y / sy));
            return dip.Width > 2 && dip.Height > 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scrolls the minimum needed to bring the card fully inside the viewport with an 8-DIP margin.
    /// Card top at -30 raises the offset by 38, so the top lands at 8. With viewport 600 and bottom
    /// at 650, the offset grows by 650 - 592 = 58. Returns true even when no scroll is needed.
    /// </summary>
    private bool TryScrollIndexIntoView(int index, int request)
    {
        if (PagesHost == null || PagesScroller == null)
        {
            return false;
        }
        if (index < 0 || index >= PagesHost.Children.Count)
        {
            return false;
        }
        if (PagesHost.Children[index] is not FrameworkElement target)
        {
            return false;
        }
        if (PagesScroller.ViewportHeight < 1)
        {
            // A just-grown window's scroller can still report the old
            // geometry; one forced pass settles it.
            UpdateLayout();
        }
        // Returns false when no measurable geometry is available, leaving the caller to retry
        // later.
        if (PagesScroller.ViewportHeight < 1 || target.ActualHeight < 1)
        {
            // Not laid out yet: the dispatcher retry handles it later.
            return false;
        }
        // Our own scroll must not read as a user pin (that would defeat the
        // auto-close for which this preview exists).
        _suppressScrollPin = true;
        try
        {
            var position = target.TransformToAncestor(PagesScroller).Transform(new Point(0, 0));
            double top = position.Y;
            double bottom = top + target.ActualHeight;
            if (top < 8)
            {
                PagesScroller.ScrollToVerticalOffset(PagesScroller.VerticalOffset + top - 8);
            }
            else if (bottom > PagesScroller.ViewportHeight - 8)
            {
                PagesScroller.ScrollToVerticalOffset(
                    PagesScroller.VerticalOffset + bottom - (PagesScroller.ViewportHeight - 8));
            }
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The flag is cleared at ApplicationIdle, after the scroll's layout and ScrollChanged
            // have been processed. It is cleared only if no newer request has started, so an older
            // callback cannot reopen pinning during a newer scroll.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (request == _scrollRequest)
                {
                    _suppressScrollPin = false;
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    /// <summary>
    /// Count is at least 1, so an empty deck shows "1/1" with all four buttons disabled. Page index
    /// 0 of 5 shows "1/5" with First and Prev disabled.
    /// </summary>
    private void UpdatePager()
    {
        int count = Math.Max(1, _host.MeetingPageCount);
        int displayIndex = Math.Clamp(_host.CurrentMeetingPageIndex + 1, 1, count);
        if (PageFractionText != null)
        {
            PageFractionText.Text = displayIndex + "/" + count;
        }
        if (FirstPageButton != null)
        {
            FirstPageButton.IsEnabled = displayIndex > 1;
        }
        if (PrevThumbButton != null)
        {
            PrevThumbButton.IsEnabled = displayIndex > 1;
        }
        if (NextThumbButton != null)
        {
            NextThumbButton.IsEnabled = displayIndex < count;
        }
        if (LastPageButton != null)
        {
            LastPageButton.IsEnabled = displayIndex < count;
        }
    }

    /// <summary>
    /// Each pager button computes a target from the host's current index; GoToThumbPage ignores
    /// targets outside the page range.
    /// </summary>
    private void OnFirstPageClicked(object sender, RoutedEventArgs e)
    {
        GoToThumbPage(0);
    }

    private void OnPrevThumbClicked(object sender, RoutedEventArgs e)
    {
        GoToThumbPage(_host.CurrentMeetingPageIndex - 1);
    }

    private void OnNextThumbClicked(object sender, RoutedEventArgs e)
    {
        GoToThumbPage(_host.CurrentMeetingPageIndex + 1);
    }

    /// <summary>
    /// "Last" goes to the host's live page index, not to the final page in the list.
    /// </summary>
    private void OnLastPageClicked(object sender, RoutedEventArgs e)
    {
        GoToThumbPage(_host.MeetingLivePageIndex);
    }

    /// <summary>
    /// Out-of-range targets are ignored silently, so Prev on the first page or Next on the last
    /// page does nothing even if the button was enabled.
    /// </summary>
    private void GoToThumbPage(int index)
    {
        if (index < 0 || index >= _host.MeetingPageCount)
        {
            return;
        }
        _host.PinMeetingPagePreview();
        _host.SwitchToMeetingPage(index);
    }

    /// <summary>
    /// Card click: pins the preview, then asks the host to switch; the host's switch is expected to
    /// call back into SyncToCurrentPage.
    /// </summary>
    private void OnPageClicked(int index)
    {
        _host.PinMeetingPagePreview();
        _host.SwitchToMeetingPage(index);
    }

    /// <summary>
    /// The live page cannot be deleted, even if a delete click arrives for it. Any page collect in
    /// progress is cancelled before the prompt opens.
    /// </summary>
    private void OnDeleteClicked(int index)
    {
        if (index == _host.MeetingLivePageIndex)
        {
            return;
        }
        _host.PinMeetingPagePreview();
        _host.CancelMeetingPageCollect();
        string title = Localizer.GetString("meeting.page.delete_title");
        string message = string.Format(
            CultureInfo.CurrentCulture,
            Localizer.GetString("meeting.page.delete_confirm"), index + 1);
        // The prompt is anchored to the page card and the window's Card element when both screen
        // rects can be measured; otherwise the unanchored prompt is used. Deleting happens only on
        // an explicit Yes.
        var result = TryPageScreenDip(index, out var dip)
            && Card != null && TryElementScreenDip(Card, out var cardDip)
                ? MeetingGlassPrompt.ShowYesNo(this, title, message, dip, cardDip)
                : MeetingGlassPrompt.ShowYesNo(this, title, message);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }
        _host.DeleteMeetingPage(index);
    }

    /// <summary>
    /// Screen rect of the whole card, not just the thumbnail, for anchoring the delete prompt.
    /// </summary>
    private bool TryPageScreenDip(int index, out Rect dip)
    {
        dip = Rect.Empty;
        if (PagesHost == null || index < 0 || index >= PagesHost.Children.Count)
        {
            return false;
        }
        if (PagesHost.Children[index] is not FrameworkElement element)
        {
            return false;
        }
        return TryElementScreenDip(element, out dip);
    }

    /// <summary>
    /// Closing goes through the host, not Close() directly.
    /// </summary>
    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        _host.CloseMeetingPagePreview();
    }

    // Three pointer lanes (mouse, stylus, touch); the first one down owns
    // the drag, and mouse events promoted from a stylus are ignored.
    private void OnResizeMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A mouse event with a StylusDevice is promoted from a pen, and the stylus lane already
        // handles that pen; a second pointer is ignored while a drag is live.
        if (e.StylusDevice != null || _resizePointer != ResizePointer.None)
        {
            return;
        }
        // BeginResize can refuse, e.g. while a previous drag is still finishing; then the mouse is
        // not captured.
        if (!BeginResize(ResizePointer.Mouse, ScreenX(e.GetPosition(this))))
        {
            return;
        }
        ResizeGrip.CaptureMouse();
        e.Handled = true;
    }

    private void OnResizeMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_resizePointer != ResizePointer.Mouse)
        {
            return;
        }
        UpdateResize(ScreenX(e.GetPosition(this)));
        e.Handled = true;
    }

    private void OnResizeMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_resizePointer != ResizePointer.Mouse)
        {
            return;
        }
        EndResize();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture, e.g. to another window, commits the drag like a button release.
    /// </summary>
    private void OnResizeLostMouse(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_resizePointer == ResizePointer.Mouse)
        {
            EndResize();
        }
    }

    /// <summary>
    /// Starts a stylus-owned drag; capture keeps stylus moves coming to the grip outside its
    /// bounds.
    /// </summary>
    private void OnResizeStylusDown(object sender, System.Windows.Input.StylusDownEventArgs e)
    {
        if (e.StylusDevice == null || _resizePointer != ResizePointer.None)
        {
            return;
        }
        if (!BeginResize(ResizePointer.Stylus, ScreenX(e.GetPosition(this))))
        {
            return;
        }
        ResizeGrip.CaptureStylus();
        e.Handled = true;
    }

    private void OnResizeStylusMove(object sender, System.Windows.Input.StylusEventArgs e)
    {
        if (_resizePointer != ResizePointer.Stylus)
        {
            return;
        }
        UpdateResize(ScreenX(e.GetPosition(this)));
        e.Handled = true;
    }

    private void OnResizeStylusUp(object sender, System.Windows.Input.StylusEventArgs e)
    {
        if (_resizePointer != ResizePointer.Stylus)
        {
            return;
        }
        EndResize();
        e.Handled = true;
    }

    private void OnResizeLostStylus(object sender, System.Windows.Input.StylusEventArgs e)
    {
        if (_resizePointer == ResizePointer.Stylus)
        {
            EndResize();
        }
    }

    /// <summary>
    /// The starting touch device is recorded after BeginResize, because BeginResize clears
    /// _resizeTouch.
    /// </summary>
    private void OnResizeTouchDown(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (e.TouchDevice == null || _resizePointer != ResizePointer.None)
        {
            return;
        }
        if (!BeginResize(ResizePointer.Touch, ScreenX(e.GetTouchPoint(this).Position)))
        {
            return;
        }
        _resizeTouch = e.TouchDevice;
        ResizeGrip.CaptureTouch(e.TouchDevice);
        e.Handled = true;
    }

    /// <summary>
    /// Moves from any finger other than the one that started the drag are ignored.
    /// </summary>
    private void OnResizeTouchMove(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (_resizePointer != ResizePointer.Touch || !ReferenceEquals(e.TouchDevice, _resizeTouch))
        {
            return;
        }
        UpdateResize(ScreenX(e.GetTouchPoint(this).Position));
        e.Handled = true;
    }

    private void OnResizeTouchUp(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (_resizePointer != ResizePointer.Touch || !ReferenceEquals(e.TouchDevice, _resizeTouch))
        {
            return;
        }
        EndResize();
        e.Handled = true;
    }

    private void OnResizeLostTouch(object sender, System.Windows.Input.TouchEventArgs e)
    {
        if (_resizePointer == ResizePointer.Touch && ReferenceEquals(e.TouchDevice, _resizeTouch))
        {
            EndResize();
        }
    }

    /// <summary>
    /// Snapshots the start width, scroll state and thumbnail height. It also removes the shadow
    /// effect and switches thumbnails to low-quality scaling, so each drag frame costs less;
    /// RestoreResizeChrome undoes both.
    /// </summary>
    private bool BeginResize(ResizePointer kind, double screenX)
    {
        if (ResizeGrip == null || _resizeEnding || _resizePointer != ResizePointer.None)
        {
            return false;
        }
        _resizePointer = kind;
        _resizeTouch = null;
        _resizeStartScreenX = screenX;
        _resizeStartWidth = _cardWidth;
        _resizeOffset = PagesScroller?.VerticalOffset ?? 0;
        _resizeExtent = PagesScroller?.ExtentHeight ?? 0;
        var (sourceW, sourceH) = _host.GetMeetingCanvasSize();
        _resizeThumbH = ThumbWidth * sourceH / Math.Max(sourceW, 1);
        _resizeShownWidth = _cardWidth;
        if (ShadowPlate != null)
        {
            _resizeShadow = ShadowPlate.Effect;
            ShadowPlate.Effect = null;
        }
        if (PagesHost != null)
        {
            RenderOptions.SetBitmapScalingMode(PagesHost, BitmapScalingMode.LowQuality);
        }
        _host.PinMeetingPagePreview();
        return true;
    }

    /// <summary>
    /// Converts the pointer's screen-pixel travel to DIPs and mirrors it for right docking. Moving
    /// 150 px at 150% from a 280 start gives 280 + 100 = 380. The result is clamped, and the
    /// preferred width set to the clamped value, so the saved width never exceeds what the host
    /// allows.
    /// </summary>
    private void UpdateResize(double screenX)
    {
        if (_resizePointer == ResizePointer.None)
        {
            return;
        }
        double scale = 1;
        try
        {
            double s = VisualTreeHelper.GetDpi(this).DpiScaleX;
            if (s > 0.01)
            {
                scale = s;
            }
        }
        catch
        {
            scale = 1;
        }
        double dx = (screenX - _resizeStartScreenX) / scale;
        if (DockOnRight)
        {
            dx = -dx;
        }
        _preferredCardWidth = _resizeStartWidth + dx;
        _cardWidth = DisplayCardWidth();
        _preferredCardWidth = _cardWidth;
        // The first move of a burst is applied at once; later moves only update _cardWidth and are
        // applied by timer ticks, so many pointer moves share one frame.
        bool first = _resizeTimer?.IsEnabled != true;
        EnsureResizeTimer();
        if (first && Math.Abs(_cardWidth - _resizeShownWidth) >= 0.5)
        {
            ApplyResizeFrame();
        }
    }


    /// <summary>
    /// Created once with Render priority; starting an already running timer is skipped.
    /// </summary>
    private void EnsureResizeTimer()
    {
        if (_resizeTimer == null)
        {
            _resizeTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(ResizeApplyIntervalMs)
            };
            _resizeTimer.Tick += OnResizeTimerTick;
        }
        if (!_resizeTimer.IsEnabled)
        {
            _resizeTimer.Start();
        }
    }

    /// <summary>
    /// Stops itself once no drag is live, and skips ticks where the width has moved less than half
    /// a DIP since the last frame.
    /// </summary>
    private void OnResizeTimerTick(object sender, EventArgs e)
    {
        if (_resizePointer == ResizePointer.None)
        {
            _resizeTimer?.Stop();
            return;
        }
        if (Math.Abs(_cardWidth - _resizeShownWidth) < 0.5)
        {
            return;
        }
        ApplyResizeFrame();
    }

    /// <summary>
    /// Resizes the thumbnails, restores the scroll ratio, then sets the window size.
    /// </summary>
    private void ApplyResizeFrame()
    {
        // Capture the width once so the thumbnails, the scroll position and
        // the window size all use the same value this frame.
        double snapped = _cardWidth;
        _resizeShownWidth = snapped;
        ApplyThumbSizes();
        ApplyResizeScroll();
        double targetWidth = snapped + ShadowPadRight;
        // Dispatcher processing is suspended so Width and Left change with no layout or render in
        // between. When docked right, the right edge stays fixed: Left 900, Width 298 gives right
        // 1198, and a target of 398 moves Left to 800.
        using (Dispatcher.DisableProcessing())
        {
            if (DockOnRight)
            {
                double right = Left + Width;
                Width = targetWidth;
                Left = right - targetWidth;
            }
            else
            {
                Width = targetWidth;
            }
        }
    }

    /// <summary>
    /// Entry point for other code to stop a drag; it abandons the drag, so no final frame or
    /// rebuild runs.
    /// </summary>
    internal void EndActiveResize()
    {
        AbandonResize();
    }

    /// <summary>
    /// Clears the pointer state before releasing capture, because the release raises a lost-capture
    /// event that calls back here and then returns at the None check. Applies any pending frame,
    /// restores chrome, saves the width, then rebuilds if the thumbnails are still sized for the
    /// old width.
    /// </summary>
    private void EndResize()
    {
        if (_resizePointer == ResizePointer.None)
        {
            return;
        }
        _resizeTimer?.Stop();
        var kind = _resizePointer;
        var touch = _resizeTouch;
        _resizePointer = ResizePointer.None;
        _resizeTouch = null;
        _resizeEnding = true;
        ReleaseResizeCapture(kind, touch);
        try
        {
            if (Math.Abs(_cardWidth - _resizeShownWidth) >= 0.5)
            {
                ApplyResizeFrame();
            }
            RestoreResizeChrome();
            MeetingSetupStore.SavePagePreviewWidth(_preferredCardWidth);
            if (Math.Abs(_cardWidth - _renderedCardWidth) > 0.5)
            {
                Rebuild();
            }
        }
        finally
        {
            // Reset in finally so an exception in the rebuild does not block later drags.
            _resizeEnding = false;
        }
    }

    /// <summary>
    /// Stops the timer even when no drag is live. Unlike EndResize it applies no final frame and
    /// does not rebuild.
    /// </summary>
    private void AbandonResize()
    {
        _resizeTimer?.Stop();
        if (_resizePointer == ResizePointer.None)
        {
            return;
        }
        var kind = _resizePointer;
        var touch = _resizeTouch;
        _resizePointer = ResizePointer.None;
        _resizeTouch = null;
        ReleaseResizeCapture(kind, touch);
        RestoreResizeChrome();
        // Closing with the gesture live must not lose its width: the next
        // open starts from the saved value.
        MeetingSetupStore.SavePagePreviewWidth(_preferredCardWidth);
        // Marks the rendered width as unknown, so the next PlaceOnHost sees a difference and
        // rebuilds the cards.
        _renderedCardWidth = -1;
    }

    /// <summary>
    /// Releases capture only for the lane that owned the drag; exceptions from releasing are
    /// swallowed so ending a drag cannot throw.
    /// </summary>
    private void ReleaseResizeCapture(ResizePointer kind, System.Windows.Input.TouchDevice touch)
    {
        try
        {
            if (kind == ResizePointer.Mouse)
            {
                ResizeGrip.ReleaseMouseCapture();
            }
            else if (kind == ResizePointer.Stylus)
            {
                ResizeGrip.ReleaseStylusCapture();
            }
            else if (kind == ResizePointer.Touch && touch != null)
            {
                ResizeGrip.ReleaseTouchCapture(touch);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Restores the default thumbnail scaling and the saved shadow, then re-aims the shadow because
    /// the docking side may have changed.
    /// </summary>
    private void RestoreResizeChrome()
    {
        if (PagesHost != null)
        {
            RenderOptions.SetBitmapScalingMode(PagesHost, BitmapScalingMode.Unspecified);
        }
        if (ShadowPlate != null)
        {
            ShadowPlate.Effect = _resizeShadow;
        }
        _resizeShadow = null;
        ApplyShadowDirection();
    }

    /// <summary>
    /// Points the drop shadow away from the docked edge: 0 degrees (to the right) when docked left,
    /// 180 degrees when docked right. Does nothing if the plate has no DropShadowEffect.
    /// </summary>
    private void ApplyShadowDirection()
    {
        if (ShadowPlate?.Effect is not DropShadowEffect shadow)
        {
            return;
        }
        shadow.Direction = DockOnRight ? 180 : 0;
    }

    /// <summary>
    /// Snaps the drag thumbnail size to whole physical pixels: ThumbWidth 211.3 at 1.25 pixels per
    /// DIP gives 264.125, rounded to 264, which is 211.2 DIPs. Height is snapped the same way from
    /// the canvas aspect.
    /// </summary>
    private void GetDragThumbSize(out double width, out double height)
    {
        double scale = 1;
        try
        {
            double s = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            if (s > 0.01)
            {
                scale = s;
            }
        }
        catch
        {
            scale = 1;
        }
        width = Math.Round(ThumbWidth * scale) / scale;
        var (sourceW, sourceH) = _host.GetMeetingCanvasSize();
        height = Math.Round(width * sourceH / Math.Max(sourceW, 1) * scale) / scale;
    }

    // Per-move cost is two Image property writes per card - the thumbnail
    // bitmaps stay cached at their first-paint size, scaled to the drag size
    // on the fly. The drag size is snapped to physical pixels.
    private void ApplyThumbSizes()
    {
        if (PagesHost == null || PagesHost.Children.Count == 0)
        {
            return;
        }
        GetDragThumbSize(out double thumbW, out double thumbH);
        int count = PagesHost.Children.Count;
        for (int i = 0; i < count; i++)
        {
            if (PagesHost.Children[i] is not DependencyObject card)
            {
                continue;
            }
            var image = FindThumbImage(card);
            if (image == null)
            {
                continue;
            }
            // Unchanged-value writes are skipped: identical Width/Height
            // re-assignments still invalidate the Image's measure chain and
            // cost a layout pass each.
            if (Math.Abs(image.Width - thumbW) >= 0.5 ||
                Math.Abs(image.Height - thumbH) >= 0.5)
            {
                image.Width = thumbW;
                image.Height = thumbH;
            }
        }
    }

    // Thumbnail height tracks the canvas aspect, so the extent grows
    // proportionally - keep the scroll ratio that was on screen when the
    // drag started, measured against the extent captured then.
    private void ApplyResizeScroll()
    {
        if (PagesHost == null || PagesScroller == null || _resizeExtent <= 1)
        {
            return;
        }
        GetDragThumbSize(out _, out double thumbH);
        double delta = (thumbH - _resizeThumbH) * PagesHost.Children.Count;
        double newExtent = _resizeExtent + delta;
        if (newExtent <= 1)
        {
            return;
        }
        // The flag is held only across this call, so the scroll is not taken as user input.
        _suppressScrollPin = true;
        try
        {
            PagesScroller.ScrollToVerticalOffset(_resizeOffset * (newExtent / _resizeExtent));
        }
        finally
        {
            _suppressScrollPin = false;
        }
    }

    // All drag math stays screen-space: this window's own coordinate space
    // is being resized under the pointer - measuring local positions would
    // make every move a function of its own previous result.
    private double ScreenX(Point relativeToThis)
    {
        try
        {
            var screen = PointToScreen(relativeToThis);
            return screen.X;
        }
        catch
        {
            return relativeToThis.X;
        }
    }
}
