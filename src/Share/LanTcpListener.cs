using System.Net;
using System.Net.Sockets;

namespace CalmeFen.Share;

/// <summary>
/// The listening side that the phone upload host and the live view host share: a listener on every
/// interface at the first free port of a range, and the loop that hands each connection on.
/// </summary>
internal static class LanTcpListener
{
    /// <summary>Starts listening on the first port from <paramref name="firstPort"/> to <paramref name="lastPort"/> that binds.</summary>
    internal static TcpListener StartOnFreePort(int firstPort, int lastPort)
    {
        Exception? lastError = null;
        for (var port = firstPort; port <= lastPort; port++)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                return listener;
            }
            catch (SocketException ex)
            {
                lastError = ex;
            }
        }

        throw new InvalidOperationException(Localizer.GetString("message.start_fail"), lastError);
    }

    /// <summary>Hands each accepted connection to <paramref name="handle"/> on its own task until the listener stops.</summary>
    internal static async Task AcceptLoopAsync(TcpListener listener, Func<TcpClient, Task> handle, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException or InvalidOperationException)
            {
                break;
            }

            _ = Task.Run(() => handle(client));
        }
    }
}
