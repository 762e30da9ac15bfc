/*
 * Stores the latest meeting ink state, a current page index and a list of pages, as one JSON file
 * under the app's local data folder. Load, save and delete all catch their own exceptions and
 * report them to CrashLogger, so a failure appears to callers as null or as nothing happening.
 * HasInk reads the file from disk on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CalmeFen.Ink;

namespace CalmeFen;

/// <summary>
/// Last meeting ink snapshot (pages + strokes).
/// </summary>
internal static class MeetingSessionSnapshotStore {
    internal sealed class SnapshotDto {
        public int CurrentIndex { get; set; }
        public List<PageDto>? Pages { get; set; }
    }

    /// <summary>
    /// Case-insensitive property names let files whose property casing differs from the DTO still
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    private static string FilePath =>
        AppLocalDataPaths.Combine("meeting-session.json");

    internal static bool HasInk() => SnapshotHasInk(TryLoad());

    internal static SnapshotDto? TryLoad() {
        try {
            string path = FilePath;
            if (!File.Exists(path)) return null;
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<SnapshotDto>(json, JsonOpts);
        } catch (Exception ex) {
            CrashLogger.LogException("MeetingSessionSnapshotStore.TryLoad", ex);
            return null;
        }
    }

    /// <summary>
    /// Each save fully overwrites the previous file and creates the folder first if it is missing.
    /// </summary>
    internal static void Save(SnapshotDto snapshot) {
        try {
            string path = FilePath;
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(snapshot, JsonOpts));
        } catch (Exception ex) {
            CrashLogger.LogException("MeetingSessionSnapshotStore.Save", ex);
        }
    }

    internal static void Delete() {
        try {
            string path = FilePath;
            if (File.Exists(path)) File.Delete(path);
        } catch (Exception ex) {
            CrashLogger.LogException("MeetingSessionSnapshotStore.Delete", ex);
        }
    }

    internal static bool SnapshotHasInk(SnapshotDto? dto) {
        // Returns true only if some page has at least one stroke; a null snapshot, null page list,
        // null stroke list or all-empty pages give false.
        return dto?.Pages?.Any(p => p.Strokes?.Count > 0) == true;
    }
}
