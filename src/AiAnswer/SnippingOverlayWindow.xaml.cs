/*
 * Shows a full-screen overlay where the user picks a screen region with the mouse, with touch, or
 * with HID contacts fed in from outside, then captures that region as a System.Drawing bitmap and
 * raises an event that carries it. ConfirmBeforeCapture chooses between two modes. In simple mode
 * a SnippingSimpleDragSession captures as soon as the pointer is released, using either a
 * rectangle or a freeform lasso. In confirm mode a SnippingSelectionController keeps the selection
 * on screen and shows an action menu, and SnippingMenuHitRouter turns presses on that menu into
 * the capture that matches the chosen button. Every input path converts points into OverlayCanvas
 * coordinates, and all paths share the _hid contact tracker, which makes the mouse handlers ignore
 * input while HID contacts are down. Capture paths close the window before raising their event and
 * hand the bitmap to the handler without disposing it here; failure and cancel paths reset state,
 * close, and raise Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrawingBitmap = System.Drawing.Bitmap;
using Media = System.Windows.Media;
using CalmeFen.Snipping;

namespace CalmeFen.AiAnswer;

public partial class SnippingOverlayWindow : Window, ISnippingOverlayHidTarget
{
    /// <summary>
    /// Shared by the selection controller and the drag session; it draws the shading, frame,
    /// handles and lasso, and places the action menu next to a selection.
    /// </summary>
    readonly SnippingShadeVisuals _visuals;
    /// <summary>
    /// Confirm-mode selection state; its Phase is Confirmed once the selection is fixed and the
    /// action menu is showing.
    /// </summary>
    readonly SnippingSelectionController _confirmSelection;
    /// <summary>
    /// Simple-mode drag that captures on release; it raises CaptureRequested for rectangles and
    /// FreeformCaptureRequested for lassos.
    /// </summary>
    readonly SnippingSimpleDragSession _simpleDrag;
    /// <summary>
    /// Maps menu buttons to actions so that presses by coordinate, by touch id or by HID contact id
    /// can trigger them without a WPF Click.
    /// </summary>
    readonly SnippingMenuHitRouter _menuRouter;
    /// <summary>
    /// Tracks the ids of pressed HID contacts; while IsDriving is set or Count is above zero, the
    /// mouse handlers swallow or ignore events so a second selection cannot start.
    /// </summary>
    readonly SnippingHidContactTracker _hid = new();
    /// <summary>
    /// Environment.TickCount64 of the last confirm-mode touch down, passed to IsTouchPromotedMouse
    /// so that mouse events WPF synthesizes from that touch are dropped.
    /// </summary>
    long _lastTouchDownTick;

    /// <summary>
    /// Raised by simple mode for both rectangle and freeform captures.
    /// </summary>
    public event Action<DrawingBitmap>? RegionCaptured;

    /// <summary>截图后跳转 AI 搭子页并预填问题。</summary>
    public event Action<DrawingBitmap>? RegionCapturedForAsk;

    /// <summary>截图后打开插图入口并预填关键词（事务箱·图片）。</summary>
    public event Action<DrawingBitmap>? RegionCapturedWithImageKeywordPrompt;

    /// <summary>截图后打开待批解题入口并预填解题请求（事务箱·解题）。</summary>
    public event Action<DrawingBitmap>? RegionCapturedWithSolvePrompt;

    /// <summary>截图后打开文献论文入口并预填检索关键词（事务箱·文献）。</summary>
    public event Action<DrawingBitmap>? RegionCapturedWithLiteraturePrompt;

    /// <summary>截图后打开翻译面板并预填翻译提示（事务箱·翻译）；第二参为目标语言提示文本。</summary>
    public event Action<DrawingBitmap, string>? RegionCapturedWithTranslatePrompt;

    /// <summary>截图后打开 AI 搭子并预填「整理本页」（事务箱·墨迹）。</summary>
    public event Action<DrawingBitmap>? RegionCapturedForOrganizeInk;

    /// <summary>
    /// Mirrors WPF IsVisible; FeedHidPointer drops all input while this is false.
    /// </summary>
    public bool IsSnippingOverlayVisible => IsVisible;

    /// <summary>
    /// Raised only by CancelAndClose, after the window has been closed.
    /// </summary>
    public event Action? Cancelled;

    /// <summary>点击（无拖动）时关闭浮层并触发 TappedWithoutCapture。</summary>
    public bool ShowWindowOnTapWithoutDrag { get; set; }

    /// <summary>框选后弹出操作菜单，由菜单项触发截图。</summary>
    public bool ConfirmBeforeCapture { get; set; }

    /// <summary>任意轨迹框选（套索多边形外涂灰）；截图内容仍为轨迹包络的外接矩形。</summary>
    public bool FreeformCapture
    {
        // Stored on the simple drag session only; the confirm-mode controller never reads it.
        get => _simpleDrag.Freeform;
        set => _simpleDrag.Freeform = value;
    }

    /// <summary>点击无拖动时触发（不截图）。</summary>
    public event Action? TappedWithoutCapture;

    /// <summary>
    /// Construction order matters: _visuals must exist before the controller and the drag session
    /// that draw through it, and _menuRouter before the controller, which receives its
    /// IsPointOnMenu test.
    /// </summary>
    public SnippingOverlayWindow()
    {
        InitializeComponent();

        // Bundles the named XAML elements so the visuals helper can show, hide and position them.
        var hits = new SnippingOverlayElements
        {
            OverlayCanvas = OverlayCanvas,
            FullDim = FullDim,
            DarkTop = DarkTop,
            DarkBottom = DarkBottom,
            DarkLeft = DarkLeft,
            DarkRight = DarkRight,
            SelectionFrame = SelectionFrame,
            HandleTL = HandleTL,
            HandleTR = HandleTR,
            HandleBL = HandleBL,
            HandleBR = HandleBR,
            ActionMenu = ActionMenu,
            LassoStroke = LassoStroke
        };
        _visuals = new SnippingShadeVisuals(hits);

        _menuRouter = new SnippingMenuHitRouter(ActionMenu, Dispatcher);
        // A tiny drag made while nothing is selected is reported as a tap rather than an empty
        // capture.
        _confirmSelection = new SnippingSelectionController(
            _visuals,
            _menuRouter.IsPointOnMenu,
            SnippingTinyDragEmptyBehavior.TapWithoutCapture);

        Loaded += (_, _) =>
        {
            // The window stays left-to-right so canvas coordinates are never mirrored, while the
            // menu alone follows the UI language direction.
            FlowDirection = FlowDirection.LeftToRight;
            if (ActionMenu != null)
            {
                ActionMenu.FlowDirection = Localizer.UiFlowDirection;
            }

            // Bounds are applied here as well as in OnSourceInitialized.
            SnippingVirtualScreenHelper.ApplyBoardScreenBounds(this);
        };

        _simpleDrag = new SnippingSimpleDragSession(_visuals);

        _confirmSelection.EnterConfirmed += OnEnterConfirmed;
        _confirmSelection.CancelRequested += CancelAndClose;
        _confirmSelection.TapWithoutCaptureRequested += OnConfirmTapWithoutCapture;

        _simpleDrag.CancelRequested += CancelAndClose;
        _simpleDrag.TapWithoutCaptureRequested += OnSimpleTapWithoutCapture;
        _simpleDrag.CaptureRequested += OnSimpleCaptureRequested;
        _simpleDrag.FreeformCaptureRequested += OnSimpleFreeformCaptureRequested;

        // These registrations map to the same actions as the Click handlers at the end of the
        // class, so router dispatch and WPF clicks behave alike.
        _menuRouter.Register(BtnMenuLiterature, TryCaptureFromSelectionForLiteraturePrompt);
        _menuRouter.Register(BtnMenuSolve, TryCaptureFromSelectionForSolvePrompt);
        // Translate does not capture; it only shows or hides the row of target languages.
        _menuRouter.Register(BtnMenuTranslate, ToggleTranslateLangRow);
        _menuRouter.Register(BtnMenuImage, TryCaptureFromSelectionForImageKeywordPrompt);
        _menuRouter.Register(BtnMenuInk, TryCaptureFromSelectionForOrganizeInk);
        _menuRouter.Register(BtnMenuConfirm, TryCaptureFromSelectionForAsk);
        _menuRouter.Register(BtnMenuCancel, CancelAndClose);
        RegisterTranslateLangButtons();
        RefreshMenuLabels();
        CollapseTranslateLangRow();

        InstructionText.Text = Localizer.GetString("ai_answer.snipping_instruction");

        // Labels are refreshed again at load so they show the Localizer language current at
        // display time. Focus is taken so that Window_KeyDown receives Escape. The hover wiring
        // reads ConfirmBeforeCapture at this point, so that property must be set before the window
        // loads.
        Loaded += (_, _) =>
        {
            RefreshMenuLabels();
            Focus();
            Keyboard.Focus(this);
            if (ConfirmBeforeCapture)
            {
                ToolbarMouseOnlyHover.WireToolbarHost(ActionMenu);
            }
        };
    }

    void OnEnterConfirmed()
    {
        // 结果菜单出现时收起语言行，避免与主菜单条叠排。
        CollapseTranslateLangRow();
        // Each time the menu appears, this also retags the first language button through
        // ApplyPrimaryTranslateLangTarget.
        RefreshMenuLabels();
    }

    /// <summary>把每个语言按钮注册到菜单命中路由，点击后按其 Tag 截图翻译。</summary>
    void RegisterTranslateLangButtons()
    {
        if (TranslateLangButtons == null) return;
        foreach (Button b in TranslateLangButtons.Children.OfType<Button>())
        {
            // The lambda reads Tag when it runs, not when it is registered, so later retagging of
            // the first button is honored; a missing tag means auto.
            Button captured = b;
            _menuRouter.Register(captured, () =>
            {
                TryCaptureTranslateForLang((captured.Tag as string) ?? "auto");
            });
        }
    }

    /// <summary>首个语言按钮的目标语言：英文界面译为中文，其余界面译为英文。</summary>
    void ApplyPrimaryTranslateLangTarget()
    {
        // Only the first button is retagged. When CurrentLanguage is "EN" (compared
        // case-insensitively), the tag becomes "zh"; when it is "ja", the tag becomes "en".
        Button? first = TranslateLangButtons?.Children.OfType<Button>().FirstOrDefault();
        if (first == null) return;
        bool chineseUi = string.Equals(Localizer.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase);
        first.Tag = chineseUi ? "zh" : "en";
    }

    /// <summary>
    /// On its own the main row is rounded on all four corners; ToggleTranslateLangRow rounds only
    /// its top corners so that it and the language row below read as one block.
    /// </summary>
    void CollapseTranslateLangRow()
    {
        if (TranslateLangRow != null)
            TranslateLangRow.Visibility = Visibility.Collapsed;
        if (MainActionRow != null)
            MainActionRow.CornerRadius = new CornerRadius(6);
        SyncActionMenuLayoutNow();
    }

    void ToggleTranslateLangRow()
    {
        if (TranslateLangRow?.Visibility == Visibility.Visible)
        {
            CollapseTranslateLangRow();
            return;
        }
        if (MainActionRow != null)
            MainActionRow.CornerRadius = new CornerRadius(6, 6, 0, 0);
        if (TranslateLangRow != null)
            TranslateLangRow.Visibility = Visibility.Visible;
        SyncActionMenuLayoutNow();
    }

    /// <summary>
    /// Forces layout so the menu's new height is known before it is placed again beside the
    /// selection. Placement only happens in the Confirmed phase, because only then is a menu shown,
    /// and any layout exception is swallowed.
    /// </summary>
    void SyncActionMenuLayoutNow()
    {
        try
        {
            ActionMenu?.UpdateLayout();
            if (ConfirmBeforeCapture && _confirmSelection.Phase == SnippingPhase.Confirmed)
            {
                _visuals.LayoutActionMenu(_confirmSelection.Selection);
            }
        }
        catch
        {
            // 菜单布局刷新失败时忽略。
        }
    }

    /// <summary>
    /// Each named element is null-checked so that a missing element leaves its label unchanged.
    /// </summary>
    void RefreshMenuLabels()
    {
        if (BtnMenuLiteratureLabel != null)
            BtnMenuLiteratureLabel.Text = Localizer.GetString("ai_answer.snip_literature");
        if (BtnMenuSolveLabel != null)
            BtnMenuSolveLabel.Text = Localizer.GetString("ai_answer.snip_solve");
        if (BtnMenuTranslateLabel != null)
            BtnMenuTranslateLabel.Text = Localizer.GetString("ai_answer.snip_translate");
        if (BtnMenuImageLabel != null)
            BtnMenuImageLabel.Text = Localizer.GetString("ai_answer.snip_image");
        if (BtnMenuInkLabel != null)
            BtnMenuInkLabel.Text = Localizer.GetString("ai_answer.snip_ink");
        if (BtnMenuConfirmLabel != null)
            BtnMenuConfirmLabel.Text = Localizer.GetString("ai_answer.snip_ask");
        if (BtnMenuCancelLabel != null)
            BtnMenuCancelLabel.Text = Localizer.GetString("ai_answer.snip_cancel");

        if (TranslateLangButtons == null) return;
        // The tag is updated before the label loop so the first button's text matches its new
        // target; with an English UI, its key becomes "zh" and the text comes from
        // "ai_answer.translate_lang_zh".
        ApplyPrimaryTranslateLangTarget();
        foreach (Button b in TranslateLangButtons.Children.OfType<Button>())
        {
            // Buttons whose content is not a TextBlock keep their existing content.
            if (b.Content is not TextBlock tb) continue;
            string key = (b.Tag as string) ?? "auto";
            tb.Text = Localizer.GetString("ai_answer.translate_lang_" + key);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Runs once the window handle exists, so the bounds apply before the first display.
        SnippingVirtualScreenHelper.ApplyBoardScreenBounds(this);
    }

    /// <summary>
    /// Entry point for HID contacts given in screen coordinates. PointFromScreen throws when the
    /// canvas is not connected to a presentation source, and in that case the point is silently
    /// dropped.
    /// </summary>
    public void FeedHidPointer(int contactId, Point screenPoint, bool isPressed)
    {
        if (!IsVisible)
        {
            return;
        }

        Point local;
        try
        {
            local = OverlayCanvas.PointFromScreen(screenPoint);
        }
        catch
        {
            return;
        }

        if (ConfirmBeforeCapture)
        {
            FeedHidPointerConfirm(contactId, local, isPressed);
        }
        else
        {
            FeedHidPointerSimple(contactId, local, isPressed);
        }
    }

    /// <summary>
    /// Leaves the window open but discards the selection, the contacts and any drag in progress,
    /// since a region in local coordinates no longer matches the content once the host view
    /// changes.
    /// </summary>
    public void NotifyHostViewTransformChanged()
    {
        if (ConfirmBeforeCapture)
        {
            ResetAll();
        }
        else
        {
            ResetSimple();
        }
    }

    void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CancelAndClose();
        }
    }

    void OverlayCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CancelAndClose();
    }

    /// <summary>
    /// The guards run in a fixed order: HID activity, then touch-promoted mouse, then a menu hit,
    /// and only then a new selection start.
    /// </summary>
    void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_hid.IsDriving || _hid.Count > 0)
        {
            e.Handled = true;
            return;
        }

        if (ConfirmBeforeCapture && SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
        {
            e.Handled = true;
            return;
        }

        Point local = e.GetPosition(OverlayCanvas);

        // A press on the menu runs its action instead of starting a new selection.
        if (ConfirmBeforeCapture && _menuRouter.TryDispatchAtPoint(local, null))
        {
            e.Handled = true;
            return;
        }

        if (ConfirmBeforeCapture)
        {
            BeginConfirmPointerDown(local, false);
        }
        else
        {
            BeginSimplePointerDown(local, false);
        }

        e.Handled = true;
    }

    /// <summary>
    /// While HID contacts are down, mouse moves are only marked handled during an active
    /// interaction; otherwise they pass on unhandled.
    /// </summary>
    void OverlayCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_hid.IsDriving || _hid.Count > 0)
        {
            if (IsActiveInteraction())
            {
                e.Handled = true;
            }
            return;
        }

        if (ConfirmBeforeCapture && SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
        {
            return;
        }

        if (ConfirmBeforeCapture)
        {
            if (_confirmSelection.IsActiveInteraction)
            {
                _confirmSelection.OnPointerMove(e.GetPosition(OverlayCanvas));
                e.Handled = true;
            }
            else
            {
                // Shows a move cursor over a selection that can be dragged and a crosshair
                // elsewhere.
                UpdateConfirmSelectionHoverCursor(e.GetPosition(OverlayCanvas));
            }

            return;
        }

        // In simple mode, moves are only tracked between a press and a release.
        if (!_simpleDrag.Dragging)
        {
            return;
        }

        _simpleDrag.Move(e.GetPosition(OverlayCanvas));
        e.Handled = true;
    }

    void UpdateConfirmSelectionHoverCursor(Point local)
    {
        OverlayCanvas.Cursor = _confirmSelection.IsPointInMovableSelection(local) ? Cursors.SizeAll : Cursors.Cross;
    }

    void OverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_hid.IsDriving || _hid.Count > 0)
        {
            e.Handled = true;
            return;
        }

        if (ConfirmBeforeCapture && SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
        {
            e.Handled = true;
            return;
        }

        Point local = e.GetPosition(OverlayCanvas);
        if (ConfirmBeforeCapture)
        {
            EndConfirmPointerUp(local);
        }
        else
        {
            EndSimplePointerUp(local);
        }

        e.Handled = true;
    }

    /// <summary>
    /// This tunnelling handler runs before the buttons see the press, so menu actions fire on the
    /// press itself, found first by coordinates and then by the element under the pointer; marking
    /// the press handled makes each press trigger its action once.
    /// </summary>
    void OverlayCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!ConfirmBeforeCapture || _hid.IsDriving || _hid.Count > 0)
        {
            return;
        }

        if (SnippingInputHelpers.IsTouchPromotedMouse(e, _lastTouchDownTick))
        {
            e.Handled = true;
            return;
        }

        Point local = e.GetPosition(OverlayCanvas);
        if (_menuRouter.TryDispatchAtPoint(local, null))
        {
            e.Handled = true;
        }
        else if (e.OriginalSource is FrameworkElement fe && _menuRouter.TryDispatchMenuSource(fe))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only confirm mode handles touch here; in simple mode touches reach the mouse handlers as
    /// promoted mouse events.
    /// </summary>
    void OverlayCanvas_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (!ConfirmBeforeCapture || e.TouchDevice == null)
        {
            return;
        }

        // The tick is recorded before the menu check so that the promoted mouse events from this
        // touch are dropped even when it hits the menu.
        _lastTouchDownTick = Environment.TickCount64;
        Point local = e.GetTouchPoint(OverlayCanvas).Position;
        if (_menuRouter.TryDispatchAtPoint(local, e.TouchDevice))
        {
            e.Handled = true;
            return;
        }

        try
        {
            // Capturing the touch keeps moves and the lift arriving when the finger leaves the
            // canvas.
            e.TouchDevice.Capture(OverlayCanvas);
        }
        catch
        {
            // 触摸捕获失败时仍继续框选。
        }

        BeginConfirmPointerDown(local, false);
        e.Handled = true;
    }

    void OverlayCanvas_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (!ConfirmBeforeCapture)
        {
            return;
        }

        if (_confirmSelection.IsActiveInteraction)
        {
            _confirmSelection.OnPointerMove(e.GetTouchPoint(OverlayCanvas).Position);
            e.Handled = true;
        }
    }

    void OverlayCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (!ConfirmBeforeCapture)
        {
            return;
        }

        TouchDevice? device = e.TouchDevice;
        // When the router claims this touch id because it was pressed on the menu, the lift
        // completes that press and does not end a selection.
        if (device != null && _menuRouter.TryCompleteTouchUp(device.Id, out _))
        {
            try
            {
                device.Capture(null);
            }
            catch
            {
                // TouchDevice 可能在抬起瞬间已经失效；菜单按钮已经提交。
            }

            e.Handled = true;
            return;
        }

        try
        {
            device?.Capture(null);
        }
        catch
        {
            // 捕获释放失败时仍结束框选。
        }

        EndConfirmPointerUp(e.GetTouchPoint(OverlayCanvas).Position);
        e.Handled = true;
    }

    /// <summary>
    /// In rectangle mode any contact moves the drag end, and the drag ends only when every contact
    /// has lifted. In freeform mode only the driving contact extends the lasso, and its lift ends
    /// the drag. For example, with contacts 5 and 7 down in rectangle mode, lifting 5 does nothing
    /// and lifting 7 ends the drag at 7's point.
    /// </summary>
    void FeedHidPointerSimple(int contactId, Point local, bool isPressed)
    {
        _simpleDrag.TapWithoutCaptureOnNoDrag = ShowWindowOnTapWithoutDrag;
        if (isPressed)
        {
            // Add returns false for an id already being tracked, which makes that report a move of
            // a contact already pressed.
            if (_hid.Add(contactId))
            {
                if (_hid.Count == 1)
                {
                    _hid.MarkDriving(contactId);
                    // Any stale drag is cleared before a new first contact restarts it.
                    if (_simpleDrag.Dragging)
                    {
                        _simpleDrag.ClearInProgress();
                    }

                    BeginSimplePointerDown(local, fromHid: true);
                }
                else if (_simpleDrag.Dragging && !FreeformCapture)
                {
                    _simpleDrag.Move(local);
                }
            }
            else if (_simpleDrag.Dragging && (!FreeformCapture || contactId == _hid.DrivingId))
            {
                _simpleDrag.Move(local);
            }
        }
        else
        {
            // This is read before Remove so the check uses the driving id as it was when this
            // contact lifted.
            bool wasDriving = contactId == _hid.DrivingId;
            if (!_hid.Remove(contactId))
            {
                return;
            }

            if (FreeformCapture ? wasDriving : _hid.Count == 0)
            {
                // EndSimplePointerUp clears _hid, so in freeform mode any other contacts still
                // down are forgotten.
                _hid.SyncDrivingState();
                EndSimplePointerUp(local);
            }
        }
    }

    /// <summary>
    /// Menu hits are checked first using the contact id, and a release that the router claims
    /// completes that menu press. Otherwise the selection ends only when the last contact lifts.
    /// </summary>
    void FeedHidPointerConfirm(int contactId, Point local, bool isPressed)
    {
        if (isPressed)
        {
            if (_menuRouter.TryDispatchAtPoint(local, null, contactId))
            {
                return;
            }

            if (_hid.Add(contactId))
            {
                if (_hid.Count == 1)
                {
                    _hid.MarkDriving();
                    if (_confirmSelection.IsActiveInteraction)
                    {
                        // Only the drag visuals are reset before the new first contact restarts
                        // the selection.
                        _confirmSelection.ResetDragVisualsOnly();
                    }

                    BeginConfirmPointerDown(local, fromHid: true);
                }
                else if (_confirmSelection.IsActiveInteraction)
                {
                    _confirmSelection.OnPointerMove(local);
                }
            }
            else if (_confirmSelection.IsActiveInteraction)
            {
                _confirmSelection.OnPointerMove(local);
            }
        }
        else
        {
            if (_menuRouter.TryCompleteHidUp(contactId, out _))
            {
                _hid.Remove(contactId);
                _hid.SyncDrivingState();
                return;
            }

            if (!_hid.Remove(contactId))
            {
                return;
            }

            if (_hid.Count == 0)
            {
                _hid.SyncDrivingState();
                EndConfirmPointerUp(local);
            }
        }
    }

    /// <summary>
    /// The controller can refuse the press; when it accepts and asks for capture, the canvas
    /// captures the mouse.
    /// </summary>
    void BeginConfirmPointerDown(Point local, bool fromHid)
    {
        if (!_confirmSelection.BeginPointerDown(local, fromHid, out bool capturedMouse))
        {
            return;
        }

        if (capturedMouse)
        {
            OverlayCanvas.CaptureMouse();
        }
    }

    /// <summary>
    /// Capture is released first, and any failure is ignored, so the controller always receives the
    /// end point.
    /// </summary>
    void EndConfirmPointerUp(Point end)
    {
        try
        {
            OverlayCanvas.ReleaseMouseCapture();
        }
        catch
        {
            // 释放鼠标捕获失败时仍需结束选择状态。
        }

        _confirmSelection.OnPointerUp(end);
    }

    void BeginSimplePointerDown(Point local, bool fromHid)
    {
        // The tap behavior is copied from ShowWindowOnTapWithoutDrag before every drag, so a
        // change to that property takes effect on the next press.
        _simpleDrag.TapWithoutCaptureOnNoDrag = ShowWindowOnTapWithoutDrag;
        _simpleDrag.Begin(local, fromHid, out bool capturedMouse);
        if (capturedMouse)
        {
            OverlayCanvas.CaptureMouse();
        }
    }

    void EndSimplePointerUp(Point end)
    {
        try
        {
            OverlayCanvas.ReleaseMouseCapture();
        }
        catch
        {
            // 释放鼠标捕获失败时仍需结束框选状态。
        }

        // Every simple release, whether from the mouse or HID, clears all tracked contacts.
        _hid.Clear();
        _simpleDrag.End(end);
    }

    /// <summary>
    /// When ShowWindowOnTapWithoutDrag is set, the window closes and raises TappedWithoutCapture;
    /// otherwise the tap goes down the normal cancel path.
    /// </summary>
    void OnConfirmTapWithoutCapture()
    {
        if (ShowWindowOnTapWithoutDrag)
        {
            Close();
            TappedWithoutCapture?.Invoke();
        }
        else
        {
            CancelAndClose();
        }
    }

    void OnSimpleTapWithoutCapture()
    {
        // Unlike CancelAndClose, no state is reset before closing.
        Close();
        TappedWithoutCapture?.Invoke();
    }

    void OnSimpleCaptureRequested(Point start, Point end)
    {
        TryCaptureAndCloseFromPoints(start, end);
    }

    void OnSimpleFreeformCaptureRequested(IReadOnlyList<Point> pts)
    {
        TryCaptureAndCloseFromFreeform(pts);
    }

    /// <summary>
    /// The shared exit for Escape, a right click, the cancel button and every failed capture: it
    /// resets the state of the current mode, closes, and only then raises Cancelled.
    /// </summary>
    internal void CancelAndClose()
    {
        if (ConfirmBeforeCapture)
        {
            ResetAll();
        }
        else
        {
            ResetSimple();
        }

        Close();
        Cancelled?.Invoke();
    }

    /// <summary>
    /// Follows the same reset-and-close path as CancelAndClose but raises TappedWithoutCapture
    /// instead of Cancelled.
    /// </summary>
    internal void ExitSnipAndShowAiPartner()
    {
        if (ConfirmBeforeCapture)
        {
            ResetAll();
        }
        else
        {
            ResetSimple();
        }

        Close();
        TappedWithoutCapture?.Invoke();
    }

    void TryCaptureFromSelectionForAsk()
    {
        TryCaptureFromSelection(bmp =>
        {
            RegionCapturedForAsk?.Invoke(bmp);
        });
    }

    void TryCaptureFromSelectionForImageKeywordPrompt()
    {
        TryCaptureFromSelection(bmp =>
        {
            RegionCapturedWithImageKeywordPrompt?.Invoke(bmp);
        });
    }

    void TryCaptureFromSelectionForSolvePrompt()
    {
        TryCaptureFromSelection(bmp =>
        {
            RegionCapturedWithSolvePrompt?.Invoke(bmp);
        });
    }

    void TryCaptureFromSelectionForLiteraturePrompt()
    {
        TryCaptureFromSelection(bmp =>
        {
            RegionCapturedWithLiteraturePrompt?.Invoke(bmp);
        });
    }

    /// <summary>翻译子菜单点击某个语言时调用：langKey 取自 "auto"/"en"/"zh"/"ja"/"ko"/"fr"/"de"/"ru"。</summary>
    void TryCaptureTranslateForLang(string langKey)
    {
        TryCaptureFromSelection(bmp =>
        {
            // When nobody handles the translate event, the bitmap is disposed here.
            if (RegionCapturedWithTranslatePrompt is not { } handler) { bmp.Dispose(); return; }
            handler(bmp, BuildTranslatePrompt(langKey));
        });
    }

    /// <summary>
    /// A null, blank or "auto" key (any casing) gives the generic prompt. Otherwise the key is
    /// trimmed and lowercased, so " FR " becomes "fr" and selects "ai_answer.translate_lang_fr",
    /// which is formatted into "translate_prompt_to". An unlisted key such as "es" falls back to
    /// the English target.
    /// </summary>
    internal static string BuildTranslatePrompt(string langKey)
    {
        if (string.IsNullOrWhiteSpace(langKey) ||
            string.Equals(langKey, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return Localizer.GetString("ai_answer.translate_prompt");
        }
        string lang = langKey.Trim().ToLowerInvariant();
        string langValueKey = lang is "en" or "zh" or "ja" or "ko" or "fr" or "de" or "ru"
            ? "ai_answer.translate_lang_" + lang
            : "ai_answer.translate_lang_en";
        string target = Localizer.GetString(langValueKey);
        return string.Format(Localizer.GetString("ai_answer.translate_prompt_to"), target);
    }

    void TryCaptureFromSelectionForOrganizeInk()
    {
        TryCaptureFromSelection(bmp =>
        {
            RegionCapturedForOrganizeInk?.Invoke(bmp);
        });
    }

    /// <summary>
    /// A selection under 4 DIPs in either dimension is cancelled. The rest is converted to physical
    /// pixels and cancelled again if that yields less than 1 pixel. The window closes before
    /// onCaptured runs, and any exception, including one thrown by the callback, disposes the
    /// bitmap and cancels.
    /// </summary>
    void TryCaptureFromSelection(Action<DrawingBitmap> onCaptured)
    {
        Rect sel = _confirmSelection.Selection;
        if (sel.IsEmpty || sel.Width < 4 || sel.Height < 4)
        {
            CancelAndClose();
            return;
        }

        (int sx, int sy, int sw, int sh) = SnippingScreenCapture.LocalRectToScreenPixels(this, sel);
        if (sw < 1 || sh < 1)
        {
            CancelAndClose();
            return;
        }

        DrawingBitmap? bmp = null;
        try
        {
            bmp = SnippingScreenCapture.CaptureRegion(this, sx, sy, sw, sh);
            if (bmp == null)
            {
                CancelAndClose();
                return;
            }

            Close();
            onCaptured(bmp);
        }
        catch
        {
            try
            {
                bmp?.Dispose();
            }
            catch
            {
                // 截图失败路径里释放资源失败不应覆盖原始取消状态。
            }

            CancelAndClose();
        }
    }

    void TryCaptureAndCloseFromPoints(Point a, Point b)
    {
        // The two corners are normalized; for example, a=(100,50) and b=(40,80) give l=40, t=50,
        // r=100, btm=80, a region 60 wide and 30 high.
        double l = Math.Min(a.X, b.X);
        double t = Math.Min(a.Y, b.Y);
        double r = Math.Max(a.X, b.X);
        double btm = Math.Max(a.Y, b.Y);
        if (r - l < 4 || btm - t < 4)
        {
            CancelAndClose();
            return;
        }

        (int sx, int sy, int sw, int sh) = SnippingScreenCapture.PointsToScreenPixels(this, new Point(l, t), new Point(r, btm));
        if (sw < 1 || sh < 1)
        {
            CancelAndClose();
            return;
        }

        DrawingBitmap? bmp = null;
        try
        {
            bmp = SnippingScreenCapture.CaptureRegion(this, sx, sy, sw, sh);
            if (bmp == null)
            {
                CancelAndClose();
                return;
            }

            Close();
            RegionCaptured?.Invoke(bmp);
        }
        catch
        {
            try
            {
                bmp?.Dispose();
            }
            catch
            {
                // 取消截图时本来就要关闭窗口，释放失败不应再抛到输入线程。
            }

            CancelAndClose();
        }
    }

    /// <summary>任意轨迹：用包络矩形截图，再按轨迹多边形将外部涂灰。</summary>
    void TryCaptureAndCloseFromFreeform(IReadOnlyList<Point> pts)
    {
        // Fewer than 3 points cannot form a polygon.
        if (pts == null || pts.Count < 3)
        {
            CancelAndClose();
            return;
        }

        double minX = pts[0].X, minY = pts[0].Y, maxX = pts[0].X, maxY = pts[0].Y;
        for (int i = 1; i < pts.Count; i++)
        {
            minX = Math.Min(minX, pts[i].X);
            minY = Math.Min(minY, pts[i].Y);
            maxX = Math.Max(maxX, pts[i].X);
            maxY = Math.Max(maxY, pts[i].Y);
        }

        // The bounds are padded by 8 DIPs and then clamped to the canvas once it has a size; lasso
        // points spanning x 2 to 50 give minX −6, clamped to 0, and maxX 58.
        const double pad = 8.0;
        minX -= pad;
        minY -= pad;
        maxX += pad;
        maxY += pad;

        double cw = OverlayCanvas.ActualWidth;
        double ch = OverlayCanvas.ActualHeight;
        if (cw > 1 && ch > 1)
        {
            minX = Math.Max(0, minX);
            minY = Math.Max(0, minY);
            maxX = Math.Min(cw, maxX);
            maxY = Math.Min(ch, maxY);
        }

        if (maxX - minX < 4 || maxY - minY < 4)
        {
            CancelAndClose();
            return;
        }

        (int sx, int sy, int sw, int sh) = SnippingScreenCapture.PointsToScreenPixels(this, new Point(minX, minY), new Point(maxX, maxY));
        if (sw < 1 || sh < 1)
        {
            CancelAndClose();
            return;
        }

        DrawingBitmap? bmp = null;
        DrawingBitmap? masked = null;
        try
        {
            bmp = SnippingScreenCapture.CaptureRegion(this, sx, sy, sw, sh);
            if (bmp == null)
            {
                CancelAndClose();
                return;
            }

            // The polygon is passed in local points together with the capture origin sx, sy; the
            // result can be a new bitmap or the same instance.
            masked = SnippingScreenCapture.MaskOutsidePolygon(bmp, pts, this, sx, sy);
            if (masked == null)
            {
                try
                {
                    bmp.Dispose();
                }
                catch
                {
                    // 遮罩结果为空时，本轮没有要交付的截图，释放原图失败只影响本地清理。
                }

                CancelAndClose();
                return;
            }

            // The original is disposed only when masking produced a separate bitmap, so the
            // delivered bitmap is never disposed.
            if (!ReferenceEquals(masked, bmp))
            {
                try
                {
                    bmp.Dispose();
                }
                catch
                {
                    // 遮罩结果已经建立；原始截图释放失败不影响本轮交付。
                }

                bmp = null;
            }

            Close();
            RegionCaptured?.Invoke(masked);
            // Both locals are cleared after the handoff; the catch below disposes only what is
            // still referenced.
            masked = null;
            bmp = null;
        }
        catch
        {
            try
            {
                bmp?.Dispose();
            }
            catch
            {
                // 原图释放失败不能阻止异常回退到取消流程。
            }

            try
            {
                masked?.Dispose();
            }
            catch
            {
                // 遮罩释放失败不能阻止异常回退到取消流程。
            }

            CancelAndClose();
        }
    }

    /// <summary>
    /// Resets everything confirm mode holds: the language row, the selection, the tracked contacts
    /// and the router's pending presses.
    /// </summary>
    void ResetAll()
    {
        CollapseTranslateLangRow();
        _confirmSelection.ResetAll();
        _hid.Clear();
        _menuRouter.Reset();
    }

    /// <summary>
    /// Resets everything simple mode holds; capture release is attempted first and any failure is
    /// ignored.
    /// </summary>
    void ResetSimple()
    {
        try
        {
            OverlayCanvas.ReleaseMouseCapture();
        }
        catch
        {
            // 捕获可能已经不存在；仍清空拖动状态。
        }

        _simpleDrag.Reset();
        _hid.Clear();
    }

    /// <summary>
    /// Lets the mouse-move handler decide whether to swallow moves while HID contacts are down.
    /// </summary>
    bool IsActiveInteraction() =>
        ConfirmBeforeCapture ? _confirmSelection.IsActiveInteraction : _simpleDrag.Dragging;

    void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeps the canvas the same size as the window; in the Confirmed phase the menu is placed
        // again for the new size.
        _visuals.SyncCanvasSize(ActualWidth, ActualHeight);
        if (ConfirmBeforeCapture && _confirmSelection.Phase == SnippingPhase.Confirmed)
        {
            _visuals.LayoutActionMenu(_confirmSelection.Selection);
        }
    }

    /// <summary>
    /// Click handlers run the same actions as the router registrations; Handled stops the click
    /// from bubbling to the canvas.
    /// </summary>
    void BtnMenuLiterature_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TryCaptureFromSelectionForLiteraturePrompt();
    }

    void BtnMenuSolve_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TryCaptureFromSelectionForSolvePrompt();
    }

    void BtnMenuTranslate_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ToggleTranslateLangRow();
    }

    void BtnTranslateLang_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // A sender without a string Tag translates with "auto".
        string key = (sender as FrameworkElement)?.Tag as string ?? "auto";
        TryCaptureTranslateForLang(key);
    }

    void BtnMenuImage_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TryCaptureFromSelectionForImageKeywordPrompt();
    }

    void BtnMenuInk_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TryCaptureFromSelectionForOrganizeInk();
    }

    void BtnMenuConfirm_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TryCaptureFromSelectionForAsk();
    }

    void BtnMenuCancel_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        CancelAndClose();
    }

    void ActionMenu_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // 内层按 6px 圆角裁剪，避免露出直角。
        if (sender is Border bdr && bdr.Child is Border inner && inner.ActualWidth > 0 && inner.ActualHeight > 0)
        {
            // The clip is a fixed-size rectangle, so it is rebuilt on every size change; the
            // radius of 6 matches the CornerRadius(6) of the main row.
            inner.Clip = new Media.RectangleGeometry(
                new Rect(0, 0, inner.ActualWidth, inner.ActualHeight), 6, 6);
        }
    }
}
