namespace LorlaTec.Contracts;

using System.Net.WebSockets;
using System.Text;

/// <summary>
/// The session's <c>channel</c> socket: the customer's screen comes in as JPEG frames, and the
/// technician's input goes out as JSON text.
/// </summary>
public sealed class RemoteChannel : IAsyncDisposable
{
    private readonly SessionSocket _socket;

    private RemoteChannel(SessionSocket socket)
    {
        _socket = socket;
    }

    /// <summary>
    /// Raised once for each whole binary message, on the channel's receive loop.
    /// </summary>
    public event Action<byte[]>? FrameReceived;

    /// <summary>
    /// Raised once when the socket closes, fails or is disposed.
    /// </summary>
    public event Action? Closed;

    public static async Task<RemoteChannel> ConnectAsync(Uri baseAddress, string code, string role, string token, CancellationToken cancellationToken)
    {
        RemoteChannel channel = new(await SessionSocket.ConnectAsync(baseAddress, code, "channel", role, token, cancellationToken));
        channel._socket.Start(
            (type, data) =>
            {
                if (type == WebSocketMessageType.Binary) channel.FrameReceived?.Invoke(data);
            },
            () => channel.Closed?.Invoke());
        return channel;
    }

    /// <summary>
    /// Sends one text message. Calls that overlap wait for each other.
    /// </summary>
    public Task SendControlAsync(string json) => _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text);

    public ValueTask DisposeAsync() => _socket.DisposeAsync();
}
