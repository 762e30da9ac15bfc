using System.Collections.Generic;
using System.Windows.Media;

namespace CalmeFen;

/// <summary>
/// Outline data of the icons that <see cref="FluentIcon"/> draws, on its 20x20 canvas (filled,
/// even-odd). Names are those the XAML and code ask for; an unknown or empty name draws nothing.
/// </summary>
internal static class FluentIconData
{
    const string WifiDot = "M10,14.5 A1.75,1.75 0 1 1 10,18 A1.75,1.75 0 1 1 10,14.5 Z ";
    const string WifiArc1 = "M5.76,12.76 A6,6 0 0 1 14.24,12.76 L12.97,14.03 A4.2,4.2 0 0 0 7.03,14.03 Z ";
    const string WifiArc2 = "M2.93,9.93 A10,10 0 0 1 17.07,9.93 L15.8,11.2 A8.2,8.2 0 0 0 4.2,11.2 Z ";
    const string WifiArc3 = "M0.1,7.1 A14,14 0 0 1 19.9,7.1 L18.63,8.37 A12.2,12.2 0 0 0 1.37,8.37 Z ";
    const string Fullscreen = "M3,3 H8 V5 H5 V8 H3 Z M12,3 H17 V8 H15 V5 H12 Z M3,12 H5 V15 H8 V17 H3 Z M15,12 H17 V17 H12 V15 H15 Z";

    static readonly Dictionary<string, string> Paths = new()
    {
        ["dismiss"] = "M4.1,5.5 L5.5,4.1 10,8.6 14.5,4.1 15.9,5.5 11.4,10 15.9,14.5 14.5,15.9 10,11.4 5.5,15.9 4.1,14.5 8.6,10 Z",
        ["check"] = "M3,10.5 L4.4,9.1 8,12.7 15.6,5.1 17,6.5 8,15.5 Z",
        ["chevronRight"] = "M7,4 L8.4,2.6 15.8,10 8.4,17.4 7,16 13,10 Z",
        ["chevronDoubleRight"] = "M3.5,5 L4.9,3.6 11.3,10 4.9,16.4 3.5,15 8.5,10 Z M9.5,5 L10.9,3.6 17.3,10 10.9,16.4 9.5,15 14.5,10 Z",
        ["chevronDoubleLeft"] = "M16.5,5 L15.1,3.6 8.7,10 15.1,16.4 16.5,15 11.5,10 Z M10.5,5 L9.1,3.6 2.7,10 9.1,16.4 10.5,15 5.5,10 Z",
        ["fullscreen"] = Fullscreen,
        ["full_screen_maximize"] = Fullscreen,
        ["fullscreen_minimize"] = "M6,3 H8 V8 H3 V6 H6 Z M12,3 H14 V6 H17 V8 H12 Z M3,12 H8 V17 H6 V14 H3 Z M12,12 H17 V14 H14 V17 H12 Z",
        ["eye"] = "M10,4 C5,4 2,10 2,10 C2,10 5,16 10,16 C15,16 18,10 18,10 C18,10 15,4 10,4 Z M10,6 C13.2,6 15.3,9 15.9,10 C15.3,11 13.2,14 10,14 C6.8,14 4.7,11 4.1,10 C4.7,9 6.8,6 10,6 Z M10,7.5 A2.5,2.5 0 1 0 10,12.5 A2.5,2.5 0 1 0 10,7.5 Z",
        ["eye_off"] = "M10,4 C5,4 2,10 2,10 C2,10 5,16 10,16 C15,16 18,10 18,10 C18,10 15,4 10,4 Z M10,6 C13.2,6 15.3,9 15.9,10 C15.3,11 13.2,14 10,14 C6.8,14 4.7,11 4.1,10 C4.7,9 6.8,6 10,6 Z M3.4,2 L18,16.6 16.6,18 2,3.4 Z",
        ["document"] = "M5,2 H12 L16,6 V18 H5 Z M6.5,3.5 V16.5 H14.5 V7 H11 V3.5 Z",
        ["arrow_reset"] = "M10,3 A7,7 0 1 1 3,10 H5 A5,5 0 1 0 10,5 Z M10,0.5 V7.5 L5.5,4 Z",
        ["rotateClockwise"] = "M10,3 A7,7 0 1 0 17,10 H15 A5,5 0 1 1 10,5 Z M10,0.5 V7.5 L14.5,4 Z",
        ["sync"] = "M10,3 A7,7 0 0 1 16.5,7.5 H18.5 L15.5,11 12.5,7.5 H14.6 A5,5 0 0 0 5,10 H3 A7,7 0 0 1 10,3 Z M10,17 A7,7 0 0 1 3.5,12.5 H1.5 L4.5,9 7.5,12.5 H5.4 A5,5 0 0 0 15,10 H17 A7,7 0 0 1 10,17 Z",
        ["autofitWidth"] = "M2,4 H3.5 V16 H2 Z M16.5,4 H18 V16 H16.5 Z M5,10 L8,7 V9.25 H12 V7 L15,10 12,13 V10.75 H8 V13 Z",
        ["move"] = "M10,1 L13,4.5 H10.8 V9.2 H15.5 V7 L19,10 15.5,13 V10.8 H10.8 V15.5 H13 L10,19 7,15.5 H9.2 V10.8 H4.5 V13 L1,10 4.5,7 V9.2 H9.2 V4.5 H7 Z",
        ["zoomIn"] = "M8.5,2 A6.5,6.5 0 1 1 8.5,15 A6.5,6.5 0 1 1 8.5,2 Z M8.5,3.5 A5,5 0 1 0 8.5,13.5 A5,5 0 1 0 8.5,3.5 Z M7.75,5.5 H9.25 V7.75 H11.5 V9.25 H9.25 V11.5 H7.75 V9.25 H5.5 V7.75 H7.75 Z M12.6,13.7 L13.7,12.6 18.5,17.4 17.4,18.5 Z",
        ["delete"] = "M7,2 H13 V4 H17 V5.5 H3 V4 H7 Z M4.5,7 H15.5 L14.5,18 H5.5 Z M7.5,9 V16 H9 V9 Z M11,9 V16 H12.5 V9 Z",
        ["pen"] = "M14,2.5 L17.5,6 7,16.5 2.5,17.5 3.5,13 Z",
        ["eraser"] = "M12,2.5 L17.5,8 9.5,16 H17 V17.5 H6 L2.5,14 Z",
        ["select"] = "M4,2 L16,12 10.5,12.5 13.5,18 11.5,19 8.5,13.5 4,17 Z",
        ["desktop"] = "M2,3 H18 V14 H11 V16 H14 V17.5 H6 V16 H9 V14 H2 Z M3.5,4.5 V12.5 H16.5 V4.5 Z",
        ["undo"] = "M7,3 L2,7.5 7,12 V9 H12 A3.5,3.5 0 0 1 12,16 H8 V17.5 H12 A5,5 0 0 0 12,7.5 H7 Z",
        ["redo"] = "M13,3 L18,7.5 13,12 V9 H8 A3.5,3.5 0 0 0 8,16 H12 V17.5 H8 A5,5 0 0 1 8,7.5 H13 Z",
        ["ai"] = "M10,1 L12,8 19,10 12,12 10,19 8,12 1,10 8,8 Z",
        ["info"] = "M9,8 H11 V16 H9 Z M10,3.5 A1.3,1.3 0 1 1 10,6.1 A1.3,1.3 0 1 1 10,3.5 Z",
        ["warning"] = "M10,2 L19,18 H1 Z M9.2,7 H10.8 V12.5 H9.2 Z M9.2,14 H10.8 V15.6 H9.2 Z",
        ["lockClosed"] = "M5,9 H15 V18 H5 Z M7,9 V6.5 A3,3 0 0 1 13,6.5 V9 H11.5 V6.5 A1.5,1.5 0 0 0 8.5,6.5 V9 Z",
        ["usb_plug"] = "M7,2 H13 V7 H15 V12 A5,5 0 0 1 11,16.9 V19 H9 V16.9 A5,5 0 0 1 5,12 V7 H7 Z M8.5,3.5 V7 H9.5 V3.5 Z M10.5,3.5 V7 H11.5 V3.5 Z",
        ["bluetooth"] = "M9,1.5 L15,7 11,10 15,13 9,18.5 V11.8 L5.5,14.5 4.5,13.3 8.6,10 4.5,6.7 5.5,5.5 9,8.2 Z M10.5,4.9 V8.5 L12.6,7 Z M10.5,11.5 V15.1 L12.6,13 Z",
        ["play"] = "M6,3 L17,10 6,17 Z",
        ["pause"] = "M5,3 H8.5 V17 H5 Z M11.5,3 H15 V17 H11.5 Z",
        ["crop"] = "F1 M5,1 H7 V13 H19 V15 H5 Z M1,5 H15 V19 H13 V7 H1 Z",
        ["pin"] = "M7,2 H13 L12,8 L15,11 V12.5 H10.75 V18 L10,19 L9.25,18 V12.5 H5 V11 L8,8 Z",
        ["shapes"] = "M2,9 H10 V17 H2 Z M10,6.5 A4,4 0 1 1 18,6.5 A4,4 0 1 1 10,6.5 Z",
        ["ruler"] = "M1,14 L14,1 L19,6 L6,19 Z M5,12.5 L6.5,14 L7.5,13 L6,11.5 Z M8,9.5 L9.5,11 L10.5,10 L9,8.5 Z M11,6.5 L12.5,8 L13.5,7 L12,5.5 Z",
        ["timer"] = "M3,11 A7,7 0 1 1 17,11 A7,7 0 1 1 3,11 Z M4.5,11 A5.5,5.5 0 1 0 15.5,11 A5.5,5.5 0 1 0 4.5,11 Z M9.25,7 H10.75 V11.5 H9.25 Z M8,1 H12 V2.5 H8 Z",
        ["text"] = "M3,3 H17 V6 H15.5 V4.5 H10.75 V16 H13 V17.5 H7 V16 H9.25 V4.5 H4.5 V6 H3 Z",
        ["record"] = "M2,10 A8,8 0 1 1 18,10 A8,8 0 1 1 2,10 Z M3.5,10 A6.5,6.5 0 1 0 16.5,10 A6.5,6.5 0 1 0 3.5,10 Z M6,10 A4,4 0 1 1 14,10 A4,4 0 1 1 6,10 Z",
        ["boardInBoard"] = "M2,3 H18 V17 H2 Z M3.5,4.5 V15.5 H16.5 V4.5 Z M10,9 H15 V14 H10 Z",
        ["curtain"] = "M2,2 H18 V4 H2 Z M3,4 H9 C9,10 7,15 3,18 Z M17,4 H11 C11,10 13,15 17,18 Z",
        ["hand"] = "M8,2 A1.5,1.5 0 0 1 11,2 V9 H15 A2,2 0 0 1 17,11 V14 A5,5 0 0 1 12,19 H10 A5,5 0 0 1 5,14 V10 A1.5,1.5 0 0 1 8,10 Z",
        ["highlighter"] = "M12,2 L18,8 L10,16 L6,16 L4,14 L4,10 Z M3,17 H9 V19 H3 Z",
        ["laser"] = "M7,10 A3,3 0 1 1 13,10 A3,3 0 1 1 7,10 Z M9.25,1 H10.75 V5 H9.25 Z M9.25,15 H10.75 V19 H9.25 Z M1,9.25 H5 V10.75 H1 Z M15,9.25 H19 V10.75 H15 Z",
        ["tabletLaptop"] = "M1,5 H7.5 V17 H1 Z M2.5,6.5 V15.5 H6 V6.5 Z M9.5,4 H18 V12 H9.5 Z M11,5.5 V10.5 H16.5 V5.5 Z M8.5,13 H19 V14.5 H8.5 Z",
        ["pagePreview"] = "M2,3 H9 V9 H2 Z M11,3 H18 V9 H11 Z M2,11 H9 V17 H2 Z M11,11 H18 V17 H11 Z",
        ["wifi_1"] = WifiDot,
        ["wifi_2"] = WifiDot + WifiArc1,
        ["wifi_3"] = WifiDot + WifiArc1 + WifiArc2,
        ["wifi_4"] = WifiDot + WifiArc1 + WifiArc2 + WifiArc3,
        ["cellular_off"] = Bars(0) + "M2,3.4 L3.4,2 18,16.6 16.6,18 Z",
        ["cellular_data_1"] = Bars(1),
        ["cellular_data_2"] = Bars(2),
        ["cellular_data_3"] = Bars(3),
        ["cellular_data_4"] = Bars(4),
    };

    static readonly Dictionary<string, Geometry> Cache = new();

    /// <summary>Four bars rising to the right; the first <paramref name="filled"/> are solid, the rest outlined.</summary>
    static string Bars(int filled)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 4; i++)
        {
            double x = 2 + 4.4 * i, top = 14 - 4 * i;
            sb.Append(FormattableString.Invariant($"M{x},{top} H{x + 3} V18 H{x} Z "));
            if (i >= filled)
                sb.Append(FormattableString.Invariant($"M{x + 0.8},{top + 0.8} V17.2 H{x + 2.2} V{top + 0.8} Z "));
        }
        return sb.ToString();
    }

    public static Geometry? Geometry(string? name)
    {
        if (string.IsNullOrEmpty(name) || !Paths.TryGetValue(name, out var data))
            return null;
        lock (Cache)
        {
            if (!Cache.TryGetValue(name, out var geometry))
            {
                geometry = System.Windows.Media.Geometry.Parse(data);
                geometry.Freeze();
                Cache[name] = geometry;
            }
            return geometry;
        }
    }
}
