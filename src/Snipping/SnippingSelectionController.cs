/*
 * Turns one pointer down, move and up sequence into a rectangular selection, using a phase machine
 * that drives the shade visuals. BeginPointerDown picks the phase from where the press lands. On a
 * confirmed selection, a corner handle starts a resize, and the body (or anywhere, when
 * BlankDragMovesSelection is set) starts a move. Any other press starts a fresh drag.
 * OnPointerMove updates the selection or the shade for the current phase. OnPointerUp settles back
 * to Confirmed or raises CancelRequested or TapWithoutCaptureRequested. Mouse capture is requested
 * only for non-HID input.
 */
using System;
using System.Windows;

namespace CalmeFen.Snipping;

/// <summary>动态线/笔：一次按下—移动—抬笔 → 矩形选区 → 工具条；支持在已确认选区上拖动新建。</summary>
internal sealed class SnippingSelectionController
{
    private readonly SnippingShadeVisuals _visuals;
    private readonly Func<Point, bool> _isPointOnMenu;
    private readonly SnippingTinyDragEmptyBehavior _tinyDragEmptyBehavior;

    /// <summary>
    /// Idle until the first press. Confirmed once a rectangle is shown with its handles and menu.
    /// </summary>
    private SnippingPhase _phase = SnippingPhase.Idle;
    private Point _start;
    private Point _moveStart;
    private Rect _moveStartSelection;
    private SnippingResizeCorner _resizeCorner;
    /// <summary>
    /// The corner opposite the grabbed handle; each resize move rebuilds the rectangle between this
    /// point and the pointer.
    /// </summary>
    private Point _resizeAnchor;
    private Rect _selection = Rect.Empty;

    public SnippingSelectionController(
        SnippingShadeVisuals visuals,
        Func<Point, bool> isPointOnMenu,
        SnippingTinyDragEmptyBehavior tinyDragEmptyBehavior = SnippingTinyDragEmptyBehavior.Cancel)
    {
        _visuals = visuals;
        _isPointOnMenu = isPointOnMenu;
        _tinyDragEmptyBehavior = tinyDragEmptyBehavior;
    }

    public SnippingPhase Phase => _phase;
    public Rect Selection
    {
        get => _selection;
        set => _selection = value;
    }

    public bool IsActiveInteraction =>
        _phase is SnippingPhase.Dragging or SnippingPhase.MoveSelection or SnippingPhase.ResizeSelection;

    public bool BlankDragMovesSelection { get; set; }

    public event Action? EnterConfirmed;
    public event Action? CancelRequested;
    /// <summary>选区过小时轻点（TapWithoutCapture 模式）：仅关闭菜单，不抓取。</summary>
    public event Action? TapWithoutCaptureRequested;

    public bool BeginPointerDown(Point local, bool fromHid, out bool captureMouse)
    {
        captureMouse = false;
        // A press on the action menu is left to the menu, so this returns false and changes no
        // state.
        if (_isPointOnMenu(local))
            return false;

        if (_phase == SnippingPhase.Confirmed)
        {
            if (SnippingSelectionGeometry.TryHitResizeHandle(_selection, local, out var corner))
            {
                _phase = SnippingPhase.ResizeSelection;
                _resizeCorner = corner;
                _resizeAnchor = SnippingSelectionGeometry.GetOppositeCorner(_selection, corner);
                if (!fromHid)
                    captureMouse = true;
                return true;
            }

            if (SnippingSelectionGeometry.IsPointInSelectionBody(_selection, local))
            {
                BeginMoveSelection(local, fromHid, ref captureMouse);
                return true;
            }

            if (BlankDragMovesSelection)
            {
                BeginMoveSelection(local, fromHid, ref captureMouse);
                return true;
            }

            // A press on blank area outside a confirmed selection discards it and starts a new
            // drag. The handles and menu are hidden, and the shade is drawn at zero size right
            // away.
            _phase = SnippingPhase.Dragging;
            _start = local;
            _selection = Rect.Empty;
            _visuals.HideConfirmedChrome();
            if (!fromHid)
                captureMouse = true;
            _visuals.EnsureSplitShadeMode();
            _visuals.UpdateShadeRects(_start, local);
            return true;
        }

        // From any other phase a press just starts a drag; the shade appears only after the
        // pointer moves past MinDragPixels.
        _phase = SnippingPhase.Dragging;
        _start = local;
        _selection = Rect.Empty;
        if (!fromHid)
            captureMouse = true;
        return true;
    }

    private void BeginMoveSelection(Point local, bool fromHid, ref bool captureMouse)
    {
        _phase = SnippingPhase.MoveSelection;
        _moveStart = local;
        _moveStartSelection = _selection;
        if (!fromHid)
            captureMouse = true;
    }

    public void OnPointerMove(Point cur)
    {
        switch (_phase)
        {
            case SnippingPhase.Dragging:
                // Ignores jitter until the pointer leaves a 4 DIP box on both axes; e.g. start
                // (10,10) and cur (13,12) returns without drawing.
                if (Math.Abs(cur.X - _start.X) < SnippingSelectionGeometry.MinDragPixels
                    && Math.Abs(cur.Y - _start.Y) < SnippingSelectionGeometry.MinDragPixels)
                    return;
                _visuals.EnsureSplitShadeMode();
                _visuals.UpdateShadeRects(_start, cur);
                break;

            case SnippingPhase.MoveSelection:
            {
                // The offset is measured from the press point against the rectangle as it was at
                // press time, and the size is kept.
                var dx = cur.X - _moveStart.X;
                var dy = cur.Y - _moveStart.Y;
                _selection = new Rect(
                    _moveStartSelection.X + dx,
                    _moveStartSelection.Y + dy,
                    _moveStartSelection.Width,
                    _moveStartSelection.Height);
                _visuals.ApplySelectionVisuals(_selection, _phase, true);
                break;
            }

            case SnippingPhase.ResizeSelection:
            {
                var r = SnippingSelectionGeometry.RectFromCornerDrag(_resizeAnchor, cur, _resizeCorner);
                // Width and height are clamped to at least 4 DIP, so dragging a handle onto the
                // anchor never yields a zero-sized rectangle.
                _selection = new Rect(r.X, r.Y, Math.Max(4, r.Width), Math.Max(4, r.Height));
                _visuals.ApplySelectionVisuals(_selection, _phase, true);
                break;
            }
        }
    }

    public void OnPointerUp(Point end)
    {
        if (_phase == SnippingPhase.Dragging)
        {
            var x = Math.Min(_start.X, end.X);
            var y = Math.Min(_start.Y, end.Y);
            var w = Math.Abs(end.X - _start.X);
            var h = Math.Abs(end.Y - _start.Y);
            // A release with either side under 4 DIP counts as a tap. With no selection, it
            // cancels, or in TapWithoutCapture mode raises only the tap event. If Selection is
            // non-empty, it is shown as confirmed instead.
            if (w < SnippingSelectionGeometry.MinDragPixels || h < SnippingSelectionGeometry.MinDragPixels)
            {
                if (_selection.IsEmpty)
                {
                    if (_tinyDragEmptyBehavior == SnippingTinyDragEmptyBehavior.TapWithoutCapture)
                    {
                        TapWithoutCaptureRequested?.Invoke();
                        return;
                    }
                    CancelRequested?.Invoke();
                }
                else
                    ShowConfirmed();
                return;
            }

            // Normalizes the rectangle so a drag in any direction gives a positive size; e.g.
            // start (100,50) and end (40,80) give x 40, y 50, w 60, h 30.
            _selection = new Rect(x, y, w, h);
            ShowConfirmed();
            return;
        }

        // Ending a move or resize re-lays out the menu if it is visible, without raising
        // EnterConfirmed again.
        if (_phase is SnippingPhase.MoveSelection or SnippingPhase.ResizeSelection)
        {
            _phase = SnippingPhase.Confirmed;
            _visuals.ApplySelectionVisuals(_selection, _phase, true);
        }
    }

    /// <summary>
    /// EnterConfirmed is raised last, after the frame, handles and menu are laid out.
    /// </summary>
    public void ShowConfirmed()
    {
        _phase = SnippingPhase.Confirmed;
        _visuals.ForceSplitShadeMode(true);
        _visuals.ApplySelectionVisuals(_selection, _phase, false);
        _visuals.ShowActionMenu(_selection);
        EnterConfirmed?.Invoke();
    }

    public bool IsPointInMovableSelection(Point local)
        => _phase == SnippingPhase.Confirmed
           && SnippingSelectionGeometry.IsPointInSelectionBody(_selection, local);

    /// <summary>
    /// Returns to Idle under the full-screen dim but keeps Selection; ResetAll also empties it.
    /// </summary>
    public void ResetDragVisualsOnly()
    {
        _phase = SnippingPhase.Idle;
        _visuals.ResetToFullDim();
    }

    public void ResetAll()
    {
        ResetDragVisualsOnly();
        _selection = Rect.Empty;
    }
}
