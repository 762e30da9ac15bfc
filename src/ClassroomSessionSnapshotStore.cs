/*
 * Stores the whole-classroom standby snapshot as one JSON file under the local data root. Load,
 * save and delete each catch and log their own exceptions, returning null, false or nothing
 * instead of throwing. HasContent reads and parses the file each time it is called, then checks
 * whether it holds any board content.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Ink;
using CalmeFen.Ink;

namespace CalmeFen
{
    /// <summary>
    /// 整课待机快照的本地存储（<c>classroom-session.json</c>）。
    /// </summary>
    internal static class ClassroomSessionSnapshotStore
    {
        static string FilePath => AppLocalDataPaths.Combine("classroom-session.json");

        internal static bool FileExists()
        {
            try
            {
                return File.Exists(FilePath);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("ClassroomSessionSnapshotStore.FileExists", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads and deserializes the whole file each time; a missing or unreadable file counts as
        /// no content.
        /// </summary>
        internal static bool HasContent() => SnapshotHasContent(TryLoad());

        internal static SnapshotDto? TryLoad()
        {
            try
            {
                var path = FilePath;
                if (!File.Exists(path))
                    return null;
                string json = File.ReadAllText(path);
                // The result can be null when the file holds JSON null.
                return JsonSerializer.Deserialize<SnapshotDto>(json, JsonOpts);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("ClassroomSessionSnapshotStore.TryLoad", ex);
                return null;
            }
        }

        internal static void Save(SnapshotDto snapshot)
        {
            try
            {
                var path = FilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string json = JsonSerializer.Serialize(snapshot, JsonOpts);
                // Overwrites any previous snapshot in full.
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("ClassroomSessionSnapshotStore.Save", ex);
            }
        }

        internal static void Delete()
        {
            try
            {
                var path = FilePath;
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("ClassroomSessionSnapshotStore.Delete", ex);
            }
        }

        internal static bool SnapshotHasContent(SnapshotDto? dto)
        {
            // The board-in-board strokes are checked first; the pages are checked only when the
            // board has none.
            if (BoardInBoardHasStrokes(dto?.Document?.BoardInBoard))
                return true;
            var pages = dto?.Document?.Pages;
            if (pages == null)
                return false;
            // A page counts when it has any strokes, images or texts, or a non-empty background
            // image.
            return pages.Any(p =>
                (p.Strokes != null && p.Strokes.Count > 0)
                || (p.Images != null && p.Images.Count > 0)
                || (p.Texts != null && p.Texts.Count > 0)
                || !string.IsNullOrEmpty(p.BackgroundImagePngBase64));
        }

        static bool BoardInBoardHasStrokes(CalmeFen.Ink.BoardInBoardDto? board)
        {
            if (board?.Pages == null) return false;
            foreach (var page in board.Pages)
            {
                if (page == null) continue;
                foreach (var stroke in page)
                {
                    // A stroke counts only if it has at least one point; null pages and null
                    // strokes are skipped.
                    if (stroke?.Points is { Count: > 0 })
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Property names are matched case-insensitively on read, and output is written without
        /// indentation.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true
        };

        internal sealed class SnapshotDto
        {
            public int CurrentIndex { get; set; }

            public DocumentDto? Document { get; set; }
        }
    }
}
