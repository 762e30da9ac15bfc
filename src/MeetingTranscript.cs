/*
 * Pulls the list of transcript blocks out of a model's free-text reply. TryOpenBlocks is the
 * shared path. It strips a BOM and a code fence and cuts out the first bracketed JSON value. It
 * then escapes raw control characters inside strings, parses leniently, and accepts a bare array,
 * a {"blocks":[...]} object, or one typed block, which it wraps. TryCopyBlocks and ReadSketchBoxes
 * build on that path and dispose the document themselves. MeetingTranscriptPrompt holds the
 * English prompt that describes this schema, plus the localized web prompts.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalmeFen;

internal static class MeetingTranscriptJson
{
    /// <summary>
    /// Each element is reparsed into its own JsonNode so it outlives the disposed document.
    /// Elements that fail to reparse are skipped. The result is true only if at least one node was
    /// copied, so an empty array returns false.
    /// </summary>
    internal static bool TryCopyBlocks(string raw, out List<JsonNode> blocks)
    {
        blocks = [];
        if (!TryOpenBlocks(raw, out JsonDocument? doc, out JsonElement arr) || doc is null)
            return false;
        using (doc)
        {
            foreach (JsonElement el in arr.EnumerateArray())
            {
                try
                {
                    string rawText = el.GetRawText();
                    JsonNode? node = JsonNode.Parse(rawText, null, ParseOptions);
                    if (node is not null)
                        blocks.Add(node);
                }
                catch (JsonException)
                {
                }
            }
        }

        return blocks.Count > 0;
    }

    /// <summary>
    /// On true, doc is non-null, blocks points into it, and the caller must dispose doc. On false,
    /// doc is null.
    /// </summary>
    internal static bool TryOpenBlocks(string raw, out JsonDocument? doc, out JsonElement blocks)
    {
        doc = null;
        blocks = default;
        if (!TryExtractJson(raw, out string json))
            return false;
        json = EscapeRawControlsInStrings(json);
        if (!TryParse(json, out doc) || doc is null)
            return false;
        JsonElement root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array)
        {
            blocks = root;
            return true;
        }
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("blocks", out JsonElement b) && b.ValueKind == JsonValueKind.Array)
            {
                blocks = b;
                return true;
            }
            if (HasTypeProperty(root))
            {
                // 只有一个 block：模型漏了外层包括。末尾补包后再解析，勿用 false 返回已 dispose 的 doc。
                string wrapped = "{\"blocks\":[" + json + "]}";
                doc.Dispose();
                doc = null;
                if (!TryParse(wrapped, out doc) || doc is null)
                    return false;
                // GetProperty cannot fail here, because the wrapper text itself puts an array
                // under "blocks".
                blocks = doc.RootElement.GetProperty("blocks");
                return true;
            }
        }
        // A scalar root, or an object with neither "blocks" nor "type", is rejected after the
        // document is disposed.
        doc.Dispose();
        doc = null;
        return false;
    }

    private static bool TryParse(string json, out JsonDocument? doc)
    {
        doc = null;
        try
        {
            doc = JsonDocument.Parse(json, ParseOptions);
            return true;
        }
        catch (JsonException ex)
        {
            TranscriptDebug("[transcript] json: " + ex.Message);
            return false;
        }
    }

    // Moved here from MeetingWindow (MeetingWindow.SignatureLayoutAndBadge.cs), so that the reader and the .docx
    // writer load without the WPF window type.
    /// <summary>Transcript diagnostics are off.</summary>
    private const bool TranscriptDebugLog = false;

    internal static void TranscriptDebug(string message)
    {
        _ = TranscriptDebugLog;
    }

    private static bool HasTypeProperty(JsonElement obj)
    {
        foreach (JsonProperty p in obj.EnumerateObject())
        {
            // NameEquals is an exact, case-sensitive match, so a "Type" key does not count.
            if (p.NameEquals("type"))
                return true;
        }
        return false;
    }

    private static bool TryExtractJson(string raw, out string json)
    {
        json = string.Empty;
        // Surrounding whitespace is trimmed before the BOM, so a BOM after leading spaces is also
        // removed.
        string t = (raw ?? string.Empty).Trim().TrimStart('\uFEFF');
        t = UnwrapFence(t);
        int oi = t.IndexOf('{');
        int ai = t.IndexOf('[');
        if (oi < 0 && ai < 0)
            return false;
        // Starts at whichever of '{' or '[' comes first. For "Result: [{...}]" that is the '['.
        int start = ai < 0 ? oi : (oi >= 0 && oi < ai ? oi : ai);
        int depth = 0;
        bool inStr = false, esc = false;
        // Counts nesting only outside string literals, honouring backslash escapes. Open and close
        // kinds are not matched. For 'ok {"a":"}"} bye' the '}' inside the string is ignored, and
        // the result is '{"a":"}"}'.
        for (int i = start; i < t.Length; i++)
        {
            char c = t[i];
            if (inStr)
            {
                if (esc) esc = false;
                else if (c == '\\') esc = true;
                else if (c == '"') inStr = false;
                continue;
            }
            if (c == '"')
            {
                inStr = true;
                continue;
            }
            if (c == '{' || c == '[')
                depth++;
            else if (c == '}' || c == ']')
            {
                depth--;
                if (depth == 0)
                {
                    json = t[start..(i + 1)];
                    return true;
                }
            }
        }
        // An unbalanced, cut-off reply returns everything from the start. It fails only if that is
        // a single character. The parse then decides.
        json = t[start..];
        return json.Length > 1;
    }

    /// <summary>
    /// For "```json\n{...}\n```" the first line is dropped along with its language tag, and then
    /// the closing fence, which leaves "{...}". With no newline, the text jumps to the first
    /// bracket after the backticks. If there is no bracket, the text is returned unchanged.
    /// </summary>
    private static string UnwrapFence(string t)
    {
        if (!t.StartsWith("```", StringComparison.Ordinal))
            return t;
        int nl = t.IndexOf('\n');
        if (nl < 0)
        {
            int jsonEnd = IndexOfJsonStart(t, 3);
            if (jsonEnd < 0)
                return t;
            t = t[jsonEnd..];
        }
        else
            t = t[(nl + 1)..].Trim();
        if (t.EndsWith("```", StringComparison.Ordinal))
            t = t[..^3].TrimEnd();
        return t;
    }

    private static int IndexOfJsonStart(string t, int from)
    {
        int oi = t.IndexOf('{', from);
        int ai = t.IndexOf('[', from);
        // Returns -1 when neither bracket occurs after from.
        if (oi < 0) return ai;
        if (ai < 0) return oi;
        return Math.Min(oi, ai);
    }

    /// <summary>
    /// Inside string literals, raw newline, CR and tab become their two-character JSON escapes, and
    /// other control characters are dropped. Text outside strings passes through unchanged. The esc
    /// flag keeps a \" from ending the string, and it also keeps an already-escaped \n as it is.
    /// </summary>
    private static string EscapeRawControlsInStrings(string json)
    {
        var sb = new StringBuilder(json.Length + 8);
        bool inStr = false, esc = false;
        foreach (char c in json)
        {
            if (inStr)
            {
                if (esc)
                {
                    sb.Append(c);
                    esc = false;
                    continue;
                }
                if (c == '\\')
                {
                    sb.Append(c);
                    esc = true;
                    continue;
                }
                if (c == '"')
                {
                    inStr = false;
                    sb.Append(c);
                    continue;
                }
                switch (c)
                {
                    case '\n':
                        sb.Append("\\n");
                        continue;
                    case '\r':
                        sb.Append("\\r");
                        continue;
                    case '\t':
                        sb.Append("\\t");
                        continue;
                    case char ctrl when char.IsControl(ctrl):
                        continue;
                }

                sb.Append(c);
                continue;
            }
            if (c == '"')
                inStr = true;
            sb.Append(c);
        }

        return sb.ToString();
    }

    internal readonly record struct SketchBox(double X, double Y, double W, double H);

    /// <summary>
    /// Collects only blocks whose type is "sketch", compared case-insensitively, that have a "box"
    /// array. Non-numbers in the box are skipped before counting. So [0.1,"x",0.2,0.3,0.4] yields
    /// (0.1, 0.2, 0.3, 0.4), and entries past the fourth are ignored. Values are not checked
    /// against 0 to 1. Any parse failure gives an empty list.
    /// </summary>
    internal static List<SketchBox> ReadSketchBoxes(string raw)
    {
        var list = new List<SketchBox>();
        if (!TryOpenBlocks(raw ?? string.Empty, out JsonDocument? doc, out JsonElement blocksEl) || doc is null)
            return list;
        using (doc)
        {
            foreach (JsonElement el in blocksEl.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                if (!el.TryGetProperty("type", out JsonElement typeEl)
                    || typeEl.ValueKind != JsonValueKind.String
                    || !string.Equals(typeEl.GetString(), "sketch", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!el.TryGetProperty("box", out JsonElement box) || box.ValueKind != JsonValueKind.Array)
                    continue;
                var nums = new List<double>();
                foreach (JsonElement n in box.EnumerateArray())
                {
                    if (n.ValueKind == JsonValueKind.Number)
                        nums.Add(n.GetDouble());
                }

                if (nums.Count >= 4)
                    list.Add(new SketchBox(nums[0], nums[1], nums[2], nums[3]));
            }
        }

        return list;
    }

    /// <summary>
    /// Used both by JsonDocument.Parse and by the per-block JsonNode reparse, so trailing commas
    /// and comments are accepted at both steps.
    /// </summary>
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };
}

internal static class MeetingTranscriptPrompt
{
    /// <summary>
    /// Describes the {"blocks":[...]} schema that the reader accepts. Its sketch "box" array is
    /// what ReadSketchBoxes reads. ForCurrentLanguage returns this English text whatever the
    /// current language is.
    /// </summary>
    public const string Text =
        "This is handwriting on a meeting whiteboard. Transcribe it. " +
        "Output one JSON object only: no explanation, no Markdown, no code fence. Root must be {\"blocks\":[...]}. " +
        "Block type must be flow, branch, text, formula, table, or sketch. " +
        "text: {\"type\":\"text\",\"lines\":[\"...\"]}. formula: {\"type\":\"formula\",\"text\":\"...\"}. " +
        "table: {\"type\":\"table\",\"rows\":[[\"...\"]]} for real grids only. " +
        "A flow node is {\"text\":\"...\",\"color\":\"\",\"runs\":[]}. " +
        "color is six hex digits or empty. If only some characters in a node change color, put runs on that node; otherwise runs is []. " +
        "flow: {\"type\":\"flow\",\"dir\":\"h or v\",\"nodes\":[...],\"shapes\":[\"circle or triangle or rect or diamond\"],\"labels\":[\"...\"]}. " +
        "shapes[i] matches nodes[i]; labels[i] is the text on the arrow to the next node. " +
        "Straight chain: flow. Bend: branch. If a box is not one of those four shapes, use the closest. " +
        "branch: {\"type\":\"branch\",\"from\":\"...\",\"arms\":[\"...\"],\"labels\":[\"...\"]}. Each box once on its straight flow. " +
        "If a bend joins a node already on another chain, put that node in arms; do not copy it as a new box. " +
        "Use a separate flow or branch for each disconnected chain; do not merge them. " +
        "Any drawing that is not a labeled flow box: {\"type\":\"sketch\",\"box\":[x,y,w,h],\"label\":\"... or empty\"}. " +
        "box is 0 to 1 on the whole image; crop the drawing only; put nearby words in label. " +
        "Do not invent boxes, words, or arrows that are not in the image; do not pad a chain with empty nodes.";

    public const int DoubaoWebMaxImages = 10;

    public static string ForCurrentLanguage()
    {
        return Text;
    }

    public static string DoubaoWebForCurrentLanguage() => DoubaoWebForCurrentLanguage(followOnBatch: false);

    /// <summary>
    /// The follow-on text is appended after a newline and after the reply marks that WithReplyMarks
    /// added.
    /// </summary>
    public static string DoubaoWebForCurrentLanguage(bool followOnBatch)
    {
        var basePrompt = WithReplyMarks(Localizer.GetString("ai_answer.doubao_web_prompt"));
        return followOnBatch
            ? basePrompt + "\n" + Localizer.GetString("ai_answer.doubao_web_follow_on")
            : basePrompt;
    }

    public static string ExplainForCurrentLanguage()
        => Localizer.GetString("ai_answer.explain_prompt");

    /// <summary>
    /// Trailing whitespace is removed first, so exactly one newline separates the prompt from the
    /// localized reply-marks text.
    /// </summary>
    public static string WithReplyMarks(string prompt) => prompt.TrimEnd() + "\n" + Localizer.GetString("ai_answer.reply_marks");
}
