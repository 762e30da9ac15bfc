/*
 * Manages the toolbar's flyout panels, which are borders placed on a canvas overlay and shown or
 * hidden through a shared open-state helper. Each flyout is positioned either against the root
 * grid or against its trigger button, and is positioned again at Loaded priority once layout has
 * settled. Preview stylus, touch and mouse handlers close unpinned flyouts when a press lands on
 * an ink canvas, or anywhere outside both the flyouts and their trigger buttons. The page preview
 * stays open while a HID save collect runs. The same class records ink changes as whole-canvas
 * snapshot undo steps for either the main or the HID background canvas. Undo and redo pop a step,
 * apply it through a type switch, then push it onto the opposite stack.
 */
using CalmeFen.Ink;
using CalmeFen.Undo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs every flyout's position update in turn. The shown updates for the menu and page
        /// preview return early when their flyout is closed, so calling this after a layout change
        /// does not move hidden panels.
        /// </summary>
        private void UpdateToolbarFlyoutPositions()
        {
            UpdateMenuFlyoutPosition();
            UpdatePenFlyoutPosition();
            UpdateEraserFlyoutPosition();
            UpdatePagePreviewFlyoutPosition();
            UpdateMoreFlyoutPosition();
            UpdateShapePickerFlyoutPosition();
            UpdateRulerPickerFlyoutPosition();
        }

        // ── Page preview flyout ───────────────────────────────────────────
        private bool IsPagePreviewFlyoutOpen => IsToolbarFlyoutRootOpen(PagePreviewRootBorder);

        /// <summary>
        /// A call that matches the current open state returns at once, so the closing side effects,
        /// such as cancelling a HID save collect, only run on a real transition.
        /// </summary>
        internal void SetPagePreviewFlyoutOpen(bool open)
        {
            if (PagePreviewRootBorder == null) return;
            if (open == IsPagePreviewFlyoutOpen) return;
            if (!open)
            {
                // Closing ends any pending collect preview hide and cancels the HID save collect.
                // Callers that must keep a collect alive check _hidSaveCollect before passing
                // false.
                StopHidCollectPreviewHide();
                CancelHidSaveCollect();
            }
            if (open)
            {
                // The scroll bar side is applied before the root is shown, so the first visible
                // layout already uses it.
                ApplyPagePreviewScrollBarSide();
                ApplyToolbarFlyoutRootOpenState(PagePreviewRootBorder, true);
                UpdatePagePreviewFlyoutPosition();
                // This runs after ApplyToolbarFlyoutRootOpenState, so the flyout root is already
                // in its new state when the thumbnail list is refreshed.
                PagePreviewPopup_OpenedOrClosed(null, EventArgs.Empty); // 觸發縮圖列表刷新
                // 版面完成後再次對齊並更新面板最大高度。
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    // The first positioning pass may see a width of zero before the thumbnails are
                    // measured; this Loaded-priority pass runs after layout and also sets the
                    // panel's maximum height.
                    UpdatePagePreviewFlyoutPosition();
                    UpdatePagePreviewPanelMaxHeight();
                }));
            }
            else
            {
                // Any scroll gesture still in progress on the preview is aborted before the root
                // is hidden.
                AbortPagePreviewScrollGesture();
                ApplyToolbarFlyoutRootOpenState(PagePreviewRootBorder, false);
                PagePreviewPopup_OpenedOrClosed(null, EventArgs.Empty); // 清除縮圖列表
            }
        }

        /// <summary>
        /// Places the page preview at a fixed top offset. It sits against the right edge of the
        /// root grid normally, or at the left edge when the toolbar is mirrored. It does nothing
        /// when a required element is missing or the flyout is closed.
        /// </summary>
        private void UpdatePagePreviewFlyoutPosition()
        {
            if (PagePreviewRootBorder == null || PenFlyoutOverlay == null
                || RootGrid == null || BottomToolbarHost == null || !IsPagePreviewFlyoutOpen) return;

            try
            {
                // UpdateLayout forces a measure so that ActualWidth reflects the current content.
                // A zero width means the panel is not laid out yet; the Loaded-priority call in
                // SetPagePreviewFlyoutOpen positions it later.
                PagePreviewRootBorder.UpdateLayout();
                double actualW = PagePreviewRootBorder.ActualWidth;

                if (actualW <= 0) return;

                var barMirrored = BottomToolbarHost.IsToolbarMirrored;
                double x;
                if (!barMirrored)
                {
                    // With a root width of 1920 and a panel of 400, x is 1520 -
                    // 24 + PopupGlowPaddingDip.
                    x = RootGrid.ActualWidth - actualW - 24 + PopupGlowPaddingDip;
                }
                else
                {
                    x = 4;
                }
                // The top offset is the same in both modes; only x depends on mirroring.
                double y = 86;

                Canvas.SetLeft(PagePreviewRootBorder, x);
                Canvas.SetTop(PagePreviewRootBorder, y);
            }
            catch { }
        }

        /// <summary>
        /// Closes every toolbar flyout. With respectPenPin true, the pen flyout stays open when
        /// ShouldKeepPenFlyoutOpen is set; passing false closes it regardless. The page preview is
        /// left open while _hidSaveCollect is non-null, because closing it cancels that collect.
        /// </summary>
        private void CloseAllToolbarFlyouts(bool respectPenPin = true)
        {
            CloseMenuPopup();
            var keepPenOpen = respectPenPin && ShouldKeepPenFlyoutOpen;
            if (!keepPenOpen) SetPenFlyoutOpen(false);
            SetEraserFlyoutOpen(false);
            if (_hidSaveCollect == null)
                SetPagePreviewFlyoutOpen(false);
            DismissMoreFlyoutIfOpen();
            CloseAllShapeFlyouts(true);
            CloseAllRulerFlyouts(true);
        }

        // ── Menu flyout ───────────────────────────────────────────────────
        private bool IsMenuFlyoutOpen => IsToolbarFlyoutRootOpen(MenuPopupRootBorder);

        /// <summary>
        /// Follows the same pattern as the page preview. The open state is applied first, then the
        /// menu is positioned and the popup handler syncs the ink adapter. A second positioning
        /// pass runs at Loaded priority, once the menu's size is final.
        /// </summary>
        private void SetMenuFlyoutOpen(bool open)
        {
            if (MenuPopupRootBorder == null) return;
            if (open == IsMenuFlyoutOpen) return;

            if (open)
            {
                ApplyToolbarFlyoutRootOpenState(MenuPopupRootBorder, true);
                UpdateMenuFlyoutPosition();
                MenuPopup_OpenedOrClosed(null, EventArgs.Empty);
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(UpdateMenuFlyoutPosition));
            }
            else
            {
                ApplyToolbarFlyoutRootOpenState(MenuPopupRootBorder, false);
                MenuPopup_OpenedOrClosed(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Anchors the menu above the toolbar's menu button. The button's top-left corner is
        /// transformed into overlay coordinates, so the flyout follows the toolbar wherever it is
        /// laid out.
        /// </summary>
        private void UpdateMenuFlyoutPosition()
        {
            if (MenuPopupRootBorder == null || PenFlyoutOverlay == null
                || BottomToolbarHost == null || !IsMenuFlyoutOpen) return;

            try
            {
                MenuPopupRootBorder.UpdateLayout();
                var menuBorder = BottomToolbarHost.MenuToolbarBorder;
                var buttonPos = menuBorder
                    .TransformToVisual(PenFlyoutOverlay)
                    .Transform(new Point(0, 0));

                double popW = MenuPopupRootBorder.ActualWidth;
                double popH = MenuPopupRootBorder.ActualHeight;
                // A zero size means the menu has not been measured yet. The Loaded-priority call
                // queued by SetMenuFlyoutOpen retries once layout is done.
                if (popW <= 0 || popH <= 0) return;

                // 鏡像時右緣對齊選單按鈕右緣，否則左緣對齊選單按鈕左緣（扣光暈 padding）
                double x = BottomToolbarHost.IsToolbarMirrored
                    ? buttonPos.X + menuBorder.ActualWidth - popW + PopupGlowPaddingDip
                    : buttonPos.X - PopupGlowPaddingDip;
                // 選單底部對齊選單按鈕上緣，向上展開（加陰影 padding）
                double y = buttonPos.Y - popH + PopupGlowPaddingDip;
                // Example: with the button at (100, 900) and 48 wide, and a 300 by 400 menu, x is
                // 100 - PopupGlowPaddingDip unmirrored, or -152 + PopupGlowPaddingDip mirrored. y
                // ends at 496 + PopupGlowPaddingDip after this extra 4 DIP gap.
                y -= 4;

                Canvas.SetLeft(MenuPopupRootBorder, x);
                Canvas.SetTop(MenuPopupRootBorder, y);
            }
            catch { }
        }

        /// <summary>
        /// True only when the flyout is open and the source is its root or a visual descendant of
        /// it. A closed flyout never claims a source, even if its element is still in the tree.
        /// </summary>
        private bool IsFlyoutSource(DependencyObject src, System.Windows.Controls.Border rootBorder, bool isOpen)
        {
            if (!isOpen || src == null || rootBorder == null) return false;
            return src == rootBorder || rootBorder.IsAncestorOf(src);
        }

        /// <summary>
        /// 判斷來源是否位於任一已開啟的工具彈窗內。
        /// </summary>
        private bool IsToolbarFlyoutSource(DependencyObject src)
        {
            // The timer popup and the curtain overlay count here too. A press inside them
            // therefore keeps the other flyouts open, although the outside-click handlers below
            // never close those two themselves.
            return IsFlyoutSource(src, PenPopupRootBorder, IsPenFlyoutOpen)
                || IsFlyoutSource(src, EraserClearPopupRootBorder, IsEraserFlyoutOpen)
                || IsFlyoutSource(src, PagePreviewRootBorder, IsPagePreviewFlyoutOpen)
                || IsFlyoutSource(src, MenuPopupRootBorder, IsMenuFlyoutOpen)
                || IsFlyoutSource(src, MorePopupRootBorder, IsMoreFlyoutOpen)
                || IsFlyoutSource(src, TimerPopupRootBorder, IsTimerFlyoutOpen)
                || IsFlyoutSource(src, ShapePickerPopupRootBorder, IsShapePickerFlyoutOpen)
                || IsFlyoutSource(src, RulerPickerPopupRootBorder, IsRulerPickerFlyoutOpen)
                || IsFlyoutSource(src, CurtainRevealOverlay, IsCurtainOpen);
        }

        /// <summary>
        /// A bounds check through _toolbarInputHit. It is combined with the visual-tree test, so a
        /// press whose original source lies outside a flyout's tree still counts as inside when it
        /// falls within the flyout's area.
        /// </summary>
        private bool IsPointInAnyOpenToolbarFlyout(Point positionInWindow) =>
            _toolbarInputHit.IsPointInOpenToolFlyout(positionInWindow);

        /// <summary>選單彈窗開啟或關閉時，同步工具彈窗狀態至 ink adapter。</summary>
        private void MenuPopup_OpenedOrClosed(object? sender, EventArgs e)
        {
            SyncInkAdapterToolPopupState();
        }

        /// <summary>工具彈窗開啟時，在 ink 表面按下觸控/筆/滑鼠則關閉未釘選的彈窗並將事件 Handle 掉。
        /// 點擊位置落在工具列或任一工具彈窗內時略過。</summary>
        private bool TryDismissToolPopupsOnInkSurface(DependencyObject? originalSource, bool alsoReleaseMouseCapture, Point positionInWindow)
        {
            // While an owned modal dialog is showing, nothing is dismissed and the press is left
            // unhandled.
            if (IsOwnedModalShowing) return false;
            // Pinned pen, shape and ruler flyouts neither count toward anyOpen nor get closed. The
            // eraser, menu, page preview and more flyouts count whenever they are open.
            var closePen = IsPenFlyoutOpen && !_penFlyoutPinned;
            var closeShape = IsShapePickerFlyoutOpen && !_shapePickerFlyoutPinned;
            var closeRuler = IsRulerPickerFlyoutOpen && !_rulerPickerFlyoutPinned;
            var anyOpen = closePen
                           || IsEraserFlyoutOpen || IsMenuFlyoutOpen
                           || IsPagePreviewFlyoutOpen || IsMoreFlyoutOpen
                           || closeShape
                           || closeRuler;
            if (!anyOpen) return false;

            // Both checks must pass: the point must resolve to the ink canvas surface, and the
            // original source must lie in the main or the board-in-board ink canvas. Otherwise the
            // press is left for other handlers.
            if (_toolbarInputHit.Resolve(positionInWindow) != ToolbarInputSurface.InkCanvas) return false;
            if (!IsMainInkCanvasSource(originalSource) && !IsBoardInkCanvasSource(originalSource)) return false;
            // The ink adapters are notified before any flyout closes. The caller then marks the
            // press handled, so the press that dismisses the flyouts is consumed here.
            _inkAdapter?.BeginTouchDismissFromToolPopup();
            _boardInBoardPanel?.BeginTouchDismissFromToolPopup();

            if (closePen) SetPenFlyoutOpen(false);
            SetEraserFlyoutOpen(false);
            // The page preview stays open while a HID save collect is running, because closing it
            // cancels that collect.
            if (_hidSaveCollect == null)
                SetPagePreviewFlyoutOpen(false);
            CloseMenuPopup();
            if (IsMoreFlyoutOpen) SetMoreFlyoutOpen(false);
            if (closeShape) SetShapePickerFlyoutOpen(false);
            if (closeRuler) SetRulerPickerFlyoutOpen(false);
            // Stylus capture is always released. Mouse capture is released only when the caller
            // asks for it and the captured element sits inside MainInkCanvasHost, so capture held
            // by other elements is left alone.
            InkCanvasStrokeAdapter.ReleaseStylusCapture();

            if (alsoReleaseMouseCapture)
            {
                var capturedObj = Mouse.Captured;
                if (capturedObj is UIElement ui && MainInkCanvasHost != null
                    && MainInkCanvasHost.IsAncestorOf(ui))
                {
                    ui.ReleaseMouseCapture();
                }
            }

            return true;
        }

        private void MainWindow_PreviewStylusDown_DismissToolPopupsOnInkSurface(object sender, StylusDownEventArgs e)
        {
            // Stylus and touch pass false for mouse capture; only the mouse-button handler
            // releases it.
            if (TryDismissToolPopupsOnInkSurface(e.OriginalSource as DependencyObject, false,
                    e.GetPosition(this)))
                e.Handled = true;
        }

        private void MainWindow_PreviewTouchDown_DismissToolPopupsOnInkSurface(object sender, TouchEventArgs e)
        {
            if (TryDismissToolPopupsOnInkSurface(e.OriginalSource as DependencyObject, false,
                    e.GetTouchPoint(this).Position))
                e.Handled = true;
        }

        private void MainWindow_PreviewMouseLeftButtonDown_DismissToolPopupsOnInkSurface(object sender, MouseButtonEventArgs e)
        {
            if (TryDismissToolPopupsOnInkSurface(e.OriginalSource as DependencyObject, true, e.GetPosition(this)))
                e.Handled = true;
        }

        /// <summary>
        /// 點在任一工具彈窗與觸發按鈕之外時關閉 tool popups。
        /// ink surface 由 PreviewStylus/Touch/Mouse.LeftButtonDown_DismissToolPopupsOnInkSurface 處理；
        /// 此 handler 涵蓋 PageText、頁控、背景等、非點在 ink surface 的點擊。
        /// 點到 tool button 本身時、button handler 自身會處理 toggling、此處不干涉。
        /// </summary>
        private void MainWindow_PreviewMouseLeftButtonDown_CloseToolPopupsOutsideToolbarTriggers(object sender, MouseButtonEventArgs e)
        {
            // Returns at once when none of these seven flyouts is open. The timer popup and the
            // curtain are not part of this test.
            if (!IsPenFlyoutOpen && !IsEraserFlyoutOpen && !IsMenuFlyoutOpen
                && !IsPagePreviewFlyoutOpen && !IsMoreFlyoutOpen
                && !IsShapePickerFlyoutOpen && !IsRulerPickerFlyoutOpen)
                return;

            var src = e.OriginalSource as DependencyObject;
            if (src == null) return;

            // A press inside an open flyout, found by visual tree or by bounds, leaves every
            // flyout as it is.
            if (IsToolbarFlyoutSource(src)
                || IsPointInAnyOpenToolbarFlyout(e.GetPosition(this)))
                return;

            // 點在工具按鈕本身 = 該 button handler 自行管理 popup
            if (IsToolbarToolPopupTriggerSource(src))
            {
                // The pressed button's own handler toggles its flyout. Here only the more flyout
                // is closed, and only when the trigger is a different button; pressing the pen
                // button, for example, closes the more flyout.
                if (MoreButton != null && !MoreButton.IsAncestorOf(src))
                    DismissMoreFlyoutIfOpen();
                return;
            }

            // A press elsewhere on the toolbar body also keeps the flyouts open. Only presses that
            // pass every check above close them.
            if (_toolbarInputHit.IsPointInBloomToolbar(e.GetPosition(this)))
                return;

            CloseAllToolbarToolPopupsFromOutsideToolbarClick();
        }

        /// <summary>觸控分支：關閉所有工具彈窗（與滑鼠分支邏輯一致）。</summary>
        private void MainWindow_PreviewTouchDown_CloseToolPopupsOutsideToolbarTriggers(object sender, TouchEventArgs e)
        {
            // Same sequence as the mouse handler, using the touch point's position relative to the
            // window for both bounds checks.
            if (!IsPenFlyoutOpen && !IsEraserFlyoutOpen && !IsMenuFlyoutOpen
                && !IsPagePreviewFlyoutOpen && !IsMoreFlyoutOpen
                && !IsShapePickerFlyoutOpen && !IsRulerPickerFlyoutOpen)
                return;

            var src = e.OriginalSource as DependencyObject;
            if (src == null) return;

            if (IsToolbarFlyoutSource(src)
                || IsPointInAnyOpenToolbarFlyout(e.GetTouchPoint(this).Position))
                return;

            if (IsToolbarToolPopupTriggerSource(src))
            {
                if (MoreButton != null && !MoreButton.IsAncestorOf(src))
                    DismissMoreFlyoutIfOpen();
                return;
            }

            if (_toolbarInputHit.IsPointInBloomToolbar(e.GetTouchPoint(this).Position))
                return;

            CloseAllToolbarToolPopupsFromOutsideToolbarClick();
        }

        /// <summary>
        /// 來源是否為工具列上的彈窗觸發按鈕（含可見時 board-in-board 面板的筆與橡皮擦按鈕）。
        /// </summary>
        private bool IsToolbarToolPopupTriggerSource(DependencyObject src)
        {
            // Each check uses visual ancestry, so a press on any child of a button counts. The
            // previous and next page buttons count as triggers, so paging does not close open
            // flyouts.
            if (MenuButton != null && MenuButton.IsAncestorOf(src)) return true;
            if (PenButton != null && PenButton.IsAncestorOf(src)) return true;
            if (EraserButton != null && EraserButton.IsAncestorOf(src)) return true;
            if (PageNumberButton != null && PageNumberButton.IsAncestorOf(src)) return true;
            if (PrevPageButton != null && PrevPageButton.IsAncestorOf(src)) return true;
            if (NextPageButton != null && NextPageButton.IsAncestorOf(src)) return true;
            if (MoreButton != null && MoreButton.IsAncestorOf(src)) return true;
            var board = _boardInBoardPanel;
            // The board-in-board pen and eraser buttons only count while that panel is visible.
            if (board != null && board.IsVisible)
            {
                if (board.PenButton != null && board.PenButton.IsAncestorOf(src)) return true;
                if (board.EraserButton != null && board.EraserButton.IsAncestorOf(src)) return true;
            }
            return false;
        }

        private void CloseAllToolbarToolPopupsFromOutsideToolbarClick()
        {
            // Matches CloseAllToolbarFlyouts with the pen pin respected, except that it does
            // nothing while an owned modal dialog is showing.
            if (IsOwnedModalShowing) return;
            CloseMenuPopup();
            if (!ShouldKeepPenFlyoutOpen)
                SetPenFlyoutOpen(false);
            SetEraserFlyoutOpen(false);
            if (_hidSaveCollect == null)
                SetPagePreviewFlyoutOpen(false);
            DismissMoreFlyoutIfOpen();
            CloseAllShapeFlyouts(true);
            CloseAllRulerFlyouts(true);
        }

        /// <summary>
        /// True for the canvas itself or any of its descendants. Returns false when the source or
        /// MainInkCanvas is null.
        /// </summary>
        private bool IsMainInkCanvasSource(DependencyObject? src)
        {
            if (src == null) return false;
            return MainInkCanvas != null &&
                   (src == MainInkCanvas || MainInkCanvas.IsAncestorOf(src));
        }

        private bool IsBoardInkCanvasSource(DependencyObject? src)
        {
            if (src == null) return false;
            // Returns false when there is no board-in-board panel or the panel has no ink canvas.
            var boardInk = _boardInBoardPanel?.InkCanvas;
            if (boardInk == null) return false;
            return src == boardInk || boardInk.IsAncestorOf(src);
        }

        /// <summary>
        /// AI 解答視窗取得焦點後，復位主畫布與 HID 頁的指標工作階段（並釋放滑鼠捕捉），同時清除雷射筆軌跡。
        /// </summary>
        internal void RecoverMainInkAfterAiAnswerWindowFocus()
        {
            // Each call is null-conditional, so a missing HID page adapter or main adapter is
            // skipped.
            _inkAdapter?.RecoverFromInterruptedPointerSession();
            _inkAdapterHidPage?.RecoverFromInterruptedPointerSession();
            ClearLaserPointerTrail();
        }

        /// <summary>AI 解答視窗顯示中、畫布指標仍未閒置時點畫布路徑的安全網（見 <see cref="RecoverMainInkAfterAiAnswerWindowFocus"/>）。</summary>
        private void MainWindow_PreviewStylusDown_RecoverInkIfAiWebOverlayStuck(object sender, StylusDownEventArgs e)
        {
            // Recovery runs only when the AI answer window is visible, the press hits the main
            // canvas, and the adapter reports a pointer that is not idle. The event is never
            // marked handled, so the press still reaches the canvas.
            if (_aiAnswerToolWindow?.IsVisible != true || _inkAdapter == null)
                return;
            if (!IsMainInkCanvasSource(e.OriginalSource as DependencyObject))
                return;
            if (_inkAdapter.CanvasPointerIdle)
                return;

            RecoverMainInkAfterAiAnswerWindowFocus();
        }

        /// <summary>觸控路徑的同一安全網。</summary>
        private void MainWindow_PreviewTouchDown_RecoverInkIfAiWebOverlayStuck(object sender, TouchEventArgs e)
        {
            if (_aiAnswerToolWindow?.IsVisible != true || _inkAdapter == null)
                return;
            if (!IsMainInkCanvasSource(e.OriginalSource as DependencyObject))
                return;
            if (_inkAdapter.CanvasPointerIdle)
                return;

            RecoverMainInkAfterAiAnswerWindowFocus();
        }

        /// <summary>
        /// Records one stroke as a snapshot step: before holds the target's strokes without that
        /// stroke, and after holds all of them, in canvas order. The target is the HID background
        /// canvas when it holds the stroke, otherwise the main canvas. Example: canvas [A, B, C]
        /// with stroke C gives before [A, B] and after [A, B, C], and undo restores [A, B].
        /// </summary>
        private void PushStrokeToUndoWithCap(Stroke stroke)
        {
            InkCanvas target = MainInkCanvas;
            if (HidBackgroundInkCanvas != null && HidBackgroundInkCanvas.Strokes.Contains(stroke))
                target = HidBackgroundInkCanvas;
            if (target == null) return;

            // The capacities are only size hints; Math.Max keeps the first one from going negative
            // on an empty canvas.
            var before = new List<Stroke>(Math.Max(0, target.Strokes.Count - 1));
            var after = new List<Stroke>(target.Strokes.Count);
            foreach (var item in target.Strokes)
            {
                after.Add(item);
                if (!ReferenceEquals(item, stroke))
                    before.Add(item);
            }
            var kind = target == HidBackgroundInkCanvas ? SnapshotCanvasKind.HidBackground : SnapshotCanvasKind.Main;
            _undoController.Push(new CanvasSnapshotUndoStep(before, after, kind));
        }

        /// <summary>HID 頁：一次筆劃工作階段的所有筆劃合併為單一 undo 步驟；筆劃須全數仍在同一畫布上。</summary>
        private void PushHidStrokeSessionToUndoWithCap(IReadOnlyList<Stroke> sessionStrokes)
        {
            // A null or empty session records nothing.
            if (sessionStrokes == null || sessionStrokes.Count == 0)
                return;

            // The main canvas is searched first, then the HID background canvas. The first one
            // holding any session stroke becomes the target.
            var sessionSet = new HashSet<Stroke>(sessionStrokes);
            InkCanvas? target = null;
            if (MainInkCanvas != null)
            {
                foreach (var s in MainInkCanvas.Strokes)
                {
                    if (sessionSet.Contains(s))
                    {
                        target = MainInkCanvas;
                        break;
                    }
                }
            }

            if (target == null && HidBackgroundInkCanvas != null)
            {
                foreach (var s in HidBackgroundInkCanvas.Strokes)
                {
                    if (sessionSet.Contains(s))
                    {
                        target = HidBackgroundInkCanvas;
                        break;
                    }
                }
            }

            if (target == null) return;

            // Every session stroke must still be on the target, otherwise no step is pushed.
            // Example: a 3-stroke session with 2 strokes on the main canvas gives hit 2, not 3. A
            // list that repeats a stroke also fails the test, because the set holds that stroke
            // only once.
            int hit = 0;
            foreach (var s in target.Strokes)
            {
                if (sessionSet.Contains(s)) hit++;
            }

            if (hit != sessionStrokes.Count)
                return;

            // snapshotBefore is the live collection, read in order. after keeps every stroke and
            // before drops the session strokes. Example: [A, S1, B, S2] gives before [A, B] and
            // after [A, S1, B, S2].
            var snapshotBefore = target.Strokes;
            int beforeCount = snapshotBefore.Count;
            var before = new List<Stroke>(Math.Max(0, beforeCount - sessionStrokes.Count));
            var after = new List<Stroke>(beforeCount);
            foreach (var item in snapshotBefore)
            {
                after.Add(item);
                if (!sessionSet.Contains(item))
                    before.Add(item);
            }

            var kindSession = target == HidBackgroundInkCanvas ? SnapshotCanvasKind.HidBackground : SnapshotCanvasKind.Main;
            _undoController.Push(new CanvasSnapshotUndoStep(before, after, kindSession));
        }

        private void OnHidStrokeSessionCompletedForUndo(IReadOnlyList<Stroke> strokes)
        {
            PushHidStrokeSessionToUndoWithCap(strokes);
        }

        /// <summary>HID 頁：筆劃片段被替換時，更新該接觸點對應的目前筆劃。</summary>
        private void OnHidCurrentSegmentChanged(int deviceIndex, int contactId, Stroke newCurrent)
        {
            // Events with this device index are ignored. Only contacts already tracked in
            // _hidStrokeByContact are updated; an unknown contact id is not added.
            if (deviceIndex == 32766)
                return;
            if (_hidStrokeByContact.ContainsKey(contactId))
                _hidStrokeByContact[contactId] = newCurrent;
        }

        private void OnEraserUndoSessionCommitted(IReadOnlyList<Stroke> before, IReadOnlyList<Stroke> after)
        {
            // Eraser sessions are always recorded against the main canvas. ToList gives the step
            // its own lists, so later changes to the passed lists do not alter it.
            _undoController.Push(new CanvasSnapshotUndoStep(before.ToList(), after.ToList(), SnapshotCanvasKind.Main));
        }

        private void ReplaceCanvasSnapshot(IReadOnlyList<Stroke> strokeClones)
        {
            ReplaceCanvasSnapshot(strokeClones, SnapshotCanvasKind.Main);
        }

        /// <summary>
        /// Clears the target and refills it in snapshot order with the same stroke objects. For the
        /// main canvas, adapter tracking and the selection are cleared and the page is persisted.
        /// For the HID canvas, only its adapter is cleared and the background is persisted.
        /// </summary>
        private void ReplaceCanvasSnapshot(IReadOnlyList<Stroke> strokeRefs, SnapshotCanvasKind kind)
        {
            var target = kind == SnapshotCanvasKind.HidBackground ? HidBackgroundInkCanvas : MainInkCanvas;
            if (target == null) return;

            target.Strokes.Clear();
            if (strokeRefs.Count > 0)
            {
                // Filling one StrokeCollection lets the whole snapshot go into the canvas through
                // a single Add call instead of one call per stroke.
                var col = new StrokeCollection();
                foreach (var s in strokeRefs)
                    col.Add(s);
                target.Strokes.Add(col);
            }

            if (kind == SnapshotCanvasKind.Main)
            {
                _inkAdapter?.ClearActiveDrawingTracking();
                ClearSelectionAfterCanvasReplace();
                PersistMainPageToStore();
            }
            else
            {
                _inkAdapterHidPage?.ClearActiveDrawingTracking();
                PersistHidBackgroundToStore();
            }

            // Warm-up is queued after persisting, so it runs later at Background priority on the
            // collection now on the canvas.
            WarmupStrokeSplitAsync(target.Strokes, kind);
        }

        /// <summary>
        /// Warms each stroke's splitting index 32 strokes per Background-priority tick, re-queuing
        /// itself until done. Example: 100 strokes take ticks for 0–31, 32–63, 64–95 and 96–99.
        /// Count is re-read on every tick, so the work follows the collection's current contents.
        /// Null strokes are skipped and a failing stroke does not stop the rest.
        /// </summary>
        private void WarmupStrokeSplitAsync(StrokeCollection strokes, SnapshotCanvasKind kind)
        {
            if (strokes == null || strokes.Count == 0) return;
            const int threshold = 360;
            int cursor = 0;
            Dispatcher.BeginInvoke(new Action(Tick), System.Windows.Threading.DispatcherPriority.Background);

            void Tick()
            {
                const int SlicePerTick = 32;
                int endExclusive = Math.Min(cursor + SlicePerTick, strokes.Count);
                for (int i = cursor; i < endExclusive; i++)
                {
                    var s = strokes[i];
                    if (s == null) continue;
                    try { s.EnsureSplittingIndexWarmupForPersistence(threshold); }
                    catch { }
                }
                cursor = endExclusive;
                if (cursor < strokes.Count)
                    Dispatcher.BeginInvoke(new Action(Tick), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void RemoveStrokesFromUndoRedoStacks(IReadOnlyCollection<Stroke> strokes)
        {
            _undoController.FilterRemoveAddStrokes(strokes);
        }

        /// <summary>
        /// A failed pop leaves both stacks unchanged. Nothing happens without MainInkCanvas, even
        /// for a step that targets the HID background canvas.
        /// </summary>
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            DismissMoreFlyoutIfOpen();
            if (MainInkCanvas == null) return;
            if (!_undoController.TryPopUndo(out var step)) return;
            ApplyStepUndo(step);
            _undoController.PushToRedo(step);
        }

        private void RedoButton_Click(object sender, RoutedEventArgs e)
        {
            DismissMoreFlyoutIfOpen();
            if (MainInkCanvas == null) return;
            if (!_undoController.TryPopRedo(out var step)) return;
            ApplyStepRedo(step);
            _undoController.PushToUndo(step);
        }

        /// <summary>
        /// Dispatches on the step's runtime type. A step of any other type applies nothing, but the
        /// callers still move it to the opposite stack.
        /// </summary>
        private void ApplyStepUndo(IUndoStep step)
        {
            switch (step)
            {
                case CanvasSnapshotUndoStep cvs:
                    ReplaceCanvasSnapshot(cvs.UndoSnapshot, cvs.Kind);
                    break;
                case PageImagesSnapshotUndoStep pims:
                    ApplyPageImagesUndoStep(pims, useUndoSnapshot: true);
                    break;
                case PageTextsSnapshotUndoStep pts:
                    ApplyPageTextsUndoStep(pts, useUndoSnapshot: true);
                    break;
                case StrokesBringToFrontUndoStep sbf:
                    ApplyStrokesBringToFrontStep(sbf, isUndo: true);
                    break;
                case AddStrokeUndoStep add:
                    // An add step records no canvas, so undo removes the stroke from both canvases
                    // and clears tracking on both adapters.
                    MainInkCanvas?.Strokes.Remove(add.Stroke);
                    HidBackgroundInkCanvas?.Strokes.Remove(add.Stroke);
                    _inkAdapter?.ClearActiveDrawingTracking();
                    _inkAdapterHidPage?.ClearActiveDrawingTracking();
                    break;
            }
        }

        private void ApplyStepRedo(IUndoStep step)
        {
            switch (step)
            {
                case CanvasSnapshotUndoStep cvs:
                    ReplaceCanvasSnapshot(cvs.RedoSnapshot, cvs.Kind);
                    break;
                case PageImagesSnapshotUndoStep pims:
                    ApplyPageImagesUndoStep(pims, useUndoSnapshot: false);
                    break;
                case PageTextsSnapshotUndoStep pts:
                    ApplyPageTextsUndoStep(pts, useUndoSnapshot: false);
                    break;
                case StrokesBringToFrontUndoStep sbf:
                    ApplyStrokesBringToFrontStep(sbf, isUndo: false);
                    break;
                // Redo adds the stroke back to the main canvas only, and clears only the main
                // adapter's tracking.
                case AddStrokeUndoStep add:
                    if (MainInkCanvas != null)
                        MainInkCanvas.Strokes.Add(add.Stroke);
                    _inkAdapter?.ClearActiveDrawingTracking();
                    break;
            }
        }

        /// <summary>
        /// Restores the main canvas strokes from the chosen snapshot. Page images are restored only
        /// when both image snapshots exist.
        /// </summary>
        private void ApplyStrokesBringToFrontStep(StrokesBringToFrontUndoStep step, bool isUndo)
        {
            var strokeSrc = isUndo ? step.StrokeUndoSnapshot : step.StrokeRedoSnapshot;
            ReplaceCanvasSnapshot(strokeSrc, SnapshotCanvasKind.Main);
            if (step.ImageUndoSnapshot == null || step.ImageRedoSnapshot == null)
                return;

            var imgSrc = isUndo ? step.ImageUndoSnapshot : step.ImageRedoSnapshot;
            // The slot is ensured before the indexed write so that the page index exists in the
            // store.
            EnsurePageImageStoreSlot(step.PageIndex);
            _pageImageStore[step.PageIndex] = ClonePageImageList(imgSrc);
            // The image canvas is rebuilt only when the step's page is the current page. Example:
            // a step for page 2, undone while page 0 is shown, updates only store slot 2.
            if (step.PageIndex == _inkPages.CurrentIndex)
                RebuildPageImageCanvas(_inkPages.CurrentIndex);
        }
    }
}
