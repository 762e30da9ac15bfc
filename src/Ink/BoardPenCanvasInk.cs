using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Ink;

/// <summary>
/// Board (HID) pen ink over a desktop annotation canvas: the stroke adapter and its wet-ink plug-in,
/// made on first use, their teardown, and the board eraser preview (a circle or a rotated rectangle)
/// on a layer above the canvas. The desktop-mode window and the meeting's desktop overlay each hold one.
/// </summary>
internal sealed class BoardPenCanvasInk
{
    readonly XsInkCanvas _canvas;
    readonly Func<double> _eraserRadius;
    readonly Ellipse _eraserCircle = new() { Visibility = Visibility.Collapsed };
    readonly Rectangle _eraserRect = new() { Visibility = Visibility.Collapsed };
    readonly RotateTransform _eraserRectRotate = new();
    FloatingLineVisualHost? _wetPreviewHost;
    InkPreviewDispatcherManager? _wetPreviewDispatcher;

    public InkCanvasStrokeAdapter? Adapter { get; private set; }
    public XsWetInkStylusPlugIn? WetPlugIn { get; private set; }

    /// <param name="eraserRadius">The radius of the eraser circle when a contact gives none.</param>
    public BoardPenCanvasInk(XsInkCanvas canvas, Panel previewLayer, Func<double> eraserRadius)
    {
        _canvas = canvas;
        _eraserRadius = eraserRadius;
        InkEraserRectPreviewChrome.ApplyHidContourChrome(_eraserCircle);
        InkEraserRectPreviewChrome.ApplyHidContourChrome(_eraserRect);
        _eraserRect.RenderTransform = _eraserRectRotate;
        _eraserRect.RenderTransformOrigin = new Point(0.5, 0.5);
        previewLayer.Children.Add(_eraserCircle);
        previewLayer.Children.Add(_eraserRect);
    }

    /// <summary>Makes the adapter (board pen only) and the wet ink once; <paramref name="configure"/> sets its pen and eraser.</summary>
    public bool Ensure(string owner, Action<InkCanvasStrokeAdapter> configure)
    {
        if (Adapter != null)
            return true;
        try
        {
            var adapter = Adapter = new InkCanvasStrokeAdapter(_canvas, _ => { }, _ => { });
            adapter.IsPenMode = true;
            adapter.IgnoreRealMouseInk = true;
            adapter.AcceptSystemTouch = false;
            configure(adapter);
            adapter.EraserPreviewChanged += (_, info) => ShowEraserPreview(info);
            adapter.EraserPreviewEnded += (_, _) => HideEraserPreview();

            InkCanvasBuiltInDynamicInkSuppressor.TryStop(_canvas);
            _wetPreviewHost = new FloatingLineVisualHost();
            _wetPreviewDispatcher = new InkPreviewDispatcherManager();
            _wetPreviewHost.SetFrozenDrawingAttributes(_canvas.DefaultDrawingAttributes);
            _wetPreviewHost.AttachToInkPresenter(_canvas);
            _wetPreviewHost.AttachInkThread(_wetPreviewDispatcher, _canvas.Dispatcher);
            WetPlugIn = new XsWetInkStylusPlugIn(
                _wetPreviewHost,
                _wetPreviewDispatcher,
                new InkCanvasStrokeCommitTarget(_canvas),
                () => adapter.IsEraserContactActive || adapter.ToolEraserMode
                    ? WetInkPresentationMode.None
                    : WetInkPresentationMode.PenStroke);
            adapter.RequestAbortTransientWetInk = () => WetPlugIn?.AbortTransientWetStrokes();
            adapter.HasActiveWetInkDrawing = excludeStylusId =>
                excludeStylusId is { } id
                    ? WetPlugIn?.HasActiveWetStrokesOtherThan(id) == true
                    : WetPlugIn?.HasActiveWetStrokes == true;
            InkCanvasBuiltInDynamicInkSuppressor.AddStylusPlugIn(_canvas, WetPlugIn);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(owner + ": board ink setup", ex);
            return false;
        }
    }

    /// <summary>The wet-ink preview takes the canvas's current pen.</summary>
    public void SyncPreviewPen() => _wetPreviewHost?.SetFrozenDrawingAttributes(_canvas.DefaultDrawingAttributes);

    public void Teardown()
    {
        HideEraserPreview();
        if (WetPlugIn != null)
        {
            try { InkCanvasBuiltInDynamicInkSuppressor.RemoveStylusPlugIn(_canvas, WetPlugIn); } catch { }
            WetPlugIn = null;
        }
        if (_wetPreviewHost != null && _wetPreviewDispatcher != null)
        {
            try { _wetPreviewHost.Shutdown(_wetPreviewDispatcher); } catch { }
            try { _wetPreviewDispatcher.Dispose(); } catch { }
        }
        _wetPreviewHost = null;
        _wetPreviewDispatcher = null;
        try { Adapter?.Dispose(); } catch { }
        Adapter = null;
    }

    /// <summary>Shows where board eraser contacts erase: a rotated rectangle or a circle.</summary>
    public void ShowEraserPreview(InkEraserPreviewInfo info)
    {
        if (info.IsRectangle)
        {
            _eraserCircle.Visibility = Visibility.Collapsed;
            _eraserRect.Visibility = Visibility.Visible;
            InkEraserRectPreviewChrome.SetSizeIfChanged(_eraserRect, info.RectangleWidth, info.RectangleHeight);
            InkEraserRectPreviewChrome.ApplyCornerRadius(_eraserRect, info.RectangleWidth, info.RectangleHeight);
            InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(_eraserRect,
                info.CenterInk.X - info.RectangleWidth * 0.5, info.CenterInk.Y - info.RectangleHeight * 0.5);
            InkEraserRectPreviewChrome.SetRotateAngleIfChanged(_eraserRectRotate, info.RotationDegrees);
            return;
        }
        _eraserRect.Visibility = Visibility.Collapsed;
        _eraserCircle.Visibility = Visibility.Visible;
        double radius = info.IsContactSizedCircle ? info.ContactCircleDiameter * 0.5 : _eraserRadius();
        InkEraserRectPreviewChrome.SetSizeIfChanged(_eraserCircle, radius * 2, radius * 2);
        InkEraserRectPreviewChrome.SetCanvasPositionIfChanged(_eraserCircle, info.CenterInk.X - radius, info.CenterInk.Y - radius);
    }

    public void HideEraserPreview()
    {
        _eraserCircle.Visibility = Visibility.Collapsed;
        _eraserRect.Visibility = Visibility.Collapsed;
    }
}
