/*
 * Stores user-defined web AI entries (id, name, URL) as a JSON list in a local file. Every
 * operation takes one lock and reads the file fresh; there is no in-memory cache. Add, Update and
 * Remove read, change the list, and rewrite the whole file. Load and TryGet turn read failures
 * into an empty list or false. The mutating methods let those failures propagate, so nothing is
 * written. Read drops entries with blank fields, built-in ids or unusable URLs.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalmeFen.AiAnswer;

/// <summary>
/// 「自定义网页 AI」：名称 + 网址，持久化在本机 LocalAppData 下的 ai-models.json。
/// 自定义项的 id 为 32 位 hex，与内置 key 不冲突。
/// </summary>
internal static class AiCustomModelStore
{
    /// <summary>名称长度上限，超出部分截断。</summary>
    internal const int MaxNameLength = 10;
    /// <summary>
    /// Serializes all read-modify-write sequences within this process.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// 配置文件存放在 LocalAppData。
    /// </summary>
    private static string FilePath => AppLocalDataPaths.Combine("ai-models.json");

    /// <summary>快照；锁内拷贝，调用方可安全遍历。</summary>
    internal static IReadOnlyList<Entry> Load()
    {
        lock (Gate)
        {
            try
            {
                return Read();
            }
            catch (Exception)
            {
                // A missing file and an unreadable file both come back as an empty list here.
                return new List<Entry>();
            }
        }
    }

    /// <summary>按 id 查找（忽略大小写）。</summary>
    internal static bool TryGet(string id, out Entry entry)
    {
        // The out value is set before any return, including the blank-id and read-failure paths.
        entry = default;
        if (string.IsNullOrWhiteSpace(id))
            return false;
        lock (Gate)
        {
            List<Entry> items;
            try
            {
                items = Read();
            }
            catch (Exception)
            {
                return false;
            }
            foreach (var e in items)
                if (e.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                {
                    entry = e;
                    return true;
                }
        }
        return false;
    }

    internal static Entry Add(string name, string url)
    {
        lock (Gate)
        {
            var list = Read();
            // The "N" format gives 32 hex digits with no hyphens. The URL is only trimmed here;
            // Read drops it later if it fails TryNormalizeUrl.
            var e = new Entry(Guid.NewGuid().ToString("N"), FitName(name), url.Trim());
            list.Add(e);
            Write(list);
            return e;
        }
    }

    internal static bool Update(string id, string name, string url)
    {
        lock (Gate)
        {
            var list = Read();
            for (var i = 0; i < list.Count; i++)
            {
                if (!list[i].Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The original id is kept; only the first matching entry is replaced.
                list[i] = new Entry(list[i].Id, FitName(name), url.Trim());
                Write(list);
                return true;
            }
        }
        return false;
    }

    internal static bool Remove(string id)
    {
        lock (Gate)
        {
            var list = Read();
            // Removes every entry with that id, and rewrites the file only if at least one was
            // removed.
            var n = list.RemoveAll(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (n == 0)
                return false;
            Write(list);
            return true;
        }
    }

    private static string FitName(string name)
    {
        name = name.Trim();
        // "  abcdefghijkl " becomes "abcdefghij", the first MaxNameLength characters after
        // trimming.
        return name.Length > MaxNameLength ? name[..MaxNameLength] : name;
    }

    /// <summary>无协议头时自动补 https；仅接受 http/https 绝对地址。</summary>
    internal static bool TryNormalizeUrl(string? raw, out string url)
    {
        url = "";
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var t = raw.Trim();
        if (!t.Contains("://", StringComparison.Ordinal))
            t = "https://" + t;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u))
            return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
            return false;
        // Returns the trimmed, possibly prefixed string itself, not the Uri's re-formatted text.
        url = t;
        return true;
    }

    private static List<Entry> Read()
    {
        var list = new List<Entry>();
        try
        {
            var path = FilePath;
            if (!File.Exists(path))
                return list;
            // Any read or parse failure propagates to the caller, so a locked or damaged file is
            // never taken as an empty list and then overwritten.
            var dto = JsonSerializer.Deserialize<FileDto>(File.ReadAllText(path), JsonOpts);
            if (dto?.Items == null)
                return list;
            foreach (var it in dto.Items)
            {
                // Skips blank ids or names, and ids that equal a built-in model key.
                if (string.IsNullOrWhiteSpace(it.Id) ||
                    string.IsNullOrWhiteSpace(it.Name) ||
                    AiAnswerModelOptions.IsBuiltInKey(it.Id))
                    continue;
                if (!TryNormalizeUrl(it.Url, out var url))
                    continue;
                // Stored ids and names are trimmed, and the URL is the normalized form.
                list.Add(new Entry(it.Id.Trim(), it.Name.Trim(), url));
            }
        }
        catch (Exception)
        {
            throw;
        }
        return list;
    }

    private static void Write(List<Entry> items)
    {
        var dto = new FileDto();
        foreach (var e in items)
            dto.Items.Add(new ItemDto { Id = e.Id, Name = e.Name, Url = e.Url });
        var path = FilePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // The whole file is replaced with the current list each time.
        File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOpts));
    }

    private sealed class FileDto
    {
        /// <summary>
        /// Initialized so Write can add items directly; JSON with "Items": null still yields null,
        /// hence the null check in Read.
        /// </summary>
        public List<ItemDto> Items { get; set; } = new();
    }

    private sealed class ItemDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Url { get; set; }
    }

    /// <summary>
    /// A value type with value equality; TryGet's default entry has null fields.
    /// </summary>
    internal readonly record struct Entry(string Id, string Name, string Url);
}
