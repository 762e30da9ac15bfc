using System.Windows;
using System.Windows.Ink;
using CalmeFen.Ink;

namespace CalmeFen;

/// <summary>
/// Board (HID) ink in desktop mode: the stroke adapter and wet-ink plug-in over the annotation
/// layer, made on first use, the way the meeting window makes its own.
/// </summary>
public partial class FloatingIconWindow
{
    InkCanvasStrokeAdapter? _hidAdapter;
    XsWetInkStylusPlugIn? _hidWetPlugIn;
    FloatingLineVisualHost? _wetPreviewHost;
    InkPreviewDispatcherManager? _wetPreviewDispatcher;

    /// <summary>True while the window is shown and its board ink is set up.</summary>
    public bool IsHidInkReady => IsVisible && EnsureHidInk();

    public InkCanvasStrokeAdapter? HidInkAdapter => EnsureHidInk() ? _hidAdapter : null;

    public XsWetInkStylusPlugIn? HidWetInkPlugIn => EnsureHidInk() ? _hidWetPlugIn : null;

    bool EnsureHidInk()
    {
        if (_hidAdapter != null)
            return true;
        try
        {
            _hidAdapter = new InkCanvasStrokeAdapter(_canvas, _ => { }, _ => { });
            _hidAdapter.IsPenMode = true;
            _hidAdapter.IgnoreRealMouseInk = true;
            _hidAdapter.AcceptSystemTouch = false;
            _hidAdapter.SetLargeTouchEraserThreshold(_mainScreenEraserThreshold);
            _hidAdapter.ApplyPen(_penWidth, _penColor);
            _hidAdapter.SetEraserRadius(_eraserRadius);
            _hidAdapter.EraserPreviewChanged += (_, info) => ShowHidEraserPreview(info);
            _hidAdapter.EraserPreviewEnded += (_, _) => HideHidEraserPreview();
            OnModeChanged();

            InkCanvasBuiltInDynamicInkSuppressor.TryStop(_canvas);
            _wetPreviewHost = new FloatingLineVisualHost();
            _wetPreviewDispatcher = new InkPreviewDispatcherManager();
            _wetPreviewHost.SetFrozenDrawingAttributes(_canvas.DefaultDrawingAttributes);
            _wetPreviewHost.AttachToInkPresenter(_canvas);
            _wetPreviewHost.AttachInkThread(_wetPreviewDispatcher, Dispatcher);
            var adapter = _hidAdapter;
            _hidWetPlugIn = new XsWetInkStylusPlugIn(
                _wetPreviewHost,
                _wetPreviewDispatcher,
                new InkCanvasStrokeCommitTarget(_canvas),
                () => adapter.IsEraserContactActive || adapter.ToolEraserMode
                    ? WetInkPresentationMode.None
                    : WetInkPresentationMode.PenStroke);
            adapter.RequestAbortTransientWetInk = () => _hidWetPlugIn?.AbortTransientWetStrokes();
            adapter.HasActiveWetInkDrawing = excludeStylusId =>
                excludeStylusId is { } id
                    ? _hidWetPlugIn?.HasActiveWetStrokesOtherThan(id) == true
                    : _hidWetPlugIn?.HasActiveWetStrokes == true;
            InkCanvasBuiltInDynamicInkSuppressor.AddStylusPlugIn(_canvas, _hidWetPlugIn);
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("FloatingIconWindow: board ink setup", ex);
            return false;
        }
    }

    /// <summary>Board contacts follow the bar's tool: the eraser erases, any other tool draws.</summary>
    partial void OnModeChanged()
    {
        if (_hidAdapter == null)
            return;
        _hidAdapter.ToolEraserMode = _mode == DesktopAnnotation.FloatingDesktopMode.Eraser;
        _hidAdapter.ApplyPen(_penWidth, _penColor);
        _hidAdapter.SetEraserRadius(_eraserRadius);
        _hidAdapter.SetLargeTouchEraserThreshold(_mainScreenEraserThreshold);
        _wetPreviewHost?.SetFrozenDrawingAttributes(_canvas.DefaultDrawingAttributes);
    }
}
