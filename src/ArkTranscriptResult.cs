/*
 * Callers check Error first: Ok sets Error to None with the text and no detail, while Fail leaves
 * Text null and carries the error with optional detail.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace CalmeFen;

/// <summary>Outcome of an Ark transcript request: the text, or an error with detail.</summary>
internal readonly struct ArkTranscriptResult
{
    public string? Text { get; }
    public MeetingArkTranscriptError Error { get; }
    public string? Detail { get; }

    /// <summary>
    /// Direct calls are not checked for that pairing; only Ok and Fail guarantee it.
    /// </summary>
    public ArkTranscriptResult(string? text, MeetingArkTranscriptError error, string? detail)
    {
        Text = text;
        Error = error;
        Detail = detail;
    }

    public static ArkTranscriptResult Ok(string text) =>
        new(text, MeetingArkTranscriptError.None, null);

    public static ArkTranscriptResult Fail(MeetingArkTranscriptError error, string? detail = null) =>
        new(null, error, detail);
}
