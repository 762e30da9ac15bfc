/*
 * Draws the magnified lens, a Rectangle on the overlay canvas placed exactly over the selection.
 * Its fill is an ImageBrush whose Viewbox is the central part of the selection, 1/LensZoom of its
 * width and height, converted from DIPs into screenshot pixels and stretched to fill the whole
 * selection. Shading, frame and action menu are delegated to the shared SnippingShadeVisuals;
 * ApplySelection and ShowConfirmed update the shade first and then the lens. Once
 * ReleaseCapturedBitmap has run, every later ApplyLens collapses the lens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.Snipping;

namespace CalmeFen.Magnifier;

/// <summary>放大镜透镜层：复用遮罩定位，叠加放大后的截屏画面。</summary>
internal sealed class MagnifierLensVisuals
{
    /// <summary>
    /// Magnification factor: the selection shows a source region of half its width and height.
    /// </summary>
    private const double LensZoom = 2.0;

    private readonly SnippingShadeVisuals _shade;
    private readonly Rectangle _lensFill;
    private ImageSource? _source;
    /// <summary>
    /// Per-axis factors that turn canvas DIP coordinates into pixel coordinates within the
    /// screenshot.
    /// </summary>
    private readonly double _dipToPixelX;
    private readonly double _dipToPixelY;

    public MagnifierLensVisuals(
        SnippingShadeVisuals shade,
        Rectangle lensFill,
        ImageSource source,
        double dipToPixelX,
        double dipToPixelY)
    {
        _shade = shade;
        _lensFill = lensFill;
        _source = source;
        _dipToPixelX = dipToPixelX;
        _dipToPixelY = dipToPixelY;
    }

    public SnippingShadeVisuals Shade => _shade;

    public void ApplyLens(Rect selection)
    {
        var source = _source;
        // An empty selection or one under 1 DIP on either side hides the lens, and so does a
        // released source.
        if (source == null || selection.IsEmpty || selection.Width < 1 || selection.Height < 1)
        {
            _lensFill.Visibility = Visibility.Collapsed;
            return;
        }

        _lensFill.Visibility = Visibility.Visible;
        Canvas.SetLeft(_lensFill, selection.Left);
        Canvas.SetTop(_lensFill, selection.Top);
        _lensFill.Width = selection.Width;
        _lensFill.Height = selection.Height;

        // Example: selection (100,100,200,200) gives Rw=Rh=100 and Rx=Ry=150, so source region
        // 150..250 is shown across 100..300; at scale 1.5 the Viewbox becomes (225,225,150,150).
        double Rw = selection.Width / LensZoom;
        double Rh = selection.Height / LensZoom;
        double Rx = selection.Left + (selection.Width - Rw) * 0.5;
        double Ry = selection.Top + (selection.Height - Rh) * 0.5;

        double pxL = Rx * _dipToPixelX;
        double pyL = Ry * _dipToPixelY;
        double pxw = Rw * _dipToPixelX;
        double pyh = Rh * _dipToPixelY;

        // Math.Max keeps the Viewbox at least 1 pixel wide and tall when the scaled region is
        // tiny.
        var brush = new ImageBrush(source)
        {
            Viewbox = new Rect(pxL, pyL, Math.Max(1, pxw), Math.Max(1, pyh)),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };
        // Frozen because a new brush is built on each call and never changed afterwards.
        brush.Freeze();
        _lensFill.Fill = brush;
    }

    public void ApplySelection(Rect selection, SnippingPhase phase, bool layoutMenuIfVisible)
    {
        _shade.ApplySelectionVisuals(selection, phase, layoutMenuIfVisible);
        ApplyLens(selection);
    }

    public void ShowConfirmed(Rect selection)
    {
        _shade.ShowActionMenu(selection);
        ApplyLens(selection);
    }

    public void ReleaseCapturedBitmap()
    {
        _lensFill.Fill = null;
        _source = null;
    }
}
