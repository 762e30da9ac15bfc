using System.Globalization;
using System.Text;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace CalmeFen;

/// <summary>
/// The live view packets of the meeting board, as the viewer pages draw them: a style packet
/// <c>{"t":"style","w","h","bg","color"}</c> with the canvas size in DIP, and one packet per stroke
/// <c>{"t":"s","c","w","p":[x0,y0,x1,y1,...]}</c> whose points are fractions of the canvas size.
/// </summary>
internal static class LiveStrokeJson
{
    internal static string BuildStyleJson(Border? pageBackground, Color ink, double canvasWidth, double canvasHeight)
    {
        var bg = (pageBackground?.Background as SolidColorBrush)?.Color ?? Colors.White;
        return "{\"t\":\"style\",\"w\":" + Num(canvasWidth) + ",\"h\":" + Num(canvasHeight)
            + ",\"bg\":\"" + Hex(bg) + "\",\"color\":\"" + Hex(ink) + "\"}";
    }

    /// <summary>False for a stroke without points or a canvas with no size.</summary>
    internal static bool TrySerialize(Stroke stroke, double canvasWidth, double canvasHeight, out string? json)
    {
        json = null;
        if (stroke is null || canvasWidth < 1 || canvasHeight < 1 || stroke.StylusPoints.Count == 0)
            return false;

        var da = stroke.DrawingAttributes;
        var sb = new StringBuilder(32 + stroke.StylusPoints.Count * 16);
        sb.Append("{\"t\":\"s\",\"c\":\"").Append(Hex(da.Color)).Append("\",\"w\":")
          .Append(Num(Math.Max(da.Width, da.Height))).Append(",\"p\":[");
        for (var i = 0; i < stroke.StylusPoints.Count; i++)
        {
            var p = stroke.StylusPoints[i];
            if (i > 0) sb.Append(',');
            sb.Append(Num(Math.Clamp(p.X / canvasWidth, 0, 1), "0.#####")).Append(',')
              .Append(Num(Math.Clamp(p.Y / canvasHeight, 0, 1), "0.#####"));
        }
        sb.Append("]}");
        json = sb.ToString();
        return true;
    }

    private static string Hex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

    private static string Num(double v, string format = "0.##") => v.ToString(format, CultureInfo.InvariantCulture);
}
