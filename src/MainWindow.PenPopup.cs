/*
 * Runs the board's pen flyout: stylus drags move the pinned flyout, and clicks on tools, dual-pen
 * slots, finger actions, thicknesses and colours update shared state. Most handlers follow one
 * order. They change _inkTool, _penFlyoutLeftPick or _penFlyoutFingerSubTool, call SaveConfig, and
 * rerun PenPopup_ApplyFingerModeLayout and UpdatePenPopupDualPenButtonVisuals. When a pen slot
 * (pick 0 or 1) rather than the finger tool (pick 2) is chosen, they reload that slot's thickness
 * and colour, then push the pen to the ink canvas. PenPopup_Opened resets the pick to slot 0 and
 * leaves laser mode when the flyout is anchored to a sub-board. Thickness and colour clicks write
 * the editing pen's width or colour, then either apply it to the ink canvas or refresh the wet-ink
 * style snapshot, depending on the tool and active slot.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>The board pen's tool: pen, highlighter or laser.</summary>
    private Ink.BoardInkTool _inkTool = Ink.BoardInkTool.Pen;

    /// <summary>The tool to go back to when the laser is turned off (pen or highlighter).</summary>
    private Ink.BoardInkTool _inkToolBeforeLaser = Ink.BoardInkTool.Pen;

    /// <summary>What a finger does on the board: 0 erases, 1 selects, 2 turns pages.</summary>
    private int _penFlyoutFingerSubTool;

    /// <summary>The pen flyout's twelve colour swatches, gathered on first use.</summary>
    private System.Windows.Controls.Button[]? _penColorButtons;

    /// <summary>
    /// Starts a drag only while the flyout is pinned. It records the stylus device, the pointer
    /// position in overlay coordinates and the flyout's starting Canvas offsets, which
    /// MovePenFlyoutDrag and EndPenFlyoutDragGesture read later.
    /// </summary>
    private void PenPopupDragHandle_PreviewStylusDown(object sender, System.Windows.Input.StylusDownEventArgs e)
    {
        if (!_penFlyoutPinned || PenFlyoutOverlay == null || e.StylusDevice == null)
        {
            return;
        }

        // Presses whose source IsPenPopupDragExcludedSource reports are left unhandled and start
        // no drag.
        if (IsPenPopupDragExcludedSource(e.OriginalSource as System.Windows.DependencyObject))
        {
            return;
        }

        // Any touch device is cleared so that only this stylus is tracked; the move, up and
        // lost-capture handlers compare against _penFlyoutDragStylusDevice.
        _penFlyoutDragTouchDevice = null;
        _penFlyoutDragStylusDevice = e.StylusDevice;
        _penFlyoutDragging = true;
        _penFlyoutDragPointerInOverlay = e.GetPosition(PenFlyoutOverlay);
        _penFlyoutDragStartLeft = System.Windows.Controls.Canvas.GetLeft(PenPopupRootBorder);
        _penFlyoutDragStartTop = System.Windows.Controls.Canvas.GetTop(PenPopupRootBorder);
        // Canvas.GetLeft and GetTop return NaN when no offset was ever set, so a flyout that was
        // never positioned is treated as sitting at 0,0 and the drag arithmetic stays numeric.
        if (double.IsNaN(_penFlyoutDragStartLeft))
        {
            _penFlyoutDragStartLeft = 0;
        }

        if (double.IsNaN(_penFlyoutDragStartTop))
        {
            _penFlyoutDragStartTop = 0;
        }

        // Capture keeps move and up events coming to the handle after the stylus leaves it; if
        // capture throws, the exception is swallowed and the drag goes on without capture.
        try
        {
            e.StylusDevice.Capture(PenPopupDragHandle);
        }
        catch
        {
            // ignore
        }

        // Marking the preview event handled stops further routing of this press.
        e.Handled = true;
    }

    private void PenPopupDragHandle_PreviewStylusMove(object sender, System.Windows.Input.StylusEventArgs e)
    {
        // Moves from any other stylus, or after the drag has ended, are ignored.
        if (!_penFlyoutDragging || e.StylusDevice != _penFlyoutDragStylusDevice || PenFlyoutOverlay == null)
        {
            return;
        }

        MovePenFlyoutDrag(e.GetPosition(PenFlyoutOverlay));
        e.Handled = true;
    }

    private void PenPopupDragHandle_PreviewStylusUp(object sender, System.Windows.Input.StylusEventArgs e)
    {
        // Only the stylus that started the drag can end it.
        if (e.StylusDevice != _penFlyoutDragStylusDevice)
        {
            return;
        }

        EndPenFlyoutDragGesture();
        e.Handled = true;
    }

    private void PenPopupDragHandle_LostStylusCapture(object sender, System.Windows.Input.StylusEventArgs e)
    {
        if (e.StylusDevice != _penFlyoutDragStylusDevice)
        {
            return;
        }

        // Losing capture ends the drag just like lifting the stylus, so _penFlyoutDragging is not
        // left set.
        EndPenFlyoutDragGesture();
    }

    private bool IsPenMenuFingerSelectionEnabled()
    {
        // A missing toggle, an unchecked one and an indeterminate (null) IsChecked all count as
        // off.
        return MenuBoardFingerPenToggle is { IsChecked: true };
    }

    /// <summary>True when the pen overlay was opened from a sub-board, not the main board.</summary>
    private bool IsPenFlyoutAnchoredToSubBoard()
    {
        // This is a reference comparison: the override must be the very PenButton of the current
        // board-in-board panel. Any other override, no override or no panel means the main board.
        return _penFlyoutAnchorOverride != null && _boardInBoardPanel != null &&
            ReferenceEquals(_penFlyoutAnchorOverride, _boardInBoardPanel.PenButton);
    }

    /// <summary>Main-board-only laser: switching pen tools while the overlay stays open drops Laser from the rail.</summary>
    private void ExitLaserWhenPenFlyoutOnSubBoard()
    {
        if (!IsPenFlyoutAnchoredToSubBoard())
        {
            return;
        }

        if (_inkTool != Ink.BoardInkTool.Laser)
        {
            return;
        }

        // The trail is cleared before the tool changes so no laser marks remain once laser is off.
        ClearLaserPointerTrail();
        // Any remembered tool other than Highlighter falls back to Pen, so the restore can never
        // land on Laser again.
        _inkTool = _inkToolBeforeLaser == Ink.BoardInkTool.Highlighter ? Ink.BoardInkTool.Highlighter : Ink.BoardInkTool.Pen;
        // The forced switch is persisted the same way as the click handlers' changes.
        SaveConfig();
    }

    private void UpdatePenPopupLaserTabVisibility()
    {
        // Laser is offered only when the flyout belongs to the main board.
        var showLaser = !IsPenFlyoutAnchoredToSubBoard();
        if (PenPopupLaserButton != null)
        {
            PenPopupLaserButton.Visibility = showLaser ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        if (PenPopupLaserColumn != null)
        {
            // Collapsing the button alone would leave its star column holding space, so the column
            // width also drops to zero.
            PenPopupLaserColumn.Width = showLaser
                ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                : new System.Windows.GridLength(0);
        }

        if (PenPopupInkToolGrid != null)
        {
            // Without the laser column the tool grid shrinks to two thirds of 200, about 133.3, so
            // the two remaining star columns keep the width each had among three.
            PenPopupInkToolGrid.Width = showLaser ? 200 : 200.0 * 2 / 3;
        }

        // The rail clip depends on where the tabs sit, which the lines above have just changed.
        UpdatePenPopupTabRailClip();
    }

    /// <summary>
    /// Re-derives the flyout's visibility and column layout from the finger toggle, the dual-pen
    /// setting and the active tool. Every tool, slot and finger-toggle handler calls it after
    /// changing state.
    /// </summary>
    private void PenPopup_ApplyFingerModeLayout()
    {
        var finger = IsPenMenuFingerSelectionEnabled();
        // Pick 2 means the finger tool is chosen instead of pen slot 0 or 1. If finger selection
        // has since been turned off, the pick falls back to slot 0.
        var pickedFinger = _penFlyoutLeftPick == 2;
        if (!finger && pickedFinger)
        {
            _penFlyoutLeftPick = 0;
        }

        var dual = IsBoardDualPenEnabled();
        var hl = IsLocalHighlighterInk();
        var isLaser = IsLocalLaserInk();
        var isSpecial = hl || isLaser;
        if (PenPopupDualPenColumn != null)
        {
            PenPopupDualPenColumn.Width = dual ? System.Windows.GridLength.Auto : new System.Windows.GridLength(0);
        }

        if (PenPopupDualPenPanel != null)
        {
            PenPopupDualPenPanel.Visibility = dual ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // While highlighter or laser is active, the slot buttons are Hidden rather than Collapsed,
        // so they keep their space and the row does not shift. Without dual pen they are collapsed
        // entirely.
        var dualSlotVis = dual ? (isSpecial ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible) :
            System.Windows.Visibility.Collapsed;
        if (PenPopupDualPenButton0 != null)
        {
            PenPopupDualPenButton0.Visibility = dualSlotVis;
        }

        if (PenPopupDualPenButton1 != null)
        {
            PenPopupDualPenButton1.Visibility = dualSlotVis;
        }

        // There are two finger buttons: one in the dual-pen row and a solo one for when dual pen
        // is off. At most one of them is ever non-collapsed.
        if (PenPopupFingerToolButton != null)
        {
            if (!finger || !dual)
            {
                PenPopupFingerToolButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                PenPopupFingerToolButton.Visibility =
                    isSpecial ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            }
        }

        if (PenPopupFingerToolButtonSolo != null)
        {
            if (!finger || dual)
            {
                PenPopupFingerToolButtonSolo.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                PenPopupFingerToolButtonSolo.Visibility =
                    isSpecial ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            }
        }

        // fingerMode holds only when the finger tool is picked and finger selection is still on;
        // it swaps the thickness and colour areas for the finger action cards.
        var fingerMode = pickedFinger && finger;
        if (PenPopupInkToolRow != null)
        {
            PenPopupInkToolRow.Visibility = System.Windows.Visibility.Visible;
        }

        if (PenPopupTabRail != null)
        {
            PenPopupTabRail.Visibility = System.Windows.Visibility.Visible;
        }

        UpdatePenPopupLaserTabVisibility();

        if (PenPopupThicknessStack != null)
        {
            // Hidden, rather than Collapsed, keeps the thickness and colour areas sized, so the
            // flyout keeps its dimensions while the finger cards sit in their place.
            PenPopupThicknessStack.Visibility = fingerMode ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }

        if (PenPopupColorGrid != null)
        {
            PenPopupColorGrid.Visibility = fingerMode ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }

        if (PenPopupFingerActionsPanel != null)
        {
            PenPopupFingerActionsPanel.Visibility = fingerMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Without dual-pen (list column 0 is 0-width), keep the row at list widths — final visible cell is the
            // same as thickness/colors. Span all three when dual is on: collapsed list column 0 would otherwise make a slim last cell.
            if (dual)
            {
                System.Windows.Controls.Grid.SetColumn(PenPopupFingerActionsPanel, 1);
                System.Windows.Controls.Grid.SetColumnSpan(PenPopupFingerActionsPanel, 3);
            }
            else
            {
                System.Windows.Controls.Grid.SetColumn(PenPopupFingerActionsPanel, 3);
                System.Windows.Controls.Grid.SetColumnSpan(PenPopupFingerActionsPanel, 1);
            }
        }

        UpdatePenPopupDualPenButtonVisuals();
        ApplyMainPenToInkCanvas();
        // This runs only when finger selection was turned off while the finger tool was picked.
        // The pick was reset to 0 above, so slot 0's thickness and colour are reloaded.
        if (!finger && pickedFinger && _penFlyoutLeftPick < 2)
        {
            PenPopup_RefreshActiveSlotUi();
        }
    }

    private void PenPopupPenModeButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clicking Pen while already in pen mode is skipped. It still acts when the finger tool is
        // picked, so Pen also leaves finger mode.
        if (_inkTool == Ink.BoardInkTool.Pen && _penFlyoutLeftPick != 2)
        {
            return;
        }

        ClearLaserPointerTrail();
        _inkTool = Ink.BoardInkTool.Pen;
        // Pen mode needs a pen slot, so a finger pick drops back to slot 0.
        if (_penFlyoutLeftPick == 2)
        {
            _penFlyoutLeftPick = 0;
        }

        // State is saved before the layout pass; the slot refresh then reloads thickness and
        // colour for the pen slot now active.
        SaveConfig();
        PenPopup_ApplyFingerModeLayout();
        UpdatePenPopupDualPenButtonVisuals();
        if (_penFlyoutLeftPick < 2)
        {
            PenPopup_RefreshActiveSlotUi();
        }

        ApplyMainPenToInkCanvas();
    }

    private void PenPopupHighlighterButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The guard asks IsLocalHighlighterInk rather than _inkTool, so the click is skipped
        // whenever the highlighter is already in effect.
        if (IsLocalHighlighterInk())
        {
            return;
        }

        ClearLaserPointerTrail();
        _inkTool = Ink.BoardInkTool.Highlighter;
        if (_penFlyoutLeftPick == 2)
        {
            _penFlyoutLeftPick = 0;
        }

        SaveConfig();
        PenPopup_ApplyFingerModeLayout();
        UpdatePenPopupDualPenButtonVisuals();
        if (_penFlyoutLeftPick < 2)
        {
            PenPopup_RefreshActiveSlotUi();
        }

        ApplyMainPenToInkCanvas();
    }

    private void PenPopupLaserButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Laser is refused for a sub-board flyout, matching the collapsed laser tab there.
        if (IsPenFlyoutAnchoredToSubBoard())
        {
            return;
        }

        if (IsLocalLaserInk())
        {
            return;
        }

        // The pre-laser tool is remembered only when entering laser, and only as Pen or
        // Highlighter. For example, a highlighter user who picks laser gets the highlighter back
        // from ExitLaserWhenPenFlyoutOnSubBoard.
        if (_inkTool != Ink.BoardInkTool.Laser)
        {
            _inkToolBeforeLaser = _inkTool == Ink.BoardInkTool.Highlighter ? Ink.BoardInkTool.Highlighter : Ink.BoardInkTool.Pen;
        }

        ClearLaserPointerTrail();
        _inkTool = Ink.BoardInkTool.Laser;
        if (_penFlyoutLeftPick == 2)
        {
            _penFlyoutLeftPick = 0;
        }

        SaveConfig();
        PenPopup_ApplyFingerModeLayout();
        UpdatePenPopupDualPenButtonVisuals();
        if (_penFlyoutLeftPick < 2)
        {
            PenPopup_RefreshActiveSlotUi();
        }

        ApplyMainPenToInkCanvas();
    }

    private void PenPopupFingerToolButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignored while finger selection is off; pick 2 would be reset to 0 by the layout pass in
        // any case.
        if (!IsPenMenuFingerSelectionEnabled())
        {
            return;
        }

        // Toggles between the finger tool (2) and slot 0, so leaving finger mode always lands on
        // slot 0, whichever slot was used before.
        _penFlyoutLeftPick = _penFlyoutLeftPick == 2 ? 0 : 2;
        SaveConfig();
        PenPopup_ApplyFingerModeLayout();
        UpdatePenPopupDualPenButtonVisuals();
        if (_penFlyoutLeftPick < 2)
        {
            PenPopup_RefreshActiveSlotUi();
        }
    }

    private void PenPopupFingerErase_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The three finger handlers differ only in this value; they refresh the wet-ink style
        // snapshot instead of calling ApplyMainPenToInkCanvas.
        _penFlyoutFingerSubTool = 0;
        SaveConfig();
        UpdatePenPopupDualPenButtonVisuals();
        RefreshWetInkPenStyleSnapshot();
    }

    private void PenPopupFingerSelect_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _penFlyoutFingerSubTool = 1;
        SaveConfig();
        UpdatePenPopupDualPenButtonVisuals();
        RefreshWetInkPenStyleSnapshot();
    }

    private void PenPopupFingerPage_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _penFlyoutFingerSubTool = 2;
        SaveConfig();
        UpdatePenPopupDualPenButtonVisuals();
        RefreshWetInkPenStyleSnapshot();
    }

    private void PenPopup_Opened(object sender, System.EventArgs e)
    {
        // On each open the ink adapter state and the pin visual are synced first. The pick is then
        // forced to slot 0, so the flyout opens on the first pen slot rather than on the finger
        // tool.
        SyncInkAdapterToolPopupState();
        UpdatePenPopupPinVisual();
        _penFlyoutLeftPick = 0;
        // Laser is dropped before the layout pass, so a sub-board flyout never opens on the laser
        // tab that the layout then hides.
        ExitLaserWhenPenFlyoutOnSubBoard();
        PenPopup_ApplyFingerModeLayout();
        if (_penFlyoutLeftPick < 2)
        {
            PenPopup_RefreshActiveSlotUi();
        }

        UpdatePenPopupDualPenButtonVisuals();
    }

    private void UpdatePenPopupDualPenButtonVisuals()
    {
        // Uses the theme's ToolbarButtonSelectedBrush when that resource is found, otherwise a
        // fixed green. This brush marks the selected slot, the finger button and the selected
        // finger card.
        var sel = (TryFindResource("ToolbarButtonSelectedBrush") as System.Windows.Media.Brush) ??
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(122, 184, 138));
        var hl = IsLocalHighlighterInk();
        var lz = IsLocalLaserInk();
        // Pen mode counts as selected only when neither highlighter nor laser is active and the
        // finger tool is not picked. Tab backgrounds are all made transparent; the active tab
        // shows a white icon and the cut-out that UpdatePenPopupTabRailClip makes in the rail.
        var penModeSel = !hl && !lz && _penFlyoutLeftPick != 2;
        if (PenPopupPenModeButton != null)
        {
            PenPopupPenModeButton.Background = System.Windows.Media.Brushes.Transparent;
        }

        if (PenPopupHighlighterButton != null)
        {
            PenPopupHighlighterButton.Background = System.Windows.Media.Brushes.Transparent;
        }

        if (PenPopupLaserButton != null)
        {
            PenPopupLaserButton.Background = System.Windows.Media.Brushes.Transparent;
        }

        if (PenPopupPenModeIcon != null)
        {
            PenPopupPenModeIcon.Fill = penModeSel ? System.Windows.Media.Brushes.White : PenPopupTabIconIdleBrush;
        }

        if (PenPopupHighlighterIcon != null)
        {
            PenPopupHighlighterIcon.Fill = hl ? System.Windows.Media.Brushes.White : PenPopupTabIconIdleBrush;
        }

        if (PenPopupLaserIcon != null)
        {
            PenPopupLaserIcon.Fill = lz ? System.Windows.Media.Brushes.White : PenPopupTabIconIdleBrush;
        }

        if (PenPopupDualPenIcon0 != null && PenPopupDualPenIcon1 != null)
        {
            // A slot icon lights only for the pen tool with that pick, so neither slot is
            // highlighted while highlighter, laser or the finger tool is active.
            PenPopupDualPenIcon0.Foreground = !hl && !lz && _penFlyoutLeftPick == 0 ? sel : PenPopupDualPenIconIdleBrush;
            PenPopupDualPenIcon1.Foreground = !hl && !lz && _penFlyoutLeftPick == 1 ? sel : PenPopupDualPenIconIdleBrush;
        }

        var fingerL = _penFlyoutLeftPick == 2 ? sel : PenPopupDualPenIconIdleBrush;
        if (PenPopupFingerToolIcon != null)
        {
            PenPopupFingerToolIcon.Foreground = fingerL;
        }

        if (PenPopupFingerToolIconSolo != null)
        {
            PenPopupFingerToolIconSolo.Foreground = fingerL;
        }

        // Each card is drawn as selected when _penFlyoutFingerSubTool equals its value (erase 0,
        // select 1, page 2), so at most one card is selected.
        ApplyFingerActionCardVisual(
            PenPopupFingerEraseIcon,
            PenPopupFingerEraseLabel,
            PenPopupFingerEraseCard,
            _penFlyoutFingerSubTool == 0,
            sel);
        ApplyFingerActionCardVisual(
            PenPopupFingerSelectIcon,
            PenPopupFingerSelectLabel,
            PenPopupFingerSelectCard,
            _penFlyoutFingerSubTool == 1,
            sel);
        ApplyFingerActionCardVisual(
            PenPopupFingerPageIcon,
            PenPopupFingerPageLabel,
            PenPopupFingerPageCard,
            _penFlyoutFingerSubTool == 2,
            sel);
        if (PenPopupDualPenButton0 != null)
        {
            PenPopupDualPenButton0.Background = System.Windows.Media.Brushes.Transparent;
        }

        if (PenPopupDualPenButton1 != null)
        {
            PenPopupDualPenButton1.Background = System.Windows.Media.Brushes.Transparent;
        }

        UpdatePenPopupTabRailClip();
    }

    /// <summary>
    /// Styles one finger action card. The icon and label take the selected brush or the idle icon
    /// brush, and the border takes the selected brush or the idle card border brush; any null part
    /// is skipped.
    /// </summary>
    private static void ApplyFingerActionCardVisual(
        FluentIcon? icon,
        System.Windows.Controls.TextBlock? label,
        System.Windows.Controls.Border? card,
        bool selected,
        System.Windows.Media.Brush selectedBrush)
    {
        var fg = selected ? selectedBrush : PenPopupDualPenIconIdleBrush;
        if (icon != null)
        {
            icon.Foreground = fg;
        }

        if (label != null)
        {
            label.Foreground = fg;
        }

        if (card != null)
        {
            card.BorderBrush = selected ? selectedBrush : PenPopupFingerCardIdleBorderBrush;
        }
    }

    /// <summary>
    /// Clips the selected tool tab's rounded outline out of the rail, so the rail is not drawn
    /// behind that tab. With no visible selection, or before layout has sized the elements, the
    /// clip is cleared and the whole rail shows.
    /// </summary>
    private void UpdatePenPopupTabRailClip()
    {
        if (PenPopupTabRail == null)
        {
            return;
        }

        // ActualWidth and ActualHeight are 0 before the first layout pass, so a rail under 1 pixel
        // is left unclipped.
        if (PenPopupTabRail.Visibility != System.Windows.Visibility.Visible ||
            PenPopupTabRail.ActualWidth < 1 ||
            PenPopupTabRail.ActualHeight < 1)
        {
            PenPopupTabRail.Clip = null;
            return;
        }

        // The finger tool has no tab, so in finger mode with the pen tool nothing is selected and
        // the rail is left whole.
        System.Windows.Controls.Button? selected = null;
        if (IsLocalHighlighterInk())
        {
            selected = PenPopupHighlighterButton;
        }
        else if (IsLocalLaserInk())
        {
            selected = PenPopupLaserButton;
        }
        else if (_penFlyoutLeftPick != 2)
        {
            selected = PenPopupPenModeButton;
        }

        if (selected == null || !selected.IsVisible || selected.ActualWidth < 1 || selected.ActualHeight < 1)
        {
            PenPopupTabRail.Clip = null;
            return;
        }

        System.Windows.Rect tabRect;
        try
        {
            // TransformToVisual throws InvalidOperationException when the two elements share no
            // visual ancestor; the clip is then removed instead.
            tabRect = selected.TransformToVisual(PenPopupTabRail).TransformBounds(
                new System.Windows.Rect(0, 0, selected.ActualWidth, selected.ActualHeight));
        }
        catch (InvalidOperationException)
        {
            PenPopupTabRail.Clip = null;
            return;
        }

        // The cut-out is widened by 0.5 on each side. Extending its height by 10 pushes the lower
        // rounded corners below the rail's bottom, so only the top corners of the cut-out show as
        // rounded.
        tabRect.Inflate(0.5, 0);
        tabRect.Height += 10;

        var railRect = new System.Windows.Rect(0, 0, PenPopupTabRail.ActualWidth, PenPopupTabRail.ActualHeight);
        // Exclude keeps the rail rectangle minus the tab rectangle, whose corners have radius 8.
        var clip = new System.Windows.Media.CombinedGeometry(
            System.Windows.Media.GeometryCombineMode.Exclude,
            new System.Windows.Media.RectangleGeometry(railRect),
            new System.Windows.Media.RectangleGeometry(tabRect, 8, 8));
        // A frozen geometry is immutable, so WPF skips change tracking on it.
        clip.Freeze();
        PenPopupTabRail.Clip = clip;
    }

    /// <summary>
    /// Reloads the active slot into the flyout. It first retags the thickness buttons for the
    /// current tool, then snaps the stored width to a preset and writes it back, and finally marks
    /// the swatch that matches the pen colour.
    /// </summary>
    private void PenPopup_RefreshActiveSlotUi()
    {
        ApplyPenPopupThicknessMode();
        var w = GetEditingPenWidth();
        if (IsLocalHighlighterInk())
        {
            w = Ink.InkPenDrawingAttributes.SnapHighlighterWidth(w);
        }
        else if (IsLocalLaserInk())
        {
            w = Ink.LaserPointerLayer.SnapWidth(w);
        }
        else
        {
            // Pen widths snap to one of three presets by band: 2.5 becomes 2, 3 or 4.9 become 4,
            // and 5 or more becomes 6.
            if (w < 3f)
            {
                w = 2f;
            }
            else if (w < 5f)
            {
                w = 4f;
            }
            else
            {
                w = 6f;
            }
        }

        // Writing the snapped value back stores the preset width itself; for the pen that is 2, 4
        // or 6, equal to a button tag that UpdatePenPopupThicknessSelection then marks.
        SetEditingPenWidth(w);
        UpdatePenPopupThicknessSelection();
        UpdatePenPopupThicknessColors();
        // The swatch array is built on first use; ApplyPenPopupColorButtonVisual builds the same
        // array in the same order if it runs first.
        _penColorButtons ??= new[]
        {
            PenColorWhite, PenColorRed, PenColorBlack, PenColorOrange, PenColorYellow, PenColorDarkBlue,
            PenColorBlue, PenColorDarkGreen, PenColorLightGreen, PenColorPink, PenColorTeal, PenColorGray
        };
        var targetCol = GetEditingPenColor();
        System.Windows.Controls.Button? selectedBtn = null;
        // Swatches are compared through Ink.InkPenDrawingAttributes.RgbEquals against each solid
        // background, and the first match wins.
        foreach (var b in _penColorButtons)
        {
            if (b.Background is System.Windows.Media.SolidColorBrush sb && Ink.InkPenDrawingAttributes.RgbEquals(sb.Color, targetCol))
            {
                selectedBtn = b;
                break;
            }
        }

        if (selectedBtn != null)
        {
            ApplyPenPopupColorButtonVisual(selectedBtn);
        }
        else
        {
            // With no matching swatch, every swatch's ring is hidden and its border made
            // transparent, so none looks selected.
            var invis = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            foreach (var b in _penColorButtons)
            {
                b.BorderBrush = invis;
                if (b.Content is System.Windows.Controls.Canvas canvas && canvas.Children.Count > 0 &&
                    canvas.Children[0] is System.Windows.Shapes.Ellipse ellipse)
                {
                    ellipse.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
    }

    private void PenPopupDualPenSlot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsBoardDualPenEnabled())
        {
            return;
        }

        // The slot index is the button's Tag string parsed with the invariant culture. A missing
        // Tag, text that does not parse, or any number other than 0 or 1, such as "2", ends the
        // click.
        if (sender is not System.Windows.Controls.Button { Tag: string tag } ||
            !int.TryParse(tag, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var idx) ||
            idx < 0 || idx > 1)
        {
            return;
        }

        // Re-clicking the active slot in pen mode does nothing. From highlighter, laser or the
        // finger tool, the same slot click switches back to Pen on that slot.
        if (_penFlyoutLeftPick == idx && _inkTool == Ink.BoardInkTool.Pen)
        {
            return;
        }

        // The slot refresh here needs no guard because idx is 0 or 1 at this point; SaveConfig
        // runs after the canvas has been updated.
        ClearLaserPointerTrail();
        _inkTool = Ink.BoardInkTool.Pen;
        _penFlyoutLeftPick = idx;
        PenPopup_ApplyFingerModeLayout();
        UpdatePenPopupDualPenButtonVisuals();
        PenPopup_RefreshActiveSlotUi();
        ApplyMainPenToInkCanvas();
        SaveConfig();
    }

    private static bool ColorsEqual(System.Windows.Media.Color a, System.Windows.Media.Color b)
    {
        // All four channels are compared, alpha included, so two colours that differ only in
        // opacity are unequal.
        return a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B;
    }

    private void PenPopup_Thickness_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The width comes from the button's Tag, which ApplyPenPopupThicknessMode sets to 2, 4 and
        // 6 or to 12, 16 and 20 depending on the tool. NumberStyles.Any with the invariant culture
        // reads the tag the same way under any user locale.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not string tag ||
            !float.TryParse(tag, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            return;
        }

        SetEditingPenWidth(v);
        UpdatePenPopupThicknessSelection();
        UpdatePenPopupThicknessColors();
        // Highlighter, laser and pen slot 0 are applied straight to the ink canvas; any other slot
        // only refreshes the wet-ink style snapshot. SetPenPopupColorSelected makes the same
        // split.
        if (IsLocalHighlighterInk() || IsLocalLaserInk() || PenFlyoutActivePenSlot() == 0)
        {
            ApplyMainPenToInkCanvas();
        }
        else
        {
            RefreshWetInkPenStyleSnapshot();
        }

        SaveConfig();
    }

    private void ApplyPenPopupThicknessMode()
    {
        // The same three buttons serve both tools through retagging: highlighter presets are 12,
        // 16 and 20 against the pen's 2, 4 and 6, and the preview curves are drawn thicker for the
        // highlighter. Laser gets the pen tags.
        var hl = IsLocalHighlighterInk();
        if (PenThickness2 != null)
        {
            PenThickness2.Tag = hl ? "12" : "2";
        }

        if (PenThickness4 != null)
        {
            PenThickness4.Tag = hl ? "16" : "4";
        }

        if (PenThickness6 != null)
        {
            PenThickness6.Tag = hl ? "20" : "6";
        }

        SetThicknessStrokeWidth(PenThickness2Curve, hl ? 2.8 : 1.6);
        SetThicknessStrokeWidth(PenThickness4Curve, hl ? 4.2 : 2.6);
        SetThicknessStrokeWidth(PenThickness6Curve, hl ? 5.6 : 3.8);
    }

    private static void SetThicknessStrokeWidth(System.Windows.Shapes.Path? curve, double width)
    {
        if (curve == null)
        {
            return;
        }

        curve.StrokeThickness = width;
    }

    private void UpdatePenPopupThicknessSelection()
    {
        if (PenThickness2 == null || PenThickness4 == null || PenThickness6 == null)
        {
            return;
        }

        // A button is marked when the width lies within 0.5 of its preset. On the highlighter 16.3
        // marks 16, while 17 marks none; laser is checked against the pen presets.
        var w = GetEditingPenWidth();
        if (IsLocalHighlighterInk())
        {
            PenThickness2.BorderBrush = Math.Abs(w - 12f) < 0.5f ? PenPopupThicknessSelectedBrush : PenPopupThicknessUnselectedBrush;
            PenThickness4.BorderBrush = Math.Abs(w - 16f) < 0.5f ? PenPopupThicknessSelectedBrush : PenPopupThicknessUnselectedBrush;
            PenThickness6.BorderBrush = Math.Abs(w - 20f) < 0.5f ? PenPopupThicknessSelectedBrush : PenPopupThicknessUnselectedBrush;
        }
        else
        {
            PenThickness2.BorderBrush = Math.Abs(w - 2f) < 0.5f ? PenPopupThicknessSelectedBrush : PenPopupThicknessUnselectedBrush;
            PenThickness4.BorderBrush = Math.Abs(w - 4f) < 0.5f ? PenPopupThicknessSelectedBrush : PenPopupThicknessUnselectedBrush;
            PenThickness6.BorderBrush = Math.Abs(w - 6f) < 0.5f ? PenPopupThicknessSelectedBrush : PenPopupThicknessUnselectedBrush;
        }
    }

    private void PenPopup_Color_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only Button senders are handled; the colour is read from the button's own background.
        if (sender is not System.Windows.Controls.Button btn)
        {
            return;
        }

        SetPenPopupColorSelected(btn);
    }

    /// <summary>
    /// Marks a swatch by showing the Ellipse that is the first child of its Canvas content and
    /// hiding that ring on every other swatch. All borders are set to a fully transparent brush,
    /// and swatches without such an Ellipse only get the border reset.
    /// </summary>
    private void ApplyPenPopupColorButtonVisual(System.Windows.Controls.Button selectedBtn)
    {
        var invisBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
        _penColorButtons ??= new[]
        {
            PenColorWhite, PenColorRed, PenColorBlack, PenColorOrange, PenColorYellow, PenColorDarkBlue,
            PenColorBlue, PenColorDarkGreen, PenColorLightGreen, PenColorPink, PenColorTeal, PenColorGray
        };

        foreach (var btn in _penColorButtons)
        {
            btn.BorderBrush = invisBrush;
            if (btn.Content is System.Windows.Controls.Canvas canvas && canvas.Children.Count > 0 &&
                canvas.Children[0] is System.Windows.Shapes.Ellipse ellipse)
            {
                ellipse.Visibility = ReferenceEquals(btn, selectedBtn) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }
    }

    private void SetPenPopupColorSelected(System.Windows.Controls.Button selectedBtn)
    {
        // A swatch without a solid background is ignored, and colour and highlight stay unchanged.
        if (selectedBtn.Background is not System.Windows.Media.SolidColorBrush solid)
        {
            return;
        }

        SetEditingPenColor(solid.Color);
        ApplyPenPopupColorButtonVisual(selectedBtn);
        // The thickness previews are recoloured right after the colour changes.
        UpdatePenPopupThicknessColors();
        if (IsLocalHighlighterInk() || IsLocalLaserInk() || PenFlyoutActivePenSlot() == 0)
        {
            ApplyMainPenToInkCanvas();
        }
        else
        {
            RefreshWetInkPenStyleSnapshot();
        }

        SaveConfig();
    }

    private void UpdatePenPopupThicknessColors()
    {
        if (PenThickness2Curve == null || PenThickness4Curve == null || PenThickness6Curve == null)
        {
            return;
        }

        // One brush, built from the pen colour through Ink.InkPenDrawingAttributes.OpaqueRgb, is
        // shared by all three preview curves.
        var b = new System.Windows.Media.SolidColorBrush(Ink.InkPenDrawingAttributes.OpaqueRgb(GetEditingPenColor()));
        PenThickness2Curve.Stroke = b;
        PenThickness4Curve.Stroke = b;
        PenThickness6Curve.Stroke = b;
    }
}
