/*
 * Classifies import paths as PDF or PowerPoint by file extension alone, ignoring case.
 */
using System;
using System.IO;

namespace CalmeFen.Courseware;

/// <summary>
/// Courseware import file extensions and classification.
/// </summary>
internal static class CoursewareFile
{
    public static bool IsPdf(string path) =>
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both .ppt and .pptx count, and the file's contents are never inspected.
    /// </summary>
    public static bool IsPowerPoint(string path)
    {
        var ext = Path.GetExtension(path);
        return string.Equals(ext, ".ppt", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(ext, ".pptx", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCourseware(string path) => IsPdf(path) || IsPowerPoint(path);
}
