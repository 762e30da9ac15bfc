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
    /// <summary>True while the window is shown and its board ink is set up.</summary>
    public bool IsHidInkReady => IsVisible && EnsureHidInk();

    public InkCanvasStrokeAdapter? HidInkAdapter => EnsureHidInk() ? _hidInk.Adapter : null;

    public XsWetInkStylusPlugIn? HidWetInkPlugIn => EnsureHidInk() ? _hidInk.WetPlugIn : null;

    bool EnsureHidInk() => _hidInk.Ensure("FloatingIconWindow", adapter =>
    {
        adapter.SetLargeTouchEraserThreshold(_mainScreenEraserThreshold);
        adapter.ApplyPen(_penWidth, _penColor);
        adapter.SetEraserRadius(_eraserRadius);
        OnModeChanged();
    });

    /// <summary>Board contacts follow the bar's tool: the eraser erases, any other tool draws.</summary>
    partial void OnModeChanged()
    {
        if (_hidInk.Adapter is not { } adapter)
            return;
        adapter.ToolEraserMode = _mode == DesktopAnnotation.FloatingDesktopMode.Eraser;
        adapter.ApplyPen(_penWidth, _penColor);
        adapter.SetEraserRadius(_eraserRadius);
        adapter.SetLargeTouchEraserThreshold(_mainScreenEraserThreshold);
        _hidInk.SyncPreviewPen();
    }
}
