using System.Globalization;
using System.Text;
using CalmeFen.HidDevice;

namespace CalmeFen.Test
{
    /// <summary>
    /// The JSON messages the LAN viewer page (SimpleLanHttpServer) draws: "style" sets the eraser
    /// threshold, "hidf" carries one raw HID frame as pts [[id, pressed, nx, ny, w, h], …].
    /// </summary>
    internal static class ExperimentStrokeLanJson
    {
        /// <summary>The viewer's welcome message; contacts with max(w, h) at or above the threshold draw as eraser.</summary>
        public static string BuildLanHidViewerWelcomeStyleJson(int eraserThreshold)
            => "{\"t\":\"style\",\"eTh\":" + eraserThreshold.ToString(CultureInfo.InvariantCulture) + "}";

        public static string BuildHidDeviceFrameJson(string devicePath, HidTouchFrame frame)
        {
            var sb = new StringBuilder(64 + frame.ActiveCount * 40);
            // d keeps contacts of different boards apart on the page.
            sb.Append("{\"t\":\"hidf\",\"d\":")
              .Append((StringComparer.OrdinalIgnoreCase.GetHashCode(devicePath ?? string.Empty) & 0x7FFF).ToString(CultureInfo.InvariantCulture))
              .Append(",\"pts\":[");
            for (int i = 0; i < frame.ActiveCount; i++)
            {
                var p = frame.Points[i];
                if (i > 0)
                    sb.Append(',');
                sb.Append('[').Append(p.ContactId.ToString(CultureInfo.InvariantCulture))
                  .Append(',').Append(p.IsPressed ? '1' : '0')
                  .Append(',').Append(p.NormalizedX.ToString("0.#####", CultureInfo.InvariantCulture))
                  .Append(',').Append(p.NormalizedY.ToString("0.#####", CultureInfo.InvariantCulture))
                  .Append(',').Append(p.Width.ToString(CultureInfo.InvariantCulture))
                  .Append(',').Append(p.Height.ToString(CultureInfo.InvariantCulture))
                  .Append(']');
            }
            return sb.Append("]}").ToString();
        }
    }
}
