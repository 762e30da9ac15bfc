/*
 * Identifies board project files by their extension and supplies the file-dialog patterns. The
 * extension match ignores case.
 */
using System;
using System.IO;

namespace CalmeFen;

/// <summary>
/// 白板工程文件扩展名与对话框过滤。
/// 新建与打开均使用 <c>.xsboard</c>。
/// </summary>
internal static class BoardDocumentFormats
{
    /// <summary>白板工程文件扩展名。</summary>
    public const string PrimaryExtension = ".xsboard";

    public static string OpenDialogFilterPattern => "*.xsboard";

    public static string SaveBoardFilterPattern => "*.xsboard";

    public static bool IsBoardDocumentPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        // A null or empty path, or a path with no extension, returns false.
        return IsBoardFileExtension(Path.GetExtension(path));
    }

    public static bool IsBoardFileExtension(string? ext)
    {
        if (string.IsNullOrEmpty(ext))
            return false;
        // Lower-casing first means ".XSBOARD" also matches.
        ext = ext.ToLowerInvariant();
        return ext == PrimaryExtension;
    }
}
