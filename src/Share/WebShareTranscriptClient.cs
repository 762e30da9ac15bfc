/*
 * Sends a page image as a PNG in a multipart form to the cloud transcript endpoint and turns the
 * outcome into an ArkTranscriptResult. Encoding errors, request exceptions, timeout or unavailable
 * statuses and responses without text become Fail values with an error kind and, where the body
 * has one, the server's "error" string.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace CalmeFen.Share;

/// <summary>
/// 调用云端转写 API，并将超时、服务不可用等错误映射为 <see cref="ArkTranscriptResult"/>。
/// </summary>
internal static class WebShareTranscriptClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Without a BOM, the prompt part's bytes start directly with its text.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    internal static async Task<ArkTranscriptResult> TranscribeAsync(BitmapSource? pageImage, string prompt)
    {
        if (pageImage is null)
        {
            // A missing image fails without a message and makes no request.
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed, null);
        }

        byte[] pngBytes;
        try
        {
            pngBytes = EncodePng(pageImage);
        }
        catch (Exception ex)
        {
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed, ex.Message);
        }

        return await TranscribePngAsync(pngBytes, prompt).ConfigureAwait(false);
    }

    /// <summary>Posts the page's PNG bytes to the transcript API and maps the answer.</summary>
    internal static async Task<ArkTranscriptResult> TranscribePngAsync(byte[] pngBytes, string prompt)
    {
        // Each call uses its own client with a 120 s timeout, which covers the whole request.
        using var http = new HttpClient { Timeout = RequestTimeout };
        using var form = new MultipartFormDataContent();
        var pageContent = new ByteArrayContent(pngBytes);
        pageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The image goes in field "image" as "page.png"; a blank prompt adds no field at all.
        form.Add(pageContent, "image", "page.png");
        if (!string.IsNullOrWhiteSpace(prompt))
        {
            form.Add(new StringContent(prompt, Utf8NoBom), "prompt");
        }

        HttpResponseMessage resp;
        try
        {
            resp = await http.PostAsync(ShareServiceConfig.TranscriptApiUrl, form).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.TimedOut, null);
        }
        catch (HttpRequestException ex)
        {
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.ServiceUnavailable, ex.Message);
        }
        catch (Exception ex)
        {
            return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed, ex.Message);
        }

        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var statusCode = (int)resp.StatusCode;
            // The error string is read once up front so every failure branch below can carry the
            // server's message.
            var apiError = ReadError(body);

            // 408, 504 and 499 all count as timeouts, 503 as unavailable, and any other non-2xx
            // status as Failed.
            if (resp.StatusCode == HttpStatusCode.RequestTimeout || statusCode == 504 || statusCode == 499)
            {
                return ArkTranscriptResult.Fail(MeetingArkTranscriptError.TimedOut, apiError);
            }

            if (statusCode == 503)
            {
                return ArkTranscriptResult.Fail(MeetingArkTranscriptError.ServiceUnavailable, apiError);
            }

            if (!resp.IsSuccessStatusCode)
            {
                return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed, apiError);
            }

            // A 2xx response whose body lacks a string "text", or whose text is blank (for example
            // {"text":"  "}), still fails.
            var text = ReadText(body);
            if (string.IsNullOrWhiteSpace(text))
            {
                return ArkTranscriptResult.Fail(MeetingArkTranscriptError.Failed, apiError);
            }

            // Surrounding whitespace is trimmed, so "  abc\n" becomes "abc".
            return ArkTranscriptResult.Ok(text.Trim());
        }
    }

    private static byte[] EncodePng(BitmapSource pageImage)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(pageImage));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Invalid JSON, or a root that is not an object (TryGetProperty then throws), is caught and
    /// yields null.
    /// </summary>
    private static string? ReadText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
            {
                return text.GetString();
            }
        }
        catch
        {
            // 解析失败时返回 null，经调用方 Fail 流程统一处理
        }

        return null;
    }

    private static string? ReadError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                return error.GetString();
            }
        }
        catch
        {
            // 解析失败时返回 null，经调用方 Fail 流程统一处理
        }

        return null;
    }
}
