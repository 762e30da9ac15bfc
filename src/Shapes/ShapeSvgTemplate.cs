/*
 * Loads SVG outline data from templates embedded in the assembly and turns it into frozen WPF
 * geometries with nonzero filling, caching results per template file name. ReadEmbeddedSvg feeds
 * ExtractOutlinePathData (one outline) or ExtractAllPathData (every path), and ParsePathData
 * parses each d string. Callers then pass the cached geometries to MapGeometriesToRect, which
 * places them in a canvas rectangle through one bounding-box transform from CreateMapTransform.
 * FlattenToPoints and FlattenToPointPaths turn a geometry into polylines, either joined into one
 * list or one list per figure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Point = System.Windows.Point;

namespace CalmeFen.Shapes;

/// <summary>
/// 形状参考 SVG 加载与坐标映射：读取嵌入模板中 path 的 d 属性，
/// 再经 Geometry.Transform 将 SVG 用户坐标从原始包围盒线性映射到画布包围矩形，实现放大 / 缩小。
/// </summary>
internal static class ShapeSvgTemplate
{
    /// <summary>
    /// Keys ignore case, so "Star.svg" and "star.svg" share an entry; stored values are frozen by
    /// ParsePathData, so callers can share them.
    /// </summary>
    private static readonly Dictionary<string, Geometry> RefGeometryCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kept apart from RefGeometryCache, so a template loaded both ways is parsed twice into
    /// independent geometries.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<Geometry>> RefPathListCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 返回参考 SVG 内首条 class 含 cls-1 的轮廓 path 的几何（无则取最后一条 path），用于包围盒与缩放。
    /// </summary>
    internal static Geometry LoadRefGeometry(string templateFileName)
    {
        if (RefGeometryCache.TryGetValue(templateFileName, out var cached))
        {
            return cached;
        }

        // If the resource or its path data cannot be read, the exception propagates before
        // anything is cached, so a later call tries again.
        var svg = ReadEmbeddedSvg(templateFileName);
        var g = ParsePathData(ExtractOutlinePathData(svg));
        RefGeometryCache[templateFileName] = g;
        return g;
    }

    /// <summary>
    /// 按 SVG 文档顺序返回各条 path 的几何；无包围盒过滤。
    /// </summary>
    internal static IReadOnlyList<Geometry> LoadRefPathGeometries(string templateFileName)
    {
        if (RefPathListCache.TryGetValue(templateFileName, out var cachedList))
        {
            return cachedList;
        }

        var svg = ReadEmbeddedSvg(templateFileName);
        // ToList runs the parse once, so the cached list holds finished geometries rather than a
        // lazy query.
        var all = ExtractAllPathData(svg)
            .Select(ParsePathData)
            .ToList();
        RefPathListCache[templateFileName] = all;
        return all;
    }

    /// <summary>
    /// 所有参考轮廓包围盒的并集（忽略退化 path）。
    /// </summary>
    internal static Rect GetUnionBounds(IReadOnlyList<Geometry> sources)
    {
        var combined = Rect.Empty;
        foreach (var g in sources)
        {
            var b = g.Bounds;
            // A zero-height horizontal line is skipped here; if every source is skipped, the
            // result stays Rect.Empty.
            if (b.Width < 1e-6 || b.Height < 1e-6)
            {
                continue;
            }

            // The first usable box seeds the union, and later boxes widen it.
            combined = combined.IsEmpty ? b : Rect.Union(combined, b);
        }

        return combined;
    }

    /// <summary>
    /// 单条几何到目标矩形的 Transform 映射（可选保持宽高比）。
    /// </summary>
    internal static Geometry MapToRect(Geometry source, Rect r, bool preserveAspectRatio = true)
    {
        return MapGeometriesToRect(new[] { source }, r, preserveAspectRatio);
    }

    /// <summary>
    /// 多条轮廓：用合并包围盒做一次线性映射，各 path 共用同一 Transform，保证形变一致。
    /// 只有一条轮廓时返回其带变换的副本；多条时包装进 GeometryGroup。
    /// </summary>
    internal static Geometry MapGeometriesToRect(
        IReadOnlyList<Geometry> sources,
        Rect r,
        bool preserveAspectRatio = true)
    {
        if (sources.Count == 0)
        {
            return Geometry.Empty;
        }

        // A single source skips the degenerate filter, but the size check below still rejects it;
        // Rect.Empty's infinite negative width also fails that check.
        var bounds = sources.Count == 1 ? sources[0].Bounds : GetUnionBounds(sources);
        if (bounds.Width < 1e-6 || bounds.Height < 1e-6)
        {
            return Geometry.Empty;
        }

        var transform = CreateMapTransform(bounds, r, preserveAspectRatio);
        if (sources.Count == 1)
        {
            // Cached sources are frozen and cannot take a Transform, so the transform is set on a
            // clone.
            var single = sources[0].CloneCurrentValue();
            single.Transform = transform;
            single.Freeze();
            return single;
        }

        // Every child gets the same transform, so the gaps between paths scale with them and their
        // relative placement is kept.
        var group = new GeometryGroup();
        foreach (var src in sources)
        {
            var clone = src.CloneCurrentValue();
            clone.Transform = transform;
            group.Children.Add(clone);
        }

        group.Freeze();
        return group;
    }

    /// <summary>
    /// 由轮廓包围盒线性映射到目标矩形：平移 → 缩放 → 平移，并支持 PreserveAspectRatio 居中适配。
    /// </summary>
    private static Transform CreateMapTransform(Rect bounds, Rect r, bool preserveAspectRatio)
    {
        // Example: bounds 0,0,100x50 into r 10,10,200x200 gives stretches 2 and 4; with aspect
        // kept both become 2, scaled size 200x100, offsets 10 and 10+(200-100)/2=60, so (0,0) maps
        // to (10,60) and (100,50) to (210,160).
        var stretchX = r.Width / bounds.Width;
        var stretchY = r.Height / bounds.Height;
        if (preserveAspectRatio)
        {
            stretchX = stretchY = Math.Min(stretchX, stretchY);
        }

        var scaledW = bounds.Width * stretchX;
        var scaledH = bounds.Height * stretchY;
        var offsetX = r.Left + (r.Width - scaledW) / 2;
        var offsetY = r.Top + (r.Height - scaledH) / 2;

        var tg = new TransformGroup();
        // Children apply in order: the box corner moves to the origin first, so scaling does not
        // also scale the box's original offset.
        tg.Children.Add(new TranslateTransform(-bounds.Left, -bounds.Top));
        tg.Children.Add(new ScaleTransform(stretchX, stretchY));
        tg.Children.Add(new TranslateTransform(offsetX, offsetY));
        tg.Freeze();
        return tg;
    }

    private static Geometry ParsePathData(string pathData)
    {
        var geom = Geometry.Parse(pathData);
        if (geom is PathGeometry pg)
        {
            // 参考 SVG path 无 fill-rule 属性，解析器默认为 EvenOdd；改用非零绕组，
            // 避免自交区域被渲染为镂空。
            pg.FillRule = FillRule.Nonzero;
        }
        else if (geom is StreamGeometry sg)
        {
            // Geometry.Parse can return either type, so both branches set the same rule.
            sg.FillRule = FillRule.Nonzero;
        }

        // Freezing makes the geometry read-only, which lets the caches hand the same instance to
        // every caller.
        geom.Freeze();
        return geom;
    }

    /// <summary>
    /// 将几何离散化为单一点列（各轮廓依次拼接），首末点不重合时补上首点闭合。
    /// </summary>
    internal static IReadOnlyList<Point> FlattenToPoints(Geometry geometry, double flatness)
    {
        // Absolute tolerance means flatness is a maximum distance in coordinate units, not a
        // fraction of the geometry's size.
        var flattened = geometry.GetFlattenedPathGeometry(flatness, ToleranceType.Absolute);
        var result = new List<Point>();

        foreach (var figure in flattened.Figures)
        {
            // Figures are appended with no separator, so the list jumps straight from one
            // contour's last point to the next contour's start.
            result.Add(figure.StartPoint);
            foreach (var seg in figure.Segments)
            {
                if (seg is PolyLineSegment pls)
                {
                    result.AddRange(pls.Points);
                }
                else if (seg is LineSegment ls)
                {
                    result.Add(ls.Point);
                }
            }
        }

        // Closing compares only the very first and last points, within 0.01; an empty geometry or
        // a single point returns unchanged.
        if (result.Count > 1 && (result[0] - result[^1]).Length > 1e-2)
        {
            result.Add(result[0]);
        }

        return result;
    }

    /// <summary>
    /// 将几何离散化为<b>逐条轮廓</b>的点列：每个 PathFigure 对应一条独立列表；闭合轮廓首末不重合时补上首点，
    /// 少于两点的轮廓丢弃。与 <see cref="FlattenToPoints"/> 不同，本方法<b>不拼接</b>所有轮廓。
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<Point>> FlattenToPointPaths(Geometry geometry, double flatness)
    {
        var flattened = geometry.GetFlattenedPathGeometry(flatness, ToleranceType.Absolute);
        var paths = new List<IReadOnlyList<Point>>();

        foreach (var figure in flattened.Figures)
        {
            // Each figure starts its own list, so contours stay separate.
            var temp = new List<Point> { figure.StartPoint };
            foreach (var seg in figure.Segments)
            {
                if (seg is PolyLineSegment pls)
                {
                    temp.AddRange(pls.Points);
                }
                else if (seg is LineSegment ls)
                {
                    temp.Add(ls.Point);
                }
            }

            // Open figures keep their ends as they are; only closed figures get the start point
            // repeated.
            if (figure.IsClosed && temp.Count > 1 && (temp[0] - temp[^1]).Length > 1e-2)
            {
                temp.Add(temp[0]);
            }

            // A figure with no segments yields one point and is dropped.
            if (temp.Count >= 2)
            {
                paths.Add(temp);
            }
        }

        return paths;
    }

    private static string ReadEmbeddedSvg(string templateFileName)
    {
        var asm = typeof(ShapeSvgTemplate).Assembly;
        // 嵌入资源名带命名空间与目录前缀，只按 `templates.<文件名>` 后缀匹配。
        var name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("templates." + templateFileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("SVG template not found: " + templateFileName);
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Cannot open SVG template stream: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// 从模板中取<b>首条</b> class 含 cls-1 且 d 非空的 path，返回其 d；
    /// 无匹配时退回最后一条 path 的 d。
    /// </summary>
    private static string ExtractOutlinePathData(string svgText)
    {
        // Malformed XML throws here.
        var doc = XDocument.Parse(svgText);
        // Matching on the local name finds path elements whatever XML namespace the SVG declares.
        var paths = doc.Descendants()
            .Where(e => e.Name.LocalName == "path")
            .ToList();

        if (paths.Count == 0)
        {
            throw new InvalidOperationException("SVG template contains no path elements.");
        }

        foreach (var p in paths)
        {
            var cls = (string?)p.Attribute("class");
            // This is a substring test, so a class such as "cls-10" also counts as a match.
            if (cls != null && cls.Contains("cls-1", StringComparison.Ordinal))
            {
                var dAttr = (string?)p.Attribute("d");
                if (!string.IsNullOrWhiteSpace(dAttr))
                {
                    return dAttr;
                }
            }
        }

        // Only the last path is tried as a fallback; if its d is blank this throws, even when
        // earlier paths have data.
        var last = paths[^1];
        var fallback = (string?)last.Attribute("d");
        if (string.IsNullOrWhiteSpace(fallback))
        {
            throw new InvalidOperationException("SVG template path has no d attribute.");
        }

        return fallback;
    }

    /// <summary>
    /// 取模板中<b>全部</b> path 的非空 d 属性（文档顺序），不作包围盒或尺寸筛选。
    /// </summary>
    private static IReadOnlyList<string> ExtractAllPathData(string svgText)
    {
        var doc = XDocument.Parse(svgText);
        var paths = doc.Descendants()
            .Where(e => e.Name.LocalName == "path")
            .ToList();

        if (paths.Count == 0)
        {
            throw new InvalidOperationException("SVG template contains no path elements.");
        }

        // Paths with a blank d are skipped, and an error is raised only when none of them has
        // data.
        var result = new List<string>(paths.Count);
        foreach (var el in paths)
        {
            var d = (string?)el.Attribute("d");
            if (!string.IsNullOrWhiteSpace(d))
            {
                result.Add(d);
            }
        }

        if (result.Count == 0)
        {
            throw new InvalidOperationException("SVG template path has no d attribute.");
        }

        return result;
    }
}
