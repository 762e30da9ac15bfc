/*
 * Persists meeting-mode layout values and the remembered Wi-Fi boards with their last known
 * addresses in meeting-setup.json under the app's local data folder. Every public member reads the
 * data through Load, and every read or write of the cache and the file happens under the Gate
 * lock. The first Load reads the file, clamps the layout values, removes duplicate board names,
 * drops any address whose board is not remembered or whose host is not IPv4, and caches the
 * result. After that the file is not read again. Mutators change the cached Payload in place and
 * then Write serializes the whole payload. Read and write errors are logged and otherwise ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CalmeFen.HidDevice;

namespace CalmeFen;

internal static class MeetingSetupStore
{
    /// <summary>
    /// EdgeRailY is a fraction from 0 to 1. The preview width ranges from 280 to 480, and its
    /// default equals the minimum.
    /// </summary>
    internal const double DefaultEdgeRailY = 0.5;
    internal const double PagePreviewWidthMin = 280;
    internal const double PagePreviewWidthMax = 480;
    internal const double DefaultPagePreviewWidth = 280;

    /// <summary>
    /// Lock object that serializes all access to _cache and to the settings file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Names in the file are matched case-insensitively on read, and output is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Null until the first Load. After that it is replaced only by Load or by a successful Write.
    /// </summary>
    private static Payload? _cache;

    private static string FilePath => AppLocalDataPaths.Combine("meeting-setup.json");

    internal static double LoadEdgeRailY()
    {
        lock (Gate)
        {
            // Load already clamped the value when caching it. The value is clamped again here.
            return Math.Clamp(Load().EdgeRailY, 0.0, 1.0);
        }
    }

    internal static void SaveEdgeRailY(double y)
    {
        lock (Gate)
        {
            var payload = Load();
            payload.EdgeRailY = Math.Clamp(y, 0.0, 1.0);
            Write(payload);
        }
    }

    internal static double LoadPagePreviewWidth()
    {
        lock (Gate)
        {
            return Math.Clamp(Load().PagePreviewWidth, PagePreviewWidthMin, PagePreviewWidthMax);
        }
    }

    internal static void SavePagePreviewWidth(double width)
    {
        lock (Gate)
        {
            var payload = Load();
            var clamped = Math.Clamp(width, PagePreviewWidthMin, PagePreviewWidthMax);
            // Changes under half a pixel are not written. For example, with 300 stored, a request
            // of 300.3 does nothing, and a request of 600 is clamped to 480 and then written.
            if (Math.Abs(payload.PagePreviewWidth - clamped) < 0.5)
            {
                return;
            }

            payload.PagePreviewWidth = clamped;
            Write(payload);
        }
    }

    internal static IReadOnlyList<string> WifiBoardNames()
    {
        lock (Gate)
        {
            // Returns a copy, so callers cannot change the cached list.
            return new List<string>(Load().WifiBoards);
        }
    }

    internal static bool HasWifiBoard(string? name)
    {
        // Names are normalized outside the lock. A name that normalizes to null is never found.
        var normalized = WifiDeviceManager.NormalizeBoardInstanceName(name);
        if (normalized is null)
        {
            return false;
        }

        lock (Gate)
        {
            foreach (var b in Load().WifiBoards)
            {
                if (b.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static bool TryGetBoardAddress(string? name, out string host, out int port)
    {
        // On every false return, the out values are an empty host and port 27015.
        host = string.Empty;
        port = 27015;
        var normalized = WifiDeviceManager.NormalizeBoardInstanceName(name);
        if (normalized is null)
        {
            return false;
        }

        lock (Gate)
        {
            foreach (var item in Load().WifiBoardAddresses)
            {
                if (!normalized.Equals(item.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first entry with a matching name is checked, because Load keeps at most
                // one address per name. If that host does not parse, the method returns false.
                if (!WifiFdTouchClient.TryParseIpv4(item.Host, out var parsed))
                {
                    return false;
                }

                host = parsed;
                // A stored port of zero or less is reported as 27015.
                port = item.Port > 0 ? item.Port : 27015;
                return true;
            }
        }

        return false;
    }

    internal static void RememberBoardAddress(string? name, string host, int port)
    {
        var normalized = WifiDeviceManager.NormalizeBoardInstanceName(name);
        // The host must parse as IPv4, and the parsed form is what gets stored and compared.
        if (normalized is null || !WifiFdTouchClient.TryParseIpv4(host, out var ip))
        {
            return;
        }

        if (port <= 0)
        {
            port = 27015;
        }

        lock (Gate)
        {
            var payload = Load();
            // An address is stored only for a board already in WifiBoards, so RememberBoard has to
            // be called first.
            if (!ContainsName(payload.WifiBoards, normalized))
            {
                return;
            }

            foreach (var existing in payload.WifiBoardAddresses)
            {
                if (!normalized.Equals(existing.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // If the host and port are unchanged, the method returns without writing the file.
                if (ip.Equals(existing.Host, StringComparison.OrdinalIgnoreCase) && existing.Port == port)
                {
                    return;
                }

                existing.Host = ip;
                existing.Port = port;
                Write(payload);
                return;
            }

            // This is the first address for this board, so a new entry is appended.
            payload.WifiBoardAddresses.Add(new SavedWifiBoard
            {
                Name = normalized,
                Host = ip,
                Port = port,
            });
            Write(payload);
        }
    }

    /// <summary>
    /// Entries whose host is not IPv4 are skipped. Each remaining board takes the lock separately,
    /// so the file can be written once per changed board.
    /// </summary>
    internal static void UpdateSavedAddresses(IEnumerable<WifiMdnsEndpoint> boards)
    {
        foreach (var board in boards)
        {
            if (!WifiFdTouchClient.TryParseIpv4(board.Host, out _))
            {
                continue;
            }

            RememberBoardAddress(board.InstanceName, board.Host, board.Port);
        }
    }

    internal static void RememberBoard(string? name)
    {
        var normalized = WifiDeviceManager.NormalizeBoardInstanceName(name);
        if (normalized is null)
        {
            return;
        }

        lock (Gate)
        {
            var payload = Load();
            // Names are compared case-insensitively, so "Board" and "board" count as one entry.
            foreach (var existing in payload.WifiBoards)
            {
                if (existing.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            payload.WifiBoards.Add(normalized);
            Write(payload);
        }
    }

    /// <summary>用户在 Wi‑Fi 配对面板删除了设备时，连同已存地址一起清理。</summary>
    internal static void ForgetBoard(string? name)
    {
        var normalized = WifiDeviceManager.NormalizeBoardInstanceName(name);
        if (normalized is null)
        {
            return;
        }

        lock (Gate)
        {
            var payload = Load();
            // Removes both the name and its address entry. The file is written only if at least
            // one of the two was removed.
            var removed = payload.WifiBoards.RemoveAll(existing =>
                existing.Equals(normalized, StringComparison.OrdinalIgnoreCase));
            removed += payload.WifiBoardAddresses.RemoveAll(item =>
                normalized.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                Write(payload);
            }
        }
    }

    private static Payload Load()
    {
        if (_cache is not null)
        {
            return _cache;
        }

        // A missing or unreadable file gives a default Payload. Lists deserialized as JSON null
        // are replaced with empty lists.
        var payload = Read() ?? new Payload();
        payload.WifiBoards ??= new List<string>();
        payload.WifiBoardAddresses ??= new List<SavedWifiBoard>();
        payload.EdgeRailY = Math.Clamp(payload.EdgeRailY, 0.0, 1.0);
        // A width of zero or less becomes the default, and any other width is clamped. For
        // example, 0 becomes 280, 600 becomes 480, and 350 is kept.
        payload.PagePreviewWidth = payload.PagePreviewWidth <= 0
            ? DefaultPagePreviewWidth
            : Math.Clamp(payload.PagePreviewWidth, PagePreviewWidthMin, PagePreviewWidthMax);

        // Names are normalized, and a name that normalizes to null is dropped. Case-insensitive
        // duplicates are dropped too, keeping the first occurrence and the original order.
        var names = new List<string>();
        foreach (var raw in payload.WifiBoards)
        {
            var normalized = WifiDeviceManager.NormalizeBoardInstanceName(raw);
            if (normalized is not null && !ContainsName(names, normalized))
            {
                names.Add(normalized);
            }
        }

        payload.WifiBoards = names;

        // An address entry is kept only if its name is in the normalized list, its host parses as
        // IPv4, and it is the first entry for that name. A kept entry is rewritten in place with
        // the normalized name, the parsed host and a port of at least the default.
        var addresses = new List<SavedWifiBoard>();
        foreach (var item in payload.WifiBoardAddresses)
        {
            var normalized = WifiDeviceManager.NormalizeBoardInstanceName(item.Name);
            if (normalized is null || !ContainsName(names, normalized))
            {
                continue;
            }

            if (!WifiFdTouchClient.TryParseIpv4(item.Host, out var ip))
            {
                continue;
            }

            var exists = false;
            foreach (var existing in addresses)
            {
                if (existing.Name.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }

            if (exists)
            {
                continue;
            }

            item.Name = normalized;
            item.Host = ip;
            if (item.Port <= 0)
            {
                item.Port = 27015;
            }

            addresses.Add(item);
        }

        payload.WifiBoardAddresses = addresses;

        // The normalized payload is cached but not written back to disk.
        _cache = payload;
        return payload;
    }

    private static bool ContainsName(List<string> names, string normalized)
    {
        foreach (var existing in names)
        {
            if (existing.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null when the file is missing, when the JSON is the literal null, or when any
    /// exception occurs. An exception is logged.
    /// </summary>
    private static Payload? Read()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<Payload>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("MeetingSetupStore.Read", ex);
            return null;
        }
    }

    /// <summary>
    /// Creates the folder if it is missing, then replaces the whole file. _cache is set only after
    /// the write succeeds. Because mutators change the cached instance first, a failed write still
    /// leaves the change in memory.
    /// </summary>
    private static void Write(Payload payload)
    {
        try
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(path, JsonSerializer.Serialize(payload, JsonOpts));
            _cache = payload;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("MeetingSetupStore.Write", ex);
        }
    }

    /// <summary>
    /// The initializers provide the defaults when the file leaves a property out.
    /// </summary>
    private sealed class Payload
    {
        public double EdgeRailY { get; set; } = DefaultEdgeRailY;
        public double PagePreviewWidth { get; set; } = DefaultPagePreviewWidth;
        public List<string> WifiBoards { get; set; } = new();
        public List<SavedWifiBoard> WifiBoardAddresses { get; set; } = new();
    }

    /// <summary>
    /// One remembered board address. Name and Host are stored normalized, and a port of zero or
    /// less is treated as 27015.
    /// </summary>
    private sealed class SavedWifiBoard
    {
        public string Name { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
    }
}
