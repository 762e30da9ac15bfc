/*
 * Immutable carriers for signature ink. A request names a client, says whether that client's
 * signature is revoked, and may carry strokes, each an ordered list of X/Y float points.
 * Constructors store the given lists as passed, without copying or checking them.
 */
namespace CalmeFen.Share;

internal readonly struct SignatureInkPoint
{
    public float X { get; }
    public float Y { get; }

    public SignatureInkPoint(float x, float y)
    {
        X = x;
        Y = y;
    }
}

internal sealed class SignatureInkStroke
{
    public IReadOnlyList<SignatureInkPoint> Points { get; }

    public SignatureInkStroke(IReadOnlyList<SignatureInkPoint> points)
    {
        Points = points;
    }
}

internal sealed class SignatureInkRequest
{
    public string ClientId { get; }
    public bool Revoke { get; }
    public IReadOnlyList<SignatureInkStroke>? Strokes { get; }

    public SignatureInkRequest(
        string clientId,
        bool revoke,
        IReadOnlyList<SignatureInkStroke>? strokes)
    {
        ClientId = clientId;
        Revoke = revoke;
        Strokes = strokes;
    }
}
