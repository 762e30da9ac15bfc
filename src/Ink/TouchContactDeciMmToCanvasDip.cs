using System.Windows;
using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>
/// Helpers to convert touch diameter between WM_MSGPACK <b>raw</b> units (deci-mm) and WPF <b>canvas DIP</b> lengths.
/// InkCanvas width/height use DIP; do not feed raw 0.1 mm units directly into stroke dimensions.
/// </summary>
public static class TouchContactDeciMmToCanvasDip
{
    /// <summary>
    /// A span in mm divided by this gives raw units: 1200 mm is 12000 raw.
    /// </summary>
    public const double MillimetersPerRawUnit = 0.1;

    /// <summary>Minimum UTF-16 length of <c>TabletDevice.Name</c> / product string for substring matching.</summary>
    public const int MinProductNameLengthForTabletMatch = 2;

    /// <summary>
    /// 96 / 25.4 DIP per mm, so 50 raw (5 mm) is about 18.9 DIP.
    /// </summary>
    private const double NominalDipPerMillimeter = 3.7795275590551185;

    /// <summary>
    /// Sums split screen physical widths (mm) into one contiguous width using max height across splits.
    /// Only for merged multi-board virtual canvas geometry; touch mapping uses a single split's size.
    /// </summary>
    public static (int WidthMm, int HeightMm) AggregateBoardMmFromSplitSizes(IReadOnlyDictionary<int, (int WidthMm, int HeightMm)>? perDeviceMm)
    {
        // (0, 0) means unknown to the converters below, because they treat a non-positive span as
        // absent.
        if (perDeviceMm == null || perDeviceMm.Count == 0)
            return (0, 0);

        var sumW = 0;
        var maxH = 0;
        var valid = 0;
        foreach (var (_, (w, h)) in perDeviceMm)
        {
            // Entries with a non-positive side are skipped. {(1000, 600), (1000, 650)} gives
            // (2000, 650).
            if (w <= 0 || h <= 0) continue;
            sumW += w;
            maxH = Math.Max(maxH, h);
            valid++;
        }

        return valid == 0 ? (0, 0) : (sumW, maxH);
    }

    /// <summary>
    /// When the driver reports a <b>specific</b> touch <c>dev=N</c>, that index is <b>not</b> always the same order as
    /// <c>Screen.AllScreens</c> (e.g. three boards but AllScreens shows two plus a 4K indicator).
    /// Match <b>TabletDevice.Name</b> to the configured product string and return that split's physical size.
    /// </summary>
    public static bool TryResolveBoardMmFromTabletAndProductNames(
        int tabletDeviceId,
        IReadOnlyDictionary<int, (int WidthMm, int HeightMm)>? sizeMmByDeviceIndex,
        IReadOnlyDictionary<int, string>? productNameByDeviceIndex,
        out int widthMm,
        out int heightMm)
    {
        widthMm = heightMm = 0;
        // With -1 or no maps, it returns false and both outputs are 0.
        if (tabletDeviceId == -1 || sizeMmByDeviceIndex == null
            || productNameByDeviceIndex == null || sizeMmByDeviceIndex.Count == 0)
            return false;

        string? tabletName = null;
        // Only a touch-type device with exactly this id counts; the first one found supplies the
        // name.
        foreach (TabletDevice td in Tablet.TabletDevices)
        {
            if (td.Type != TabletDeviceType.Touch || td.Id != tabletDeviceId)
                continue;
            tabletName = td.Name;
            break;
        }

        if (string.IsNullOrWhiteSpace(tabletName))
            return false;

        var matchedIndex = -1;
        foreach (var (deviceIndex, productValue) in productNameByDeviceIndex)
        {
            var product = productValue?.Trim() ?? string.Empty;
            if (product.Length < MinProductNameLengthForTabletMatch)
                continue;
            if (!TabletTouchNameMatchesProductName(tabletName, product))
                continue;
            // A product that matches but has no usable size is skipped and does not count toward
            // ambiguity.
            if (!sizeMmByDeviceIndex.TryGetValue(deviceIndex, out var mm))
                continue;
            if (mm.WidthMm <= 0 || mm.HeightMm <= 0)
                continue;
            // A second usable match makes the result ambiguous, so it reports false with zeroed
            // outputs instead of picking one.
            if (matchedIndex >= 0)
            {
                widthMm = heightMm = 0;
                return false;
            }

            matchedIndex = deviceIndex;
            widthMm = mm.WidthMm;
            heightMm = mm.HeightMm;
        }

        return matchedIndex >= 0;
    }

    /// <summary>
    /// Whether the current touch tablet name matches a configured display product name (screen <c>DevName</c>
    /// or MAC portable <c>ProductName</c>). Used for dual-pen hardware objectId gating.
    /// </summary>
    public static bool MatchesConnectedProductName(
        int tabletDeviceId,
        IReadOnlyCollection<string>? productNames)
    {
        // With -1, it returns false without enumerating tablets.
        if (tabletDeviceId == -1)
            return false;

        return MatchesConnectedProductName(TryGetTabletDeviceName(tabletDeviceId), productNames);
    }

    /// <inheritdoc cref="MatchesConnectedProductName(int, IReadOnlyCollection{string}?)"/>
    public static bool MatchesConnectedProductName(
        string? tabletName,
        IReadOnlyCollection<string>? productNames)
    {
        if (string.IsNullOrWhiteSpace(tabletName) || productNames is not { Count: > 0 })
            return false;

        foreach (var productValue in productNames)
        {
            var product = productValue?.Trim() ?? string.Empty;
            // Names shorter than two characters are skipped, because the substring test would let
            // one character match almost any tablet name.
            if (product.Length < MinProductNameLengthForTabletMatch)
                continue;
            if (!TabletTouchNameMatchesProductName(tabletName, product))
                continue;
            return true;
        }

        return false;
    }

    private static string? TryGetTabletDeviceName(int tabletDeviceId)
    {
        // Any failure while enumerating tablets gives null, and so no match. Unlike
        // TryResolveBoardMmFromTabletAndProductNames, any device type with this id counts here.
        try
        {
            foreach (TabletDevice td in Tablet.TabletDevices)
            {
                if (td.Id == tabletDeviceId)
                    return td.Name;
            }
        }
        catch
        {
        }

        return null;
    }

    private static bool TabletTouchNameMatchesProductName(string tabletName, string productName)
    {
        var t = tabletName.Trim();
        var p = productName.Trim();
        if (p.Length == 0)
            return false;
        // Case-insensitive containment in either direction, so a short tablet name inside a longer
        // product string also matches.
        return t.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0
               || p.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static double BoardSpanRawFromWidthMm(int widthMm)
    {
        // A non-positive span returns 0, which marks the board size as unknown.
        if (widthMm <= 0)
            return 0;
        return widthMm / MillimetersPerRawUnit;
    }

    public static double BoardSpanRawFromHeightMm(int heightMm)
    {
        if (heightMm <= 0)
            return 0;
        return heightMm / MillimetersPerRawUnit;
    }

    /// <summary>
    /// Maps a raw contact rectangle (deci-mm) to canvas DIP: width scales by the board width, height by the board height
    /// (both from <paramref name="boardPhysicalMm"/>, in mm). Falls back to a nominal DIP-per-mm when the board size or
    /// canvas map is unknown.
    /// </summary>
    public static void RectRawDeciMmToDip(
        double rawW,
        double rawH,
        FrameworkElement? canvas,
        in TouchBoardPhysicalMmQuery query,
        Func<TouchBoardPhysicalMmQuery, (int WidthMm, int HeightMm)>? boardPhysicalMm,
        out double dipW,
        out double dipH)
    {
        dipW = dipH = 0;
        // A non-positive raw side gives 0 × 0 instead of a 1 DIP minimum.
        if (rawW <= 0 || rawH <= 0)
            return;

        ResolveMapDipSize(canvas, query, out var cw, out var ch);
        var sizeMm = boardPhysicalMm?.Invoke(query) ?? default;
        var bw = BoardSpanRawFromWidthMm(sizeMm.WidthMm);
        var bh = BoardSpanRawFromHeightMm(sizeMm.HeightMm);
        // All four values are needed. If one is missing, both axes use the nominal DIP-per-mm
        // scale.
        if (bw > 0 && bh > 0 && cw > 0 && ch > 0)
        {
            // For example, a 1920 DIP canvas over a 1200 mm board (12000 raw) maps raw 80 to 12.8
            // DIP. The result is never below 1 DIP.
            dipW = Math.Max(rawW * cw / bw, 1);
            dipH = Math.Max(rawH * ch / bh, 1);
            return;
        }

        dipW = FallbackDipFromRaw(rawW);
        dipH = FallbackDipFromRaw(rawH);
    }

    private static void GetCanvasDipSize(FrameworkElement? canvas, out double cw, out double ch)
    {
        cw = ch = 0;
        if (canvas == null)
            return;
        cw = canvas.ActualWidth;
        ch = canvas.ActualHeight;
        // A NaN or non-positive size becomes 0, meaning unknown.
        if (cw <= 0 || double.IsNaN(cw)) cw = 0;
        if (ch <= 0 || double.IsNaN(ch)) ch = 0;
    }

    private static void ResolveMapDipSize(
        FrameworkElement? canvas,
        in TouchBoardPhysicalMmQuery query,
        out double cw,
        out double ch)
    {
        // The query's size is used only when both sides are valid; otherwise both sides come from
        // the canvas.
        cw = query.CanvasWidthDip;
        ch = query.CanvasHeightDip;
        if (cw > 0 && ch > 0 && !double.IsNaN(cw) && !double.IsNaN(ch))
            return;
        GetCanvasDipSize(canvas, out cw, out ch);
    }

    private static double FallbackDipFromRaw(double rawDeciMm) =>
        Math.Max(rawDeciMm * MillimetersPerRawUnit * NominalDipPerMillimeter, 1);

    /// <summary>
    /// <para>One-dimensional extent in <b>canvas DIP</b> (e.g. eraser diameter): scales by board width in mm, else by board height.</para>
    /// <para>If neither board span nor the effective canvas map is usable, falls back to
    /// <c>raw × 0.1 × 96/25.4</c> (rough screen DIP per mm).</para>
    /// </summary>
    public static double ExtentRawDeciMmToDip(
        double rawDeciMm,
        FrameworkElement? canvas,
        in TouchBoardPhysicalMmQuery query,
        Func<TouchBoardPhysicalMmQuery, (int WidthMm, int HeightMm)>? boardPhysicalMm)
    {
        if (rawDeciMm <= 0)
            return 0;

        ResolveMapDipSize(canvas, query, out var cw, out var ch);
        var sizeMm = boardPhysicalMm?.Invoke(query) ?? default;
        var boardW = BoardSpanRawFromWidthMm(sizeMm.WidthMm);
        var boardH = BoardSpanRawFromHeightMm(sizeMm.HeightMm);

        // The width ratio is preferred. The height ratio is used only when the board width or
        // canvas width is unknown.
        if (boardW > 0 && cw > 0)
            return Math.Max(rawDeciMm * cw / boardW, 1);
        if (boardH > 0 && ch > 0)
            return Math.Max(rawDeciMm * ch / boardH, 1);
        return FallbackDipFromRaw(rawDeciMm);
    }

    /// <summary>Circle eraser: physical diameter dominated by the longer contact axis.</summary>
    public static double CircleDiameterRawDeciMmToDip(
        double rawW,
        double rawH,
        FrameworkElement? canvas,
        in TouchBoardPhysicalMmQuery query,
        Func<TouchBoardPhysicalMmQuery, (int WidthMm, int HeightMm)>? boardPhysicalMm)
    {
        // If both sides are ≤ 0, the extent method returns 0.
        var max = Math.Max(rawW, rawH);
        return ExtentRawDeciMmToDip(max, canvas, query, boardPhysicalMm);
    }
}
