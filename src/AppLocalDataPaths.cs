/*
 * Resolves paths under the application's local data root. The root is AppSettings.IsolatedHome
 * when set, otherwise a folder under LocalApplicationData, and it is created on demand. For
 * example, Combine("data", "x.txt") returns root\data\x.txt.
 */
using System;
using System.IO;

namespace CalmeFen;

/// <summary>
/// 应用数据根目录（与安装目录分离，勿放进用户「文档」文件夹）。
/// 路径：<c>%LocalAppData%\XS Board\</c>。
/// </summary>
internal static class AppLocalDataPaths
{
    public static string RootFolderName => "XS Board";

    /// <summary>如 <c>C:\Users\用户名\AppData\Local\XS Board\</c>。</summary>
    public static string GetRootDirectory(bool ensureExists = true)
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var root = AppSettings.IsolatedHome ?? Path.Combine(baseDir, RootFolderName);
        if (ensureExists && !Directory.Exists(root))
            Directory.CreateDirectory(root);

        return root;
    }

    /// <param name="segments">相对根目录的路径段，如 "data", "crash-log.txt"。</param>
    public static string Combine(params string[] segments)
    {
        // The root always goes in slot 0, ahead of the caller's segments; calling GetRootDirectory
        // here also creates the root if it is missing.
        var all = new string[segments.Length + 1];
        all[0] = GetRootDirectory();
        Array.Copy(segments, 0, all, 1, segments.Length);
        return Path.Combine(all);
    }
}
