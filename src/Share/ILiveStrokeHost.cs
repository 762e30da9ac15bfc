/*
 * Declares a live stroke broadcast: viewer address and count, connection state, and publishing
 * JSON messages, with asynchronous disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen.Share;

internal interface ILiveStrokeHost : IAsyncDisposable
{
    string ViewerUrl { get; }

    int ViewerCount { get; }

    event Action<int> ViewerCountChanged;

    bool IsActive { get; }

    bool IsConnected { get; }

    Task TryPublishJsonAsync(string json, CancellationToken cancellationToken = default);
}
