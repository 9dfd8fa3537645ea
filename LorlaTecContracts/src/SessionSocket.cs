namespace LorlaTec.Contracts;

using System.Net.WebSockets;

/// <summary>
/// One of a session's sockets on the server (the <c>channel</c> or the <c>features</c> one), shared by
/// RemoteChannel and SessionFeatures: whole messages in on a background loop, one send at a time out.
/// </summary>
internal sealed class SessionSocket : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private Task _receiving = Task.CompletedTask;

    public static async Task<SessionSocket> ConnectAsync(Uri baseAddress, string code, string name, string role, string token, CancellationToken cancellationToken)
    {
        SessionSocket socket = new();
        socket._socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
        Uri address = new(baseAddress, $"/api/v1/session-requests/{Uri.EscapeDataString(code)}/{name}?role={Uri.EscapeDataString(role)}");
        try
        {
            await socket._socket.ConnectAsync(new UriBuilder(address) { Scheme = address.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" }.Uri, cancellationToken);
        }
        catch
        {
            socket._socket.Dispose();
            throw;
        }
        return socket;
    }

    /// <summary>
    /// Starts the receive loop: <paramref name="received"/> gets each whole message, and
    /// <paramref name="closed"/> runs once when the socket closes, fails or is disposed.
    /// </summary>
    public void Start(Action<WebSocketMessageType, byte[]> received, Action closed) => _receiving = Task.Run(async () =>
    {
        try
        {
            var buffer = new byte[64 * 1024];
            using MemoryStream message = new();
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer, _stop.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                received(result.MessageType, message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception)
        {
            // A failed or aborted socket ends the loop as a close does.
        }
        closed();
    });

    public async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        await _sendGate.WaitAsync();
        try
        {
            await _socket.SendAsync(data, type, true, CancellationToken.None);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Closes the socket and waits for the receive loop to end; a server that doesn't answer the close
    /// within two seconds has the socket aborted.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _sendGate.WaitAsync();
        try
        {
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception)
        {
            // Already failed: there is nothing left to close.
        }
        finally
        {
            _sendGate.Release();
        }
        _stop.CancelAfter(TimeSpan.FromSeconds(2));
        await _receiving;
        _socket.Dispose();
    }
}
