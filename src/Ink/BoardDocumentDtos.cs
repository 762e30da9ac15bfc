using System.Collections.Generic;

namespace CalmeFen.Ink;

// The .xsboard board document and the classroom and meeting snapshots are these types written as
// JSON (System.Text.Json, property names as declared). Sizes are floats: DIP on the canvas that
// was saved, so a load on another canvas size can rescale.

/// <summary>A whole board: its pages, and the board-in-board panel's pages when it held ink.</summary>
internal sealed class DocumentDto
{
    public List<PageDto>? Pages { get; set; }

    public BoardInBoardDto? BoardInBoard { get; set; }
}

/// <summary>One board page.</summary>
internal sealed class PageDto
{
    public List<StrokeDto>? Strokes { get; set; }

    /// <summary>The page background (an imported courseware page) as PNG, base64.</summary>
    public string? BackgroundImagePngBase64 { get; set; }

    public float? CanvasWidthDip { get; set; }
    public float? CanvasHeightDip { get; set; }

    /// <summary>The meeting page's projection size; null on board pages.</summary>
    public float? ProjectionWidthDip { get; set; }
    public float? ProjectionHeightDip { get; set; }

    public List<PageImageDto>? Images { get; set; }
    public List<PageTextDto>? Texts { get; set; }
}

/// <summary>One ink stroke: its points and drawing attributes.</summary>
internal sealed class StrokeDto
{
    public List<StrokePointDto>? Points { get; set; }

    /// <summary>Colour as 0xAARRGGBB.</summary>
    public uint ColorArgb { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public bool IsHighlighter { get; set; }
    public bool IgnorePressure { get; set; }
    public bool FitToCurve { get; set; }
    public bool RectangleTip { get; set; }

    /// <summary>The phone that wrote a signature stroke; null on other strokes.</summary>
    public string? SignatureClientId { get; set; }

    /// <summary>The vector shape the stroke belongs to, when it is one of several.</summary>
    public Guid? ShapeGroupId { get; set; }
}

internal sealed class StrokePointDto
{
    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>Pressure, 0 to 1.</summary>
    public float P { get; set; } = 0.5f;
}

/// <summary>A picture on a page, as PNG, base64.</summary>
internal sealed class PageImageDto
{
    public Guid Id { get; set; }
    public string? PngBase64 { get; set; }
    public float CenterX { get; set; }
    public float CenterY { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float AngleDegrees { get; set; }
    public int ZIndex { get; set; }
    public bool IsAboveInk { get; set; }
}

/// <summary>A text box on a page.</summary>
internal sealed class PageTextDto
{
    public Guid Id { get; set; }
    public string? Text { get; set; }
    public float CenterX { get; set; }
    public float CenterY { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float AngleDegrees { get; set; }
    public int ZIndex { get; set; }
    public bool IsAboveInk { get; set; }
    public string? FontFamily { get; set; }
    public float FontSize { get; set; }
    public bool FontBold { get; set; }
    public uint ColorArgb { get; set; }
}

/// <summary>The board-in-board panel: one stroke list per page.</summary>
internal sealed class BoardInBoardDto
{
    public int CurrentPageIndex { get; set; }
    public float? CanvasWidthDip { get; set; }
    public float? CanvasHeightDip { get; set; }
    public List<List<StrokeDto>>? Pages { get; set; }
}
