/*
 * Turns a raw pen stroke into a smoothed stroke whose points carry a width in their pressure
 * factor. RebuildSmoothed drops repeated points, fits cubic Béziers to what is left, and samples
 * those curves about every 2 units. ApplyFreehandWidth then gives each sampled point a width. That
 * width comes from a pressure that a speed simulation carries along a streamlined copy of the raw
 * path, is optionally blended with a curve fitted to the device's pressure packets, and is tapered
 * at the end. ApplySpeedPressure runs the same width step on a live preview without refitting it,
 * and DumpFit writes a JSON record of a stroke when an environment variable asks for one.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CalmeFen.HidDevice;

namespace CalmeFen.Ink;

/// <summary>
/// Pressure like the writing engine. Start from speed. Change it a little
/// for every distance drawn. Where the pen device reports pressure, stay 25 percent
/// on speed and 75 percent on the device curve; packets before the first one with
/// pressure are skipped. A device whose pressure spans less than 200 units is ignored.
/// The end tapers over two pen widths.
/// Rebuild the path with Schneider, smooth the change, then give every point its width.
/// This trusts the hand. It does not straighten shapes and it does not close an open drag.
/// </summary>
internal sealed class InkWaterWidth {
    /// <summary>
    /// Read once when the type is initialised, and only the exact value "1" turns the dump on, so
    /// changing the variable later in the process has no effect.
    /// </summary>
    internal static readonly bool DumpJson =
        System.Environment.GetEnvironmentVariable("SPROUT_ARC_DEBUG") == "1";

    /// <summary>
    /// Minimal 2D value type for the fitting math; Len2 lets comparisons against squared limits
    /// skip the square root.
    /// </summary>
    private struct Vec {
        public double X, Y;
        public Vec(double x, double y) { X = x; Y = y; }
        public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y);
        public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y);
        public static Vec operator *(Vec a, double s) => new(a.X * s, a.Y * s);
        public double Dot(Vec o) => X * o.X + Y * o.Y;
        public double Len2 => X * X + Y * Y;
        public double Len => System.Math.Sqrt(Len2);
    }

    /// <summary>
    /// One point of the streamlined path. Distance is the step from the previously kept point and
    /// Running is the accumulated length, which later serves as the key for sampling widths.
    /// </summary>
    private struct ShapedPoint
    {
        public Vec Point;
        public double Distance;
        public double Running;
    }

    /// <summary>
    /// Row of the JSON dump for one drawn point; Press is the device pressure chosen by PressAt,
    /// and it is 0 when no packets were given.
    /// </summary>
    private sealed class Sample
    {
        public int I { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Dist { get; set; }
        public float Pressure { get; set; }
        public float Fit { get; set; }
        public int Press { get; set; }
    }

    /// <summary>
    /// Row of the JSON dump for one device packet; Dist is the straight distance back to the packet
    /// before it, and 0 for the first packet.
    /// </summary>
    private sealed class PacketSample
    {
        public int I { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Dist { get; set; }
        public int Press { get; set; }
    }

    /// <summary>
    /// Pressure factor given to points before any width is computed; WidthFactor also uses it as
    /// the midpoint of its mapping.
    /// </summary>
    private const float Body = 0.5f;
    /// <summary>
    /// Used by PenSizeOf when the requested width is NaN or below 0.5.
    /// </summary>
    private const double DefaultPenWidth = 3;
    /// <summary>
    /// With a pen of 3 the end narrows over the last 6 units of streamlined length.
    /// </summary>
    private const double TaperInPenWidths = 2;

    /// <summary>
    /// How far along the straight line from the last kept point toward the next
    /// raw point each streamlined point moves.
    /// </summary>
    private const double StreamlineT = 0.575;
    /// <summary>
    /// Scales pressure around Body in WidthFactor: a unit pressure of 0 maps to 0.5 − 0.6 × 0.5 =
    /// 0.2, and 1 maps to 0.8.
    /// </summary>
    private const double Thinning = 0.6;
    /// <summary>
    /// Lowest width factor pressure alone can give, before the taper and the final clamp.
    /// </summary>
    private const double FastFloor = 0.35;
    private const double DeviceBlend = 0.75;
    /// <summary>
    /// Smallest spread between the lowest and highest device pressure that makes the device curve
    /// usable.
    /// </summary>
    private const double DeviceSpan = 200;
    /// <summary>
    /// Fraction of the normalised speed by which each step moves the pressure toward its target.
    /// </summary>
    private const double PressureRate = 0.7;
    private const double SpeedEase = 1.7;
    /// <summary>
    /// Used both as the starting pressure of the simulation and as the weight of the speed width
    /// when the device curve is blended in.
    /// </summary>
    private const double FirstPressure = 0.25;
    /// <summary>
    /// Numerator of the minimum width factor (0.01 / pen width), and the squared-distance limit
    /// below which sampled points are dropped, so points closer than 0.1 are skipped.
    /// </summary>
    private const double MinRadius = 0.01;
    /// <summary>
    /// A fitted curve passes when no sample lies more than 2 units from it; the square root, 2, is
    /// also the margin around the sample box in PathStaysNearSamples.
    /// </summary>
    private const double FitErrorSquared = 4;
    /// <summary>
    /// Target spacing of the points sampled from each fitted curve.
    /// </summary>
    private const double SamplePx = 2;

    /// <summary>
    /// Does nothing unless DumpJson is set and at least two points exist. Exceptions from building
    /// the record are caught here, so a failed dump does not reach the caller.
    /// </summary>
    internal static void DumpFit(
        IReadOnlyList<StylusPoint> drawn, double penWidth,
        IReadOnlyList<HidPacket>? packets = null)
    {
        if (!DumpJson || drawn == null || drawn.Count < 2) {
            return;
        }
        try {
            DumpFitCore(drawn, penWidth, packets);
        } catch (System.Exception) {
            // Only the file is missing. The stroke is already on the board.
        }
    }

    private static void DumpFitCore(
        IReadOnlyList<StylusPoint> drawn, double penWidth, IReadOnlyList<HidPacket>? packets)
    {
        // Pen and speed sizes are computed only so the note can report them.
        double penSize = PenSizeOf(penWidth);
        double speedSize = SpeedSize(penSize);
        var pressurePackets = PacketSamples(packets);
        var points = new List<Sample>(drawn.Count);
        // Both totals measure the drawn points: packet_length is the whole drawn length, and
        // drawn_length is the running length up to the current point.
        double drawn_length = 0, packet_length = 0;
        // This first pass sums the full length, so the second pass can turn each point's running
        // length into a fraction of the stroke.
        for (int i = 1; i < drawn.Count; i++) {
            packet_length += System.Math.Sqrt(Distance2(drawn[i], drawn[i - 1]));
        }
        for (int i = 0; i < drawn.Count; i++) {
            double gap = 0;
            if (i > 0) {
                gap = System.Math.Sqrt(Distance2(drawn[i], drawn[i - 1]));
                drawn_length += gap;
            }
            // Pressure keeps the raw factor and Fit keeps it rounded to three places. Press reads
            // the packet in effect at the same fraction of the packet path, so a point halfway
            // along the drawn stroke gets the packet halfway along the packets. A zero-length
            // stroke passes fraction 0, which picks the first packet.
            points.Add(new Sample {
                I = i,
                X = System.Math.Round(drawn[i].X, 2),
                Y = System.Math.Round(drawn[i].Y, 2),
                Dist = System.Math.Round(gap, 2),
                Pressure = drawn[i].PressureFactor,
                Fit = (float)System.Math.Round(drawn[i].PressureFactor, 3),
                Press = PressAt(pressurePackets, packet_length > 1e-6 ? drawn_length / packet_length : 0)
            });
        }

        // The note embeds the current FirstPressure, DeviceBlend, pen size, speed size and taper
        // length, so the record states the settings that produced it.
        var dump = new Dump {
            StartedLocal = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
            PointCount = points.Count,
            Note = "路径是 Schneider 贝塞尔。Pressure 和 Fit 是抬笔后画出来的粗细：速度占 " +
                FirstPressure.ToString("0.##") + "，设备曲线占 " + DeviceBlend.ToString("0.##") + "。笔宽 " +
                penSize.ToString("0.##") + "，速度按 " + speedSize.ToString("0.##") + "（笔宽/0.5×1.7），变化率 0.7" +
                "，收笔 " + (penSize * TaperInPenWidths).ToString("0.##") + "。Press 是设备压力，0 表示这一包没有。湿墨预览没有改。",
            Points = points,
            Raw = pressurePackets
        };
        // Files go into a UserFile folder on the desktop, and the millisecond timestamp gives each
        // dump its own name.
        string folder = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "UserFile");
        string path = System.IO.Path.Combine(folder, "ink-width-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".json");
        // Creating the folder, serialising and writing run on a thread-pool task that is not
        // awaited, so DumpFit returns before the file exists and write failures end inside the
        // task.
        _ = System.Threading.Tasks.Task.Run(() => {
            try {
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(path,
                    System.Text.Json.JsonSerializer.Serialize(dump, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            } catch (System.Exception) {
            }
        });
    }

    /// <summary>
    /// Shape of the JSON document; the property names become the JSON keys.
    /// </summary>
    private sealed class Dump
    {
        public int PointCount { get; set; }
        public string StartedLocal { get; set; } = "";
        public string Note { get; set; } = "";
        public List<Sample> Points { get; set; } = new();
        public List<PacketSample> Raw { get; set; } = new();
    }

    // Each HID proof with the distance back to the previous one.
    private static List<PacketSample> PacketSamples(IReadOnlyList<HidPacket>? packets)
    {
        var samples = new List<PacketSample>();
        // No packets gives an empty list, and PressAt then reports 0 for every point.
        if (packets == null || packets.Count == 0) {
            return samples;
        }
        for (int i = 0; i < packets.Count; i++) {
            double gap = 0;
            if (i > 0) {
                // Distances come from the unrounded packet coordinates; only the stored values are
                // rounded.
                double dx = packets[i].X - packets[i - 1].X, dy = packets[i].Y - packets[i - 1].Y;
                gap = System.Math.Sqrt(dx * dx + dy * dy);
            }
            samples.Add(new PacketSample { I = i, X = System.Math.Round(packets[i].X, 2), Y = System.Math.Round(packets[i].Y, 2),
                Dist = System.Math.Round(gap, 2), Press = packets[i].Pressure });
        }
        return samples;
    }

    // The proof in effect at this fraction of the packet path.
    private static int PressAt(List<PacketSample> packets, double fraction)
    {
        // With no packets the dump shows 0, the same value the note uses for a packet without
        // pressure.
        if (packets.Count == 0) {
            return 0;
        }
        // The total is the sum of the stored, already rounded gaps, so it matches the distances
        // being walked below.
        double total = 0;
        for (int i = 1; i < packets.Count; i++) {
            total += packets[i].Dist;
        }
        double target = total * System.Math.Clamp(fraction, 0, 1);
        int press = packets[0].Press;
        double walked = 0;
        // Keeps the last packet whose cumulative distance does not pass the target. With gaps 0,
        // 4, 4 (total 8) and fraction 0.5 the target is 4: packet 1 at 4 is kept, and packet 2 at
        // 8 stops the loop.
        for (int i = 0; i < packets.Count; i++) {
            if (i > 0) {
                walked += packets[i].Dist;
            }
            if (walked > target + 1e-6) {
                break;
            }
            press = packets[i].Press;
        }
        return press;
    }

    /// <summary>
    /// Rewrites the preview's pressure factors in place and leaves positions unchanged. Widths here
    /// come from speed alone, with no taper and no device curve.
    /// </summary>
    internal static void ApplySpeedPressure(
        StylusPointCollection? preview,
        IReadOnlyList<StylusPoint> raw,
        double penWidth)
    {
        if (preview is null || preview.Count == 0 || raw is null || raw.Count == 0) {
            return;
        }
        // Works on a copy because ApplyFreehandWidth replaces entries in its list. The copy also
        // lets the write-back below compare old and new factors.
        var before = new List<StylusPoint>(preview.Count);
        for (int i = 0; i < preview.Count; i++) {
            before.Add(preview[i]);
        }
        // With fewer than two distinct raw points there is no path to measure, so every preview
        // point gets Body.
        var points = DistinctPoints(raw);
        if (points.Count < 2) {
            for (int i = 0; i < before.Count; i++) {
                before[i] = new StylusPoint(before[i].X, before[i].Y, Body);
            }
        } else {
            ApplyFreehandWidth(before, points, false, PenSizeOf(penWidth));
        }
        // Points whose factor is already within 0.0001 of the new one are left untouched.
        for (int i = 0; i < preview.Count; i++) {
            var current = preview[i];
            float pressureFactor = before[i].PressureFactor;
            if (System.Math.Abs(current.PressureFactor - pressureFactor) >= 0.0001f) {
                preview[i] = new StylusPoint(current.X, current.Y, pressureFactor);
            }
        }
    }

    internal static List<StylusPoint> RebuildSmoothed(
        IReadOnlyList<StylusPoint> raw,
        bool applyTaper,
        double penWidth,
        IReadOnlyList<HidPacket>? devicePressure = null)
    {
        // Null or empty input gives an empty list, not null.
        if (raw is null || raw.Count == 0) {
            return new List<StylusPoint>();
        }
        return BuildStroke(raw, applyTaper, PenSizeOf(penWidth), devicePressure);
    }

    /// <summary>
    /// For example 0.3 or NaN gives 3, while 4 stays 4.
    /// </summary>
    private static double PenSizeOf(double penWidth) =>
        double.IsNaN(penWidth) || penWidth < 0.5 ? DefaultPenWidth : penWidth;

    /// <summary>
    /// A pen of 3 gives 3 / 0.5 × 1.7 = 10.2, so a streamlined step of 10.2 or more counts as full
    /// speed in SimulatePressure.
    /// </summary>
    private static double SpeedSize(double penWidth) => penWidth / Body * SpeedEase;

    private static List<StylusPoint> BuildStroke(
        IReadOnlyList<StylusPoint> raw, bool taperEnd, double penWidth,
        IReadOnlyList<HidPacket>? devicePressure = null)
    {
        var output = new List<StylusPoint>();
        var points = DistinctPoints(raw);
        // Fewer than two distinct points: every raw point, duplicates included, is returned
        // unsmoothed at Body.
        if (points.Count < 2) {
            for (int i = 0; i < raw.Count; i++) {
                output.Add(new StylusPoint(raw[i].X, raw[i].Y, Body));
            }
            return output;
        }

        var beziers = new List<Vec[]>();
        // End tangents come from the first and last pair of distinct points. The end tangent
        // points back into the stroke, which is what FitCubic expects for tHat2.
        Vec tangentStart = LeftTangent(points, 0);
        Vec tangentEnd = RightTangent(points, points.Count - 1);
        // boundPath is true here, so each accepted segment must also stay inside the box of its
        // samples plus the margin.
        FitCubic(points, 0, points.Count - 1, tangentStart, tangentEnd, beziers, 0, true);
        if (beziers.Count == 0) {
            output.Add(new StylusPoint(points[0].X, points[0].Y, Body));
            output.Add(new StylusPoint(points[points.Count - 1].X, points[points.Count - 1].Y, Body));
            return output;
        }

        // Only the first curve adds its start point, since each later curve begins where the
        // previous one ended.
        for (int i = 0; i < beziers.Count; i++) {
            AppendCurve(output, beziers[i], i == 0);
        }

        // Widths are applied after sampling because they are spread over the sampled output by its
        // arc length.
        ApplyFreehandWidth(output, points, taperEnd, penWidth, devicePressure);

        return output;
    }

    /// <summary>
    /// Computes a width for each streamlined raw point, then gives each drawn point the width found
    /// at the same fraction of the total length.
    /// </summary>
    private static void ApplyFreehandWidth(
        List<StylusPoint> drawn, List<Vec> raw, bool taperEnd, double penWidth,
        IReadOnlyList<HidPacket>? devicePressure = null)
    {
        if (drawn.Count == 0 || raw.Count == 0) {
            return;
        }

        // The width is computed along the streamlined raw path and then spread
        // over the drawn curve by the fraction of length walked.
        var shaped = Streamline(raw, penWidth);
        double speedSize = SpeedSize(penWidth);
        double taperLength = penWidth * TaperInPenWidths;
        if (shaped.Count == 0) {
            return;
        }

        // The device curve is sampled at the same fraction of its own length.
        var fitted = FitDeviceCurve(devicePressure);
        // run and width are parallel arrays indexed like shaped, and SampleWidth interpolates
        // between them.
        var run = new double[shaped.Count];
        var width = new double[shaped.Count];
        // The warm-up uses the first points, so a fast start does not begin at a fixed pressure.
        double pressure = InitialPressure(shaped, speedSize);
        // X of the fitted device curve holds arc length along the packets, so its last X is the
        // packet path length.
        double devicePathLength = fitted is { Count: > 0 } ? fitted[^1].X : 0;
        for (int i = 0; i < shaped.Count; i++) {
            double next = SimulatePressure(pressure, shaped[i].Distance, speedSize);
            double current = WidthFactor(next);
            if (fitted is { Count: > 1 } && devicePathLength > 1e-6) {
                // Sampled at the same fraction of length: at 40% of the streamlined path the
                // device curve is read at 40% of the packet path.
                double devicePosition = shaped[^1].Running > 1e-6
                    ? devicePathLength * (shaped[i].Running / shaped[^1].Running)
                    : 0;
                // For example a speed width of 0.4 and a device width of 0.8 give 0.4 × 0.25 + 0.8
                // × 0.75 = 0.7.
                current = current * FirstPressure +
                    WidthFactor(SampleCurve(fitted, devicePosition)) * DeviceBlend;
            }
            // With remaining length r and taper length L, taper = r / L − 1 lies in [−1, 0), and
            // the factor is taper³ + 1. At r = L / 2 that is −0.125 + 1 = 0.875; at the very end
            // it is 0, which the clamp below raises.
            if (taperEnd && shaped[^1].Running - shaped[i].Running < taperLength && taperLength > 0) {
                double taper = (shaped[^1].Running - shaped[i].Running) / taperLength;
                taper--;
                current *= taper * taper * taper + 1;
            }
            // The lower bound 0.01 / pen width also replaces NaN or infinite results, and values
            // above 1 are capped at 1.
            double minimum = MinRadius / penWidth;
            if (!double.IsFinite(current) || current < minimum) {
                current = minimum;
            } else if (current > 1) {
                current = 1;
            }
            width[i] = current;
            run[i] = shaped[i].Running;
            pressure = next;
        }

        double drawnLength = 0;
        for (int i = 1; i < drawn.Count; i++) {
            drawnLength += System.Math.Sqrt(Distance2(drawn[i], drawn[i - 1]));
        }
        double shapedLength = run[^1];
        double walked = 0;
        for (int i = 0; i < drawn.Count; i++) {
            if (i > 0) {
                walked += System.Math.Sqrt(Distance2(drawn[i], drawn[i - 1]));
            }
            // If either length is about zero, every drawn point reads the width at the start.
            double at = drawnLength > 1e-6 && shapedLength > 1e-6
                ? shapedLength * (walked / drawnLength)
                : 0;
            // The width is stored as the point's pressure factor.
            float factor = (float)SampleWidth(run, width, at);
            var point = drawn[i];
            drawn[i] = new StylusPoint(point.X, point.Y, factor);
        }
    }

    private static List<ShapedPoint> Streamline(List<Vec> raw, double penWidth)
    {
        var output = new List<ShapedPoint>(raw.Count);
        // The first raw point is always kept, with zero distance and zero running length.
        output.Add(new ShapedPoint { Point = raw[0], Distance = 0, Running = 0 });
        if (raw.Count == 1) {
            return output;
        }

        Vec last = raw[0];
        double running = 0;
        bool mark = false;
        for (int i = 1; i < raw.Count; i++) {
            bool final = i == raw.Count - 1;
            // Every point but the last is pulled 57.5% of the way from the last kept point toward
            // the raw point, so from (0,0) toward (10,0) it lands at (5.75,0). The last raw point
            // is kept exactly, so the path still ends where the pen did.
            Vec point = final
                ? raw[i]
                : new Vec(last.X + (raw[i].X - last.X) * StreamlineT, last.Y + (raw[i].Y - last.Y) * StreamlineT);
            double dx = point.X - last.X;
            double dy = point.Y - last.Y;
            double step = System.Math.Sqrt(dx * dx + dy * dy);
            // A step this small is dropped without moving last.
            if (step < 1e-6) {
                continue;
            }
            running += step;
            // Points within the first pen width are skipped, except the last one.
            // After that every printed distance goes into the simulation.
            if (!final && !mark) {
                // Skipped points leave last where it was, so the next candidate is pulled from
                // that point while running still holds the skipped steps.
                if (running < penWidth) {
                    continue;
                }
                mark = true;
            }
            output.Add(new ShapedPoint { Point = point, Distance = step, Running = running });
            last = point;
        }

        return output;
    }

    /// <summary>
    /// Runs the simulation over at most the first 10 points and averages each result with the
    /// current value. From 0.25, a step of 5.1 with size 10.2 simulates to 0.3375, and the average
    /// gives 0.29375. The caller passes the speed size as the last argument.
    /// </summary>
    private static double InitialPressure(List<ShapedPoint> points, double penWidth)
    {
        double pressure = FirstPressure;
        int sampleCount = System.Math.Min(10, points.Count);
        for (int i = 0; i < sampleCount; i++) {
            double target = SimulatePressure(pressure, points[i].Distance, penWidth);
            pressure = (pressure + target) / 2;
        }
        return pressure;
    }

    /// <summary>
    /// speed is the step divided by the speed size, capped at 1. The target is 1 − speed, and
    /// pressure moves toward it by speed × 0.7. With 0.25, distance 5.1 and size 10.2: speed 0.5,
    /// target 0.5, result 0.25 + 0.25 × 0.35 = 0.3375. A zero step leaves pressure unchanged.
    /// </summary>
    private static double SimulatePressure(double prevPressure, double distance, double size)
    {
        double speed = distance / size;
        if (speed > 1) {
            speed = 1;
        }
        double target = 1 - speed;
        if (target > 1) {
            target = 1;
        }
        double pressure = prevPressure + (target - prevPressure) * (speed * PressureRate);
        if (pressure > 1) {
            pressure = 1;
        }
        if (pressure < 0) {
            pressure = 0;
        }
        return pressure;
    }

    /// <summary>
    /// Returns points of (arc length along the packets, pressure scaled to about 0..1). It returns
    /// null when there are no packets, fewer than two positions with pressure, a spread under 200,
    /// no fitted curve, or fewer than two ordered points.
    /// </summary>
    private static List<Vec>? FitDeviceCurve(IReadOnlyList<HidPacket>? packets)
    {
        if (packets is null || packets.Count == 0) {
            return null;
        }

        // Packets before the first one with pressure are skipped. A later packet
        // with zero pressure keeps the last pressure but still adds its distance.
        var keyed = new List<Vec>(packets.Count);
        double pressure = 0;
        bool sawPressure = false;
        double running = 0, px = 0, py = 0;
        bool havePosition = false;
        for (int i = 0; i < packets.Count; i++) {
            int proof = packets[i].Pressure;
            if (proof > 0) {
                pressure = proof;
                sawPressure = true;
            } else if (!sawPressure) {
                continue;
            }
            if (havePosition) {
                double dx = packets[i].X - px, dy = packets[i].Y - py;
                running += System.Math.Sqrt(dx * dx + dy * dy);
            }
            px = packets[i].X;
            py = packets[i].Y;
            havePosition = true;
            // A packet that has not moved overwrites the last pressure rather than adding a point,
            // so arc length strictly increases before fitting.
            if (keyed.Count > 0 && System.Math.Abs(running - keyed[^1].X) <= 1e-6) {
                keyed[^1] = new Vec(keyed[^1].X, pressure);
            } else {
                keyed.Add(new Vec(running, pressure));
            }
        }
        if (keyed.Count < 2 || keyed[^1].X - keyed[0].X < 1e-6) {
            return null;
        }

        double low = keyed[0].Y, high = low;
        for (int i = 1; i < keyed.Count; i++) {
            low = System.Math.Min(low, keyed[i].Y);
            high = System.Math.Max(high, keyed[i].Y);
        }
        if (high - low < DeviceSpan) {
            // Too little pressure range to use.
            return null;
        }
        // (p − low) / span × (2 × span / 200) is simply (p − low) / 100. The fit's 2-unit error
        // limit therefore equals 200 raw pressure units on the pressure axis, while the arc-length
        // axis stays in packet coordinates.
        double old = high - low;
        double target = System.Math.Sqrt(FitErrorSquared) * old / DeviceSpan;
        for (int i = 0; i < keyed.Count; i++) {
            keyed[i] = new Vec(keyed[i].X, (keyed[i].Y - low) / old * target);
        }

        var beziers = new List<Vec[]>();
        // boundPath is false, so device curves skip the bounding-box test.
        FitCubic(keyed, 0, keyed.Count - 1, LeftTangent(keyed, 0), RightTangent(keyed, keyed.Count - 1), beziers, 0, false);
        if (beziers.Count == 0) {
            return null;
        }
        var fitted = new List<Vec>();
        for (int i = 0; i < beziers.Count; i++) {
            AppendFitted(fitted, beziers[i], i == 0);
        }
        // Dividing by the scale brings pressure back to about 0..1. Overshoot from the fit is
        // clamped later by WidthFactor.
        for (int i = 0; i < fitted.Count; i++) {
            fitted[i] = new Vec(fitted[i].X, fitted[i].Y / target);
        }
        KeepArcOrder(fitted);
        if (fitted.Count < 2) {
            return null;
        }
        return fitted;
    }

    /// <summary>
    /// Compacts in place. X values 0, 2, 1.5, 4 become 0, 2, 4, and the point at 2 takes the
    /// pressure of the point at 1.5.
    /// </summary>
    private static void KeepArcOrder(List<Vec> fitted)
    {
        // SampleCurve expects ascending arc. A point that does not move past
        // the previous one replaces that point's value.
        int count = 0;
        for (int i = 0; i < fitted.Count; i++) {
            var point = fitted[i];
            if (count > 0 && point.X <= fitted[count - 1].X + 1e-9) {
                fitted[count - 1] = new Vec(fitted[count - 1].X, point.Y);
            } else {
                fitted[count++] = point;
            }
        }
        if (count < fitted.Count) {
            fitted.RemoveRange(count, fitted.Count - count);
        }
    }

    /// <summary>
    /// Same sampling as AppendCurve but into a Vec list. Its 0.01 squared-distance test mixes arc
    /// length and scaled pressure.
    /// </summary>
    private static void AppendFitted(List<Vec> output, Vec[] bez, bool includeStart)
    {
        double chord = (bez[1] - bez[0]).Len + (bez[2] - bez[1]).Len + (bez[3] - bez[2]).Len;
        int pieces = 1;
        if (double.IsFinite(chord) && chord > SamplePx) {
            pieces = (int)System.Math.Ceiling(chord / SamplePx);
        }
        if (pieces > 2048) {
            pieces = 2048;
        }
        for (int i = includeStart ? 0 : 1; i <= pieces; i++) {
            Vec point = Bezier(bez, (double)i / pieces);
            if (output.Count > 0 && (point - output[^1]).Len2 < MinRadius) {
                continue;
            }
            output.Add(point);
        }
    }

    /// <summary>
    /// Linear interpolation in a curve ordered by ascending X, held constant outside its ends.
    /// </summary>
    private static double SampleCurve(List<Vec> curve, double at)
    {
        if (at <= curve[0].X) {
            return curve[0].Y;
        }
        if (at >= curve[^1].X) {
            return curve[^1].Y;
        }
        for (int i = 1; i < curve.Count; i++) {
            if (at <= curve[i].X) {
                double run = curve[i].X - curve[i - 1].X;
                double fraction = run > 1e-6 ? (at - curve[i - 1].X) / run : 0;
                return curve[i - 1].Y + (curve[i].Y - curve[i - 1].Y) * fraction;
            }
        }
        return curve[^1].Y;
    }

    /// <summary>
    /// Clamps the input to 0..1 and maps it to 0.5 − 0.6 × (0.5 − unit), raised to at least 0.35.
    /// For example 0.3375 gives 0.4025.
    /// </summary>
    private static double WidthFactor(double unit)
    {
        if (unit < 0) {
            unit = 0;
        } else if (unit > 1) {
            unit = 1;
        }
        double width = InkWaterWidth.Body - Thinning * (InkWaterWidth.Body - unit);
        if (width < FastFloor) {
            width = FastFloor;
        } else if (width > 1) {
            width = 1;
        }
        return width;
    }

    /// <summary>
    /// run never decreases, because Running only grows, so the scan finds the first segment that
    /// contains at.
    /// </summary>
    private static double SampleWidth(double[] run, double[] width, double at)
    {
        if (run.Length == 1 || at <= run[0]) {
            return width[0];
        }
        if (at >= run[^1]) {
            return width[^1];
        }
        for (int index = 1; index < run.Length; index++) {
            if (at <= run[index]) {
                double runLength = run[index] - run[index - 1];
                double fraction = runLength > 1e-6 ? (at - run[index - 1]) / runLength : 0;
                return width[index - 1] + (width[index] - width[index - 1]) * fraction;
            }
        }
        return width[^1];
    }

    /// <summary>
    /// Expects at least one point, since raw[0] is read unchecked. Only consecutive near-duplicates
    /// (under 1e-4 apart) are dropped; returning to an earlier spot keeps the point.
    /// </summary>
    private static List<Vec> DistinctPoints(IReadOnlyList<StylusPoint> raw)
    {
        var points = new List<Vec>(raw.Count);
        points.Add(new Vec(raw[0].X, raw[0].Y));
        for (int i = 1; i < raw.Count; i++) {
            var next = new Vec(raw[i].X, raw[i].Y);
            if ((next - points[^1]).Len2 > 1e-8) {
                points.Add(next);
            }
        }
        return points;
    }

    /// <summary>
    /// Fits cubic Béziers to d[first..last] with the given end tangents, splitting recursively
    /// until each piece is within 2 units of its samples. tHat2 points backward from the last
    /// point.
    /// </summary>
    private static void FitCubic(List<Vec> d, int first, int last, Vec tHat1, Vec tHat2, List<Vec[]> curves,
        int depth, bool boundPath = false)
    {
        int count = last - first + 1;
        if (count < 2 || first < 0 || last >= d.Count || first >= last) {
            return;
        }

        // Past 32 levels of splitting, a bounded path becomes straight segments between samples.
        // Otherwise one curve with handles of a third of the chord is used.
        if (depth > 32) {
            if (boundPath) {
                for (int i = first; i < last; i++) {
                    curves.Add(StraightBezier(d[i], d[i + 1]));
                }
                return;
            }
            double alpha = (d[last] - d[first]).Len / 3;
            curves.Add(new[] { d[first], d[first] + tHat1 * alpha, d[last] + tHat2 * alpha, d[last] });
            return;
        }

        // Two points: handles are a third of the chord along the tangents. For a bounded path, a
        // curve that leaves the sample box is replaced by a straight segment.
        if (count == 2) {
            double alpha = (d[last] - d[first]).Len / 3;
            var line = new[] { d[first], d[first] + tHat1 * alpha, d[last] + tHat2 * alpha, d[last] };
            curves.Add(!boundPath || PathStaysNearSamples(d, first, last, line)
                ? line : StraightBezier(d[first], d[last]));
            return;
        }

        var u = ChordLengthParameterize(d, first, last);
        var bez = GenerateBezier(d, first, last, u, tHat1, tHat2);
        double error = ComputeMaxError(d, first, last, bez, u, out int split);
        // Newton reparameterisation is tried only when the first error is under 16 (a distance
        // under 4), and then for at most four passes.
        int reparameterize = error < FitErrorSquared * 4 ? 4 : 0;
        for (int i = 0; ; i++) {
            if (error < FitErrorSquared) {
                if (!boundPath || PathStaysNearSamples(d, first, last, bez)) {
                    curves.Add(bez);
                    return;
                }
                // Close enough, but outside the sample box: this piece is split at its middle
                // index instead.
                split = first + (last - first) / 2;
                break;
            }
            if (i == reparameterize) {
                break;
            }
            u = Reparameterize(d, first, last, u, bez);
            bez = GenerateBezier(d, first, last, u, tHat1, tHat2);
            error = ComputeMaxError(d, first, last, bez, u, out split);
        }
        // Guards against a split at an end, which would recurse on the same range.
        if (split <= first || split >= last) {
            split = first + (last - first) / 2;
        }
        // Both halves share the tangent at the split, so they meet smoothly; the right half gets
        // the reversed direction.
        var center = CenterTangent(d, split);
        FitCubic(d, first, split, tHat1, center, curves, depth + 1, boundPath);
        FitCubic(d, split, last, new Vec(-center.X, -center.Y), tHat2, curves, depth + 1, boundPath);
    }

    /// <summary>
    /// Handles at the thirds make a straight segment whose parameter moves evenly along it.
    /// </summary>
    private static Vec[] StraightBezier(Vec start, Vec end)
    {
        Vec handle = (end - start) * (1.0 / 3);
        return new[] { start, start + handle, end - handle, end };
    }

    /// <summary>
    /// Checks that the curve stays within the box around the samples, grown by 2 units on each
    /// side.
    /// </summary>
    private static bool PathStaysNearSamples(List<Vec> d, int first, int last, Vec[] bez)
    {
        double minX = d[first].X, maxX = minX, minY = d[first].Y, maxY = minY;
        for (int i = first + 1; i <= last; i++) {
            minX = System.Math.Min(minX, d[i].X);
            maxX = System.Math.Max(maxX, d[i].X);
            minY = System.Math.Min(minY, d[i].Y);
            maxY = System.Math.Max(maxY, d[i].Y);
        }
        double margin = System.Math.Sqrt(FitErrorSquared);
        return AxisStaysInRange(bez[0].X, bez[1].X, bez[2].X, bez[3].X, minX - margin, maxX + margin)
            && AxisStaysInRange(bez[0].Y, bez[1].Y, bez[2].Y, bez[3].Y, minY - margin, maxY + margin);
    }

    private static bool AxisStaysInRange(double p0, double p1, double p2, double p3, double min, double max)
    {
        // The endpoints are samples, so they lie in the range. If both handles are in range too,
        // the whole curve is, since it stays within its control points.
        if (p1 >= min && p1 <= max && p2 >= min && p2 <= max) {
            return true;
        }
        if (!double.IsFinite(p1) || !double.IsFinite(p2)) {
            return false;
        }

        // Roots outside (0, 1) cannot make the curve leave the range.
        static bool RootInside(double t, double a, double b, double c,
            double p0, double min, double max)
        {
            if (!(t > 0 && t < 1)) {
                return true;
            }
            // Evaluates p0 + a·t³ + 1.5·b·t² + 3·c·t, the cubic rebuilt from its derivative form.
            double value = ((a * t + 1.5 * b) * t + 3 * c) * t + p0;
            return value >= min && value <= max;
        }

        // The cubic's derivative divided by three is a·t² + b·t + c; its roots
        // inside (0, 1) are the only places the curve can leave the range.
        double c = p1 - p0, h = p2 - p1, a = (p3 - p2) - 2 * h + c, b = 2 * (h - c);
        // A linear derivative has at most one root, −c / b, and none when b is also zero.
        if (a == 0) {
            // Zero or one root.
            return b == 0 || RootInside(-c / b, a, b, c, p0, min, max);
        }
        // Numerically stable form of the quadratic formula.
        double discriminant = b * b - 4 * a * c;
        if (discriminant < 0) {
            return true;
        }
        // The two roots are sum / a and c / sum, which avoids subtracting nearly equal numbers.
        double sum = -0.5 * (b + System.Math.CopySign(System.Math.Sqrt(discriminant), b));
        return sum == 0 || (RootInside(sum / a, a, b, c, p0, min, max)
            && RootInside(c / sum, a, b, c, p0, min, max));
    }

    /// <summary>
    /// Solves least squares for the two handle lengths along the fixed tangents, using the 2×2
    /// normal equations built from Bernstein weights.
    /// </summary>
    private static Vec[] GenerateBezier(List<Vec> d, int first, int last, double[] uPrime, Vec tHat1, Vec tHat2)
    {
        int count = last - first + 1;
        double c11 = 0, c12 = 0, c22 = 0, x1 = 0, x2 = 0;
        for (int i = 0; i < count; i++) {
            double u = uPrime[i];
            var a1 = tHat1 * B1(u);
            var a2 = tHat2 * B2(u);
            c11 += a1.Dot(a1);
            c12 += a1.Dot(a2);
            c22 += a2.Dot(a2);
            // Each sample minus the part of the curve fixed by the endpoints alone.
            var tmp = d[first + i] - (d[first] * (B0(u) + B1(u)) + d[last] * (B2(u) + B3(u)));
            x1 += a1.Dot(tmp);
            x2 += a2.Dot(tmp);
        }
        double det = c11 * c22 - c12 * c12;
        double alphaL = det == 0 ? 0 : (x1 * c22 - x2 * c12) / det;
        double alphaR = det == 0 ? 0 : (c11 * x2 - c12 * x1) / det;
        double distance = (d[last] - d[first]).Len;
        double epsilon = 1e-6 * distance;
        var bez = new Vec[4];
        bez[0] = d[first];
        bez[3] = d[last];

        // A singular system, a negative length or a tiny length falls back to a third of the chord
        // for both handles.
        if (alphaL < epsilon || alphaR < epsilon) {
            double alpha = distance / 3;
            bez[1] = d[first] + tHat1 * alpha;
            bez[2] = d[last] + tHat2 * alpha;
            return bez;
        }
        bez[1] = d[first] + tHat1 * alphaL;
        bez[2] = d[last] + tHat2 * alphaR;
        return bez;
    }

    private static double[] Reparameterize(List<Vec> d, int first, int last, double[] u, Vec[] bez)
    {
        var uPrime = new double[last - first + 1];
        for (int i = first; i <= last; i++) {
            uPrime[i - first] = NewtonRaphsonRootFind(bez, d[i], u[i - first]);
        }
        return uPrime;
    }

    /// <summary>
    /// One Newton step that moves u toward the closest point on the curve by solving (Q(u) − P) ·
    /// Q′(u) = 0. The result is clamped to [0, 1], and a zero or non-finite step keeps u.
    /// </summary>
    private static double NewtonRaphsonRootFind(Vec[] q, Vec p, double u)
    {
        var q1 = new Vec[3];
        for (int i = 0; i <= 2; i++) {
            q1[i] = (q[i + 1] - q[i]) * 3;
        }
        var q2 = new Vec[2];
        for (int i = 0; i <= 1; i++) {
            q2[i] = (q1[i + 1] - q1[i]) * 2;
        }
        Vec q0 = Bezier(q, u);
        Vec q1d = Bezier(q1, u);
        Vec q2d = Bezier(q2, u);
        double numerator = (q0.X - p.X) * q1d.X + (q0.Y - p.Y) * q1d.Y;
        double denominator = q1d.Len2 + (q0.X - p.X) * q2d.X + (q0.Y - p.Y) * q2d.Y;
        if (denominator == 0) {
            return u;
        }
        double root = u - numerator / denominator;
        if (double.IsNaN(root) || double.IsInfinity(root)) {
            return u;
        }
        if (root < 0) {
            return 0;
        }
        if (root > 1) {
            return 1;
        }
        return root;
    }

    /// <summary>
    /// De Casteljau evaluation for any degree. It works on a copy, so the control points are not
    /// changed; it is used here on cubics and on their derivatives.
    /// </summary>
    private static Vec Bezier(Vec[] v, double t)
    {
        var q = new Vec[v.Length];
        for (int i = 0; i < v.Length; i++) {
            q[i] = v[i];
        }
        int n = v.Length - 1;
        for (int k = 1; k <= n; k++) {
            for (int i = 0; i <= n - k; i++) {
                q[i] = q[i] * (1 - t) + q[i + 1] * t;
            }
        }
        return q[0];
    }

    /// <summary>
    /// Cubic Bernstein basis functions.
    /// </summary>
    private static double B0(double u) { double t = 1 - u; return t * t * t; }
    private static double B1(double u) { double t = 1 - u; return 3 * u * t * t; }
    private static double B2(double u) { double t = 1 - u; return 3 * u * u * t; }
    private static double B3(double u) { return u * u * u; }

    private static Vec LeftTangent(List<Vec> d, int end) => Normalize(d[end + 1] - d[end]);
    private static Vec RightTangent(List<Vec> d, int end) => Normalize(d[end - 1] - d[end]);
    /// <summary>
    /// Works out to (d[c−1] − d[c+1]) / 2, normalised, which points backward along the path. It
    /// needs a neighbour on each side.
    /// </summary>
    private static Vec CenterTangent(List<Vec> d, int center) =>
        Normalize(new Vec(((d[center - 1] - d[center]).X + (d[center] - d[center + 1]).X) / 2,
            ((d[center - 1] - d[center]).Y + (d[center] - d[center + 1]).Y) / 2));

    /// <summary>
    /// Vectors shorter than 1e-12 become zero instead of dividing by almost nothing.
    /// </summary>
    private static Vec Normalize(Vec v)
    {
        double len = v.Len;
        if (len < 1e-12) {
            return new Vec(0, 0);
        }
        return new Vec(v.X / len, v.Y / len);
    }

    /// <summary>
    /// Gives each sample its share of the polyline length, from 0 to 1. If the total is about zero,
    /// all values stay 0.
    /// </summary>
    private static double[] ChordLengthParameterize(List<Vec> d, int first, int last)
    {
        int count = last - first + 1;
        var u = new double[count];
        for (int i = first + 1; i <= last; i++) {
            u[i - first] = u[i - first - 1] + (d[i] - d[i - 1]).Len;
        }
        double total = u[count - 1];
        if (total < 1e-12) {
            return u;
        }
        for (int i = 1; i < count; i++) {
            u[i] /= total;
        }
        return u;
    }

    /// <summary>
    /// Returns the largest squared distance over the interior samples. Ties go to the later sample,
    /// and with no interior samples the split defaults to the middle.
    /// </summary>
    private static double ComputeMaxError(List<Vec> d, int first, int last, Vec[] bez, double[] u, out int splitPoint)
    {
        splitPoint = first + (last - first + 1) / 2;
        double maxDistance = 0;
        for (int i = first + 1; i < last; i++) {
            Vec p = Bezier(bez, u[i - first]);
            double distance = (p - d[i]).Len2;
            if (distance >= maxDistance) {
                maxDistance = distance;
                splitPoint = i;
            }
        }
        return maxDistance;
    }

    /// <summary>
    /// The number of pieces is the control-polygon length divided by 2, rounded up and capped at
    /// 2048. A polygon of length 9 gives 5 pieces, sampled at t = 0, 0.2, …, 1.
    /// </summary>
    private static void AppendCurve(List<StylusPoint> output, Vec[] bez, bool includeStart)
    {
        double chord = (bez[1] - bez[0]).Len + (bez[2] - bez[1]).Len + (bez[3] - bez[2]).Len;
        int pieces = 1;
        if (double.IsFinite(chord) && chord > SamplePx) {
            pieces = (int)System.Math.Ceiling(chord / SamplePx);
        }
        if (pieces > 2048) {
            pieces = 2048;
        }
        for (int i = includeStart ? 0 : 1; i <= pieces; i++) {
            Vec p = Bezier(bez, (double)i / pieces);
            if (output.Count > 0 && Distance2(output[^1], p) < MinRadius) {
                continue;
            }
            output.Add(new StylusPoint(p.X, p.Y, Body));
        }
    }

    private static double Distance2(StylusPoint a, StylusPoint b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    private static double Distance2(StylusPoint a, Vec b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }
}
