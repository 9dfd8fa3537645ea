/*
 * Keeps a session's chat messages, file offers and transfers in lists guarded by one lock. Two
 * paths feed them: the public methods that the local side calls, and Receive, which the socket's
 * receive loop calls with each incoming JSON message. Every state change goes through Update,
 * which applies it under the lock and then raises Changed. ConnectAsync must run first: until it
 * does, each send throws InvalidOperationException. An outgoing file moves only after the other
 * side's accept, and an incoming one is written chunk by chunk and checked against the offered
 * SHA-256 when done arrives.
 */
namespace LorlaTec.Contracts;

using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The session's <c>features</c> socket: chat and file transfer with the other side, within the policy
/// that the server sends from the customer's consent. <see cref="Changed"/> is raised on whatever
/// thread made the change.
/// </summary>
public sealed class SessionFeatures(string localName, string remoteName) : IAsyncDisposable
{
    /// <summary>
    /// Raw bytes per chunk message. Base64 turns 49,152 bytes into 65,536 characters before the
    /// JSON wrapping is added.
    /// </summary>
    private const int ChunkSize = 48 * 1024;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so the anonymous objects'
    /// fields line up with Message's properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly List<SessionChatMessage> _messages = [];
    private readonly List<FileOffer> _offers = [];
    private readonly List<SessionTransfer> _transfers = [];
    /// <summary>
    /// Keyed by transfer ID, and holding only files that are being received. A chunk or done whose
    /// ID is not here is ignored.
    /// </summary>
    private readonly Dictionary<string, Incoming> _incoming = [];
    /// <summary>
    /// Stays null until ConnectAsync has connected, and SendAsync refuses to send while it is null.
    /// </summary>
    private SessionSocket? _socket;

    public event Action? Changed;

    /// <summary>
    /// True once the server's policy has arrived, until the channel closes.
    /// </summary>
    public bool Ready { get; private set; }

    public bool ChatAllowed { get; private set; }

    public bool SendAllowed { get; private set; }

    public bool ReceiveAllowed { get; private set; }

    public string State { get; private set; } = "Canal seguro não conectado";

    public IReadOnlyList<SessionChatMessage> Messages
    {
        // Returns a copy taken under the lock, so callers can enumerate it while the receive loop
        // keeps adding.
        get { lock (_gate) return [.. _messages]; }
    }

    public IReadOnlyList<FileOffer> Offers
    {
        get { lock (_gate) return [.. _offers]; }
    }

    public IReadOnlyList<SessionTransfer> Transfers
    {
        get { lock (_gate) return [.. _transfers]; }
    }

    public async Task ConnectAsync(Uri baseAddress, string code, string role, string token, CancellationToken cancellationToken)
    {
        Update(() => State = "Conectando ao canal seguro...");
        _socket = await SessionSocket.ConnectAsync(baseAddress, code, "features", role, token, cancellationToken);
        // Every message is parsed as a Message whatever its socket type, and Receive runs on the
        // socket's receive loop.
        _socket.Start((_, data) => Receive(JsonSerializer.Deserialize<Message>(data, Json)!), OnClosed);
    }

    public async Task SendChatAsync(string text)
    {
        SessionChatMessage message = new(Guid.NewGuid().ToString("N"), localName, text, DateTimeOffset.Now, true, "Enviada");
        // The message is listed only after the send succeeds, so a failed send leaves no entry.
        await SendAsync(new { type = "chat", id = message.ID, text, at = message.At });
        Update(() => _messages.Add(message));
    }

    public async Task OfferFileAsync(string path)
    {
        FileInfo file = new(path);
        string sha256;
        await using (var stream = file.OpenRead())
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        SessionTransfer transfer = new()
        {
            ID = Guid.NewGuid().ToString("N"), Name = file.Name, Source = file.FullName, Size = file.Length, Outgoing = true,
            State = "Aguardando aceite"
        };
        // Listed before the offer goes out, so that the accept reply, which is looked up in
        // _transfers, always finds it.
        Update(() => _transfers.Add(transfer));
        await SendAsync(new { type = "offer", id = transfer.ID, name = transfer.Name, size = transfer.Size, sha256 });
    }

    /// <summary>
    /// Receives the offered file into <paramref name="destination"/>; the other side starts sending
    /// once it has the acceptance.
    /// </summary>
    public async Task AcceptAsync(FileOffer offer, string destination)
    {
        SessionTransfer transfer = new()
        {
            ID = offer.ID, Name = offer.Name, Source = offer.Source, Destination = destination, Size = offer.Size, State = "Recebendo"
        };
        // The destination file is created or truncated at once, before the other side has sent
        // anything.
        Incoming incoming = new(File.Create(destination), IncrementalHash.CreateHash(HashAlgorithmName.SHA256), offer.SHA256, transfer);
        Update(() =>
        {
            _offers.Remove(offer);
            _transfers.Add(transfer);
            // Registered before the accept is sent, so the first chunk that the acceptance
            // triggers already finds its entry.
            _incoming[offer.ID] = incoming;
        });
        await SendAsync(new { type = "accept", id = offer.ID });
    }

    public async ValueTask DisposeAsync()
    {
        if (_socket is not null) await _socket.DisposeAsync();
    }

    private void Receive(Message message)
    {
        switch (message.Type)
        {
            case "policy":
                Update(() =>
                {
                    (ChatAllowed, SendAllowed, ReceiveAllowed, Ready) = (message.Chat, message.Send, message.Receive, true);
                    State = "Canal seguro confirmado";
                });
                break;
            case "chat":
                Update(() => _messages.Add(new SessionChatMessage(message.Id, remoteName, message.Text ?? "", message.At, false, "Recebida")));
                break;
            case "offer":
                // GetFileName drops any folder part of the offered name, so "docs/a.txt" is listed
                // as "a.txt".
                Update(() => _offers.Add(new FileOffer(message.Id, Path.GetFileName(message.Name ?? ""), remoteName, message.Size, message.Sha256 ?? "")));
                break;
            case "accept":
                SessionTransfer? outgoing;
                // Only an outgoing transfer with the accepted ID qualifies; an accept for anything
                // else is ignored.
                lock (_gate) outgoing = _transfers.Find(transfer => transfer.Outgoing && transfer.ID == message.Id);
                // Streaming runs on its own task, so the receive loop keeps handling messages
                // while the file goes out.
                if (outgoing is not null) _ = Task.Run(() => SendFileAsync(outgoing));
                break;
            // The when clause lets chunks for transfers that were never accepted, or were cleared
            // on close, fall through unhandled.
            case "chunk" when Find(message.Id) is { } incoming:
                var data = Convert.FromBase64String(message.Data ?? "");
                // The write and the hash update happen outside the lock; only the byte count goes
                // through Update.
                incoming.Stream.Write(data);
                incoming.Hash.AppendData(data);
                Update(() => incoming.Transfer.Bytes += data.Length);
                break;
            case "done" when Find(message.Id) is { } incoming:
                incoming.Stream.Dispose();
                // GetHashAndReset ends the running hash. Lowercase hex is compared
                // case-insensitively with the sender's value, so a mismatch marks the transfer
                // failed rather than complete.
                var sha256 = Convert.ToHexStringLower(incoming.Hash.GetHashAndReset());
                Update(() =>
                {
                    _incoming.Remove(message.Id);
                    incoming.Transfer.State = string.Equals(sha256, incoming.Sha256, StringComparison.OrdinalIgnoreCase)
                        ? "Concluída" : "Falhou: o arquivo chegou diferente do enviado";
                });
                break;
        }
    }

    private async Task SendFileAsync(SessionTransfer transfer)
    {
        try
        {
            Update(() => transfer.State = "Enviando");
            await using var stream = File.OpenRead(transfer.Source);
            var buffer = new byte[ChunkSize];
            int read;
            // A 100,000-byte file goes out as chunks of 49,152, 49,152 and 1,696 bytes, then done.
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await SendAsync(new { type = "chunk", id = transfer.ID, data = Convert.ToBase64String(buffer, 0, read) });
                Update(() => transfer.Bytes += read);
            }
            await SendAsync(new { type = "done", id = transfer.ID });
            Update(() => transfer.State = "Concluída");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WebSocketException or InvalidOperationException)
        {
            Update(() => transfer.State = $"Falhou: {ex.Message}");
        }
    }

    /// <summary>
    /// Files still arriving when the channel closes are left incomplete.
    /// </summary>
    private void OnClosed() => Update(() =>
    {
        Ready = false;
        State = "Canal seguro encerrado";
        // Each open file is closed and marked Interrompida. Clearing the map makes any later chunk
        // or done for those IDs fall through.
        foreach (var incoming in _incoming.Values)
        {
            incoming.Stream.Dispose();
            incoming.Transfer.State = "Interrompida";
        }
        _incoming.Clear();
    });

    private Incoming? Find(string id)
    {
        lock (_gate) return _incoming.GetValueOrDefault(id);
    }

    /// <summary>
    /// Serializes with the web options and sends as one text message; SessionSocket keeps
    /// overlapping sends in order.
    /// </summary>
    private Task SendAsync(object message) =>
        (_socket ?? throw new InvalidOperationException("O canal seguro não está conectado."))
            .SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), WebSocketMessageType.Text);

    private void Update(Action change)
    {
        lock (_gate) change();
        // Changed is raised after the lock is released, so handlers run without holding the gate.
        Changed?.Invoke();
    }

    /// <summary>
    /// One file being received: its open stream, its running hash, the hash that the offer
    /// announced, and the transfer shown to the user.
    /// </summary>
    private sealed record Incoming(FileStream Stream, IncrementalHash Hash, string Sha256, SessionTransfer Transfer);

    /// <summary>
    /// Every feature message in one shape; each type fills only its own fields (shared/design.md).
    /// </summary>
    private sealed record Message(
        string Type, string Id = "", string? Text = null, DateTimeOffset At = default, string? Name = null, long Size = 0,
        string? Sha256 = null, string? Data = null, bool Chat = false, bool Send = false, bool Receive = false);
}
