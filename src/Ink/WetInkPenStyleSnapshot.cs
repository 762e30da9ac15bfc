using System.Collections.Generic;
using System.Windows.Ink;
using System.Windows.Media;

namespace CalmeFen.Ink;

/// <summary>
/// Immutable pen settings handed from the UI thread to the wet-ink plug-in, which reads them on
/// the stylus thread through a volatile field: the template attributes, the small and large pen
/// of the dual-pen mode, the finger pen-flyout tools and the connected touch product names.
/// </summary>
public sealed class WetInkPenStyleSnapshot
{
    public WetInkPenStyleSnapshot(
        DrawingAttributes template,
        double? contactDiameterThreshold,
        float smallPenWidthDip,
        Color smallPenColor,
        float largePenWidthDip,
        Color largePenColor,
        bool enableDualPenByContact,
        bool fingerUsesLargePen,
        bool suppressWetInkStrokeForFingerPenFlyoutErase,
        bool suppressWetInkStrokeForFingerPenFlyoutSelect,
        bool suppressWetInkStrokeForFingerPenFlyoutPage,
        bool localInkIsHighlighter,
        DrawingAttributes? highlighterTemplate,
        IReadOnlyCollection<string>? connectedTouchProductNames)
    {
        // Clones are frozen copies of the caller's attributes, so later UI edits never reach the
        // stylus thread.
        TemplateClone = template.Clone();
        ContactDiameterThreshold = contactDiameterThreshold;
        SmallPenWidthDip = smallPenWidthDip;
        SmallPenColor = smallPenColor;
        LargePenWidthDip = largePenWidthDip;
        LargePenColor = largePenColor;
        EnableDualPenByContact = enableDualPenByContact;
        FingerUsesLargePen = fingerUsesLargePen;
        SuppressWetInkStrokeForFingerPenFlyoutErase = suppressWetInkStrokeForFingerPenFlyoutErase;
        SuppressWetInkStrokeForFingerPenFlyoutSelect = suppressWetInkStrokeForFingerPenFlyoutSelect;
        SuppressWetInkStrokeForFingerPenFlyoutPage = suppressWetInkStrokeForFingerPenFlyoutPage;
        LocalInkIsHighlighter = localInkIsHighlighter;
        HighlighterTemplate = highlighterTemplate?.Clone();
        ConnectedTouchProductNames = connectedTouchProductNames == null
            ? null
            : new List<string>(connectedTouchProductNames);
    }

    public DrawingAttributes TemplateClone { get; }
    public double? ContactDiameterThreshold { get; }
    public float SmallPenWidthDip { get; }
    public Color SmallPenColor { get; }
    public float LargePenWidthDip { get; }
    public Color LargePenColor { get; }
    public bool EnableDualPenByContact { get; }
    public bool FingerUsesLargePen { get; }
    public bool SuppressWetInkStrokeForFingerPenFlyoutErase { get; }
    public bool SuppressWetInkStrokeForFingerPenFlyoutSelect { get; }
    public bool SuppressWetInkStrokeForFingerPenFlyoutPage { get; }
    public bool LocalInkIsHighlighter { get; }
    public DrawingAttributes? HighlighterTemplate { get; }
    public IReadOnlyCollection<string>? ConnectedTouchProductNames { get; }
}
