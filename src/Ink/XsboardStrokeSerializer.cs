using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Shapes;

namespace CalmeFen.Ink;

/// <summary>
/// Turns strokes into the saved form (<see cref="StrokeDto"/>) and back, and reads and writes the
/// .xsboard document (a <see cref="DocumentDto"/> as JSON).
/// </summary>
internal static class XsboardStrokeSerializer
{
    /// <summary>Property key of the signing phone's id on a signature stroke.</summary>
    private static readonly Guid SignatureClientKey = new("7d1f6a52-3c84-4b0e-9e21-5a6c0f8d2b41");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public static void TagSignatureClient(Stroke stroke, string clientId) =>
        stroke.AddPropertyData(SignatureClientKey, clientId);

    public static string? GetSignatureClientId(Stroke stroke) =>
        stroke.ContainsPropertyData(SignatureClientKey)
            ? stroke.GetPropertyData(SignatureClientKey) as string
            : null;

    public static List<StrokeDto> StrokesToDtos(IEnumerable<Stroke>? strokes)
    {
        var list = new List<StrokeDto>();
        if (strokes == null)
            return list;
        foreach (var s in strokes)
        {
            var da = s.DrawingAttributes;
            var points = new List<StrokePointDto>(s.StylusPoints.Count);
            foreach (var p in s.StylusPoints)
                points.Add(new StrokePointDto { X = (float)p.X, Y = (float)p.Y, P = p.PressureFactor });
            list.Add(new StrokeDto
            {
                Points = points,
                ColorArgb = ((uint)da.Color.A << 24) | ((uint)da.Color.R << 16) | ((uint)da.Color.G << 8) | da.Color.B,
                Width = (float)da.Width,
                Height = (float)da.Height,
                IsHighlighter = da.IsHighlighter,
                IgnorePressure = da.IgnorePressure,
                FitToCurve = da.FitToCurve,
                RectangleTip = da.StylusTip == StylusTip.Rectangle,
                SignatureClientId = GetSignatureClientId(s),
                ShapeGroupId = ShapeStrokeMetadata.GetGroupId(s)
            });
        }

        return list;
    }

    /// <summary>
    /// Strokes of a saved page. Strokes without points are skipped; a size under 0.05 DIP falls
    /// back to 2 DIP, the smallest the ink engine draws being above zero.
    /// </summary>
    public static List<Stroke> PageDtoToStrokes(PageDto? page)
    {
        var list = new List<Stroke>();
        if (page?.Strokes == null)
            return list;
        foreach (var dto in page.Strokes)
        {
            if (dto?.Points is not { Count: > 0 })
                continue;
            var points = new StylusPointCollection(dto.Points.Count);
            foreach (var p in dto.Points)
                points.Add(new StylusPoint(p.X, p.Y, Math.Clamp(p.P, 0f, 1f)));
            uint c = dto.ColorArgb;
            var da = new DrawingAttributes
            {
                Color = Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c),
                Width = dto.Width >= 0.05f ? dto.Width : 2,
                Height = dto.Height >= 0.05f ? dto.Height : 2,
                IsHighlighter = dto.IsHighlighter,
                IgnorePressure = dto.IgnorePressure,
                FitToCurve = dto.FitToCurve,
                StylusTip = dto.RectangleTip ? StylusTip.Rectangle : StylusTip.Ellipse
            };
            var stroke = new Stroke(points, da);
            if (dto.SignatureClientId != null)
                TagSignatureClient(stroke, dto.SignatureClientId);
            if (dto.ShapeGroupId is { } gid)
                ShapeStrokeMetadata.TagAsShapeGroup(new[] { stroke }, gid);
            list.Add(stroke);
        }

        return list;
    }

    /// <summary>Writes the document to a temporary file beside the target, then moves it over.</summary>
    public static void WriteDocument(string path, DocumentDto document)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(document, JsonOpts));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Reads a document; throws on a missing or unreadable file, and on one that is not a board document.</summary>
    public static DocumentDto ReadDocument(string path)
    {
        var doc = JsonSerializer.Deserialize<DocumentDto>(File.ReadAllText(path), JsonOpts);
        return doc ?? throw new InvalidDataException("Not a board document: " + path);
    }
}
