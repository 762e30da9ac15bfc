/*
 * Declares a signature ink session with URL, remaining time, request event and stop.
 */
using System;

namespace CalmeFen.Share;

internal interface ISignatureInkHost : IDisposable
{
    string SignUrl { get; }

    bool IsSessionActive { get; }

    TimeSpan Remaining { get; }

    event Action<SignatureInkRequest> SignatureRequestReceived;

    void Stop();
}
