/*
 * Keeps a paged list of ink strokes along with the current page index and the canvas size in DIPs.
 * A new or reset session starts with one empty page at index 0.
 */
using System.Collections.Generic;

namespace CalmeFen.BoardInBoard;

/// <summary>
/// 白板内分页笔迹会话：按页保存笔迹，并记录当前页与画布尺寸。页数有上限，避免单次会话页数过多。
/// </summary>
internal sealed class BoardInBoardSession
{
    public const int MaxPages = 50;

    public List<List<System.Windows.Ink.Stroke>> Pages { get; } = new() { new List<System.Windows.Ink.Stroke>() };

    public int CurrentPageIndex { get; set; }

    public double CanvasWidthDip { get; set; }

    public double CanvasHeightDip { get; set; }

    public bool HasAnyStrokes()
    {
        foreach (var page in Pages)
        {
            foreach (var s in page)
            {
                // A stroke with zero stylus points does not count, so pages holding only such
                // strokes report no ink.
                if (s.StylusPoints.Count > 0)
                    return true;
            }
        }

        return false;
    }

    public bool HasPages => Pages.Count > 0;

    public void Reset()
    {
        Pages.Clear();
        Pages.Add(new List<System.Windows.Ink.Stroke>());
        CurrentPageIndex = 0;
        CanvasWidthDip = 0;
        CanvasHeightDip = 0;
    }

    /// <summary>确保页列表长度足以容纳目标页（不足时补空列表）。</summary>
    public void EnsurePageSlot(int pageIndex)
    {
        // Pads with empty pages: index 3 on a one-page list adds three pages. A negative or
        // already covered index adds none.
        while (Pages.Count <= pageIndex)
            Pages.Add(new List<System.Windows.Ink.Stroke>());
    }
}
