using System.Collections.Generic;
using System.IO;
using System.Windows.Ink;
using System.Windows.Media.Imaging;

namespace CalmeFen.Pages;

/// <summary>
/// The board's pages: the strokes of each page and its optional PNG background (an imported
/// courseware page), with the index of the page on the main canvas. Strokes of the shown page
/// live on the canvas; the window writes them back here before it leaves the page.
/// </summary>
internal sealed class InkPageStore
{
    private readonly List<List<Stroke>> _strokes = new();
    private readonly List<byte[]?> _backgrounds = new();

    /// <summary>A new board starts on one empty page, as the window's image and text stores do.</summary>
    public InkPageStore() => AddEmptyPage();

    public int Count => _strokes.Count;

    public int CurrentIndex { get; set; }

    public List<Stroke> StrokesOn(int pageIndex) => _strokes[pageIndex];

    public void SetStrokes(int pageIndex, List<Stroke> strokes)
    {
        EnsureSlot(pageIndex);
        _strokes[pageIndex] = strokes;
    }

    public void Clear()
    {
        _strokes.Clear();
        _backgrounds.Clear();
        CurrentIndex = 0;
    }

    /// <summary>Back to one empty page, the current one.</summary>
    public void ResetToSingleEmptyPage()
    {
        Clear();
        AddEmptyPage();
    }

    public void AddEmptyPage() => AddPage(new List<Stroke>(), null);

    public void AddPage(List<Stroke> strokes, byte[]? background)
    {
        SyncBackgroundCount();
        _strokes.Add(strokes);
        _backgrounds.Add(background);
    }

    public void InsertPage(int index, List<Stroke> strokes, byte[]? background)
    {
        SyncBackgroundCount();
        _strokes.Insert(index, strokes);
        _backgrounds.Insert(index, background);
    }

    /// <summary>Out-of-range indexes are ignored.</summary>
    public void RemoveAt(int index)
    {
        if (index < 0 || index >= _strokes.Count)
            return;
        SyncBackgroundCount();
        _strokes.RemoveAt(index);
        _backgrounds.RemoveAt(index);
    }

    /// <summary>Adds empty pages until <paramref name="pageIndex"/> exists.</summary>
    public void EnsureSlot(int pageIndex)
    {
        while (_strokes.Count <= pageIndex)
            AddEmptyPage();
    }

    /// <summary>Pads or trims the background list to the page count.</summary>
    public void SyncBackgroundCount()
    {
        while (_backgrounds.Count < _strokes.Count)
            _backgrounds.Add(null);
        if (_backgrounds.Count > _strokes.Count)
            _backgrounds.RemoveRange(_strokes.Count, _backgrounds.Count - _strokes.Count);
    }

    public byte[]? BackgroundPngOn(int pageIndex) =>
        pageIndex >= 0 && pageIndex < _backgrounds.Count ? _backgrounds[pageIndex] : null;

    public bool HasBackground(int pageIndex) => BackgroundPngOn(pageIndex) is { Length: > 0 };

    public bool AnyBackgrounds()
    {
        foreach (var b in _backgrounds)
            if (b is { Length: > 0 })
                return true;
        return false;
    }

    public bool AnyStrokes()
    {
        foreach (var s in _strokes)
            if (s.Count > 0)
                return true;
        return false;
    }

    /// <summary>
    /// The page background as a frozen bitmap, decoded at <paramref name="decodePixelWidth"/>
    /// when given (thumbnails); null without a background or when it can't be decoded.
    /// </summary>
    public BitmapSource? DecodeBackground(int pageIndex, int decodePixelWidth = 0)
    {
        var png = BackgroundPngOn(pageIndex);
        if (png is not { Length: > 0 })
            return null;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = new MemoryStream(png);
            bi.CacheOption = BitmapCacheOption.OnLoad;
            if (decodePixelWidth > 0)
                bi.DecodePixelWidth = decodePixelWidth;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("InkPageStore.DecodeBackground", ex);
            return null;
        }
    }
}
