/*
 * Transcript outcomes: none, service unavailable, timed out, or failed.
 */
namespace CalmeFen;

internal enum MeetingArkTranscriptError
{
    None,
    ServiceUnavailable,
    TimedOut,
    Failed,
}
