/*
 * Maps a window point and its pointer source to a PointerIntent. It asks ToolbarInputHitResolver
 * which surface is hit and, over the ink canvas, whether the Bloom overlay's core or a petal lies
 * there. It keeps no state. Promoted mouse events over bare ink give None, and when petals are
 * pointer-suppressed only a real mouse can reach them.
 */
using System.Windows;
using CalmeFen.Toolbar;

namespace CalmeFen.Toolbar.Pointer;

/// <summary>
/// 將指標事件依落點與來源純函式分類為 <see cref="PointerIntent"/>；不持狀態。
/// </summary>
internal static class IntentClassifier
{
    /// <summary>
    /// 純分類，組合既有的 <see cref="ToolbarInputHitResolver"/> 命中結果。
    /// Bloom 浮層可覆蓋畫布；落在 <see cref="ToolbarInputSurface.InkCanvas"/> 時浮層核心／花瓣優先。
    /// </summary>
    /// <remarks>
    /// <para>分類優先序：</para>
    /// <list type="number">
    ///   <item><description>開啟中的工具彈出面板 → Flyout</description></item>
    ///   <item><description>Ink surface 上的浮層核心／花瓣（Bloom）</description></item>
    ///   <item><description>PromotedMouse + Ink → None</description></item>
    ///   <item><description>其他 surface 依類型對應；其餘 → None</description></item>
    /// </list>
    /// </remarks>
    public static PointerIntent Classify(
        Point posInWindow,
        PointerSource source,
        ToolbarInputHitResolver? resolver,
        ToolbarBloomOverlay? bloom)
    {
        // Without a resolver no hit test is possible, so nothing claims the pointer.
        if (resolver == null) return PointerIntent.None;

        // 第一優先：開啟中的工具彈出面板。
        if (resolver.IsPointInOpenToolFlyout(posInWindow))
            return PointerIntent.Flyout;

        // 第二優先：依 surface 分類。
        var surface = resolver.Resolve(posInWindow);

        // Bloom is checked before ink here because the overlay can cover the canvas.
        if (surface == ToolbarInputSurface.InkCanvas)
        {
            if (TryClassifyBloomIntentWhenSurfaceIsInk(resolver, bloom, posInWindow, source,
                    out var bloomIntent))
                return bloomIntent;

            // 畫布上由觸控／數位板合成的滑鼠事件不視為書寫。
            if (source == PointerSource.PromotedMouse)
                return PointerIntent.None;
            // Any source other than PromotedMouse that misses the overlay writes ink.
            return PointerIntent.Ink;
        }
        if (surface == ToolbarInputSurface.BloomToolbar)
        {
            // The core check comes before the suppression check, so the core stays tappable by
            // touch and pen even while petals are suppressed.
            if (bloom?.IsPointOnCoreInWindow(posInWindow) == true)
                return PointerIntent.CoreTap;

            // 花瓣停用指標時，只有真實滑鼠仍可命中花瓣。
            if (bloom?.ArePetalsPointerSuppressed == true && source != PointerSource.RealMouse)
                return PointerIntent.None;

            // On this surface a hit on a core toolbar button still returns PetalClick; only the
            // ink path remaps it to CoreTap.
            if (TryClassifyPetalClick(resolver, posInWindow, source))
                return PointerIntent.PetalClick;
            return PointerIntent.None;
        }
        if (surface == ToolbarInputSurface.BottomToolbar)
        {
            // 命中經典或浮動工具列按鈕才視為工具列點擊。
            if (resolver.HitClassicToolbarButton(posInWindow) != null
                || resolver.HitFloatingToolbarButton(posInWindow) != null)
                return PointerIntent.ClassicToolbarClick;
            return PointerIntent.None;
        }
        // Returns Flyout even though IsPointInOpenToolFlyout was false above.
        if (surface == ToolbarInputSurface.ToolFlyout) return PointerIntent.Flyout;
        if (surface == ToolbarInputSurface.RulerChrome) return PointerIntent.RulerChrome;
        if (surface == ToolbarInputSurface.FloatingIconEllipse) return PointerIntent.IconEllipseGesture;
        return PointerIntent.None;
    }

    /// <summary>
    /// Ink 命中時先檢查是否落在 Bloom 浮層的核心或花瓣上。
    /// </summary>
    private static bool TryClassifyBloomIntentWhenSurfaceIsInk(
        ToolbarInputHitResolver resolver,
        ToolbarBloomOverlay? bloom,
        Point posInWindow,
        PointerSource source,
        out PointerIntent intent)
    {
        // Set first so that every false return leaves the intent as None.
        intent = PointerIntent.None;

        // 浮層核心優先於花瓣。
        if (bloom?.IsPointOnCoreInWindow(posInWindow) == true)
        {
            intent = PointerIntent.CoreTap;
            return true;
        }

        // When petals are suppressed, a non-real-mouse source falls back to the caller's ink or
        // None handling.
        if (bloom?.ArePetalsPointerSuppressed == true && source != PointerSource.RealMouse)
            return false;

        if (!TryClassifyPetalClick(resolver, posInWindow, source, out var petalButton))
            return false;

        // A petal hit that is a core toolbar button counts as a core tap.
        if (bloom != null && bloom.IsCoreToolbarButton(petalButton))
            intent = PointerIntent.CoreTap;
        else
            intent = PointerIntent.PetalClick;
        return true;
    }

    private static bool TryClassifyPetalClick(
        ToolbarInputHitResolver resolver,
        Point posInWindow,
        PointerSource source)
    {
        return TryClassifyPetalClick(resolver, posInWindow, source, out _);
    }

    private static bool TryClassifyPetalClick(
        ToolbarInputHitResolver resolver,
        Point posInWindow,
        PointerSource source,
        out System.Windows.Controls.Button button)
    {
        var realMouse = source == PointerSource.RealMouse;
        // The realMouse flag goes to the resolver, which may apply different hit rules depending
        // on the source.
        button = resolver.HitBloomButtonForPetalDispatch(posInWindow, realMouse);
        return button != null;
    }
}
