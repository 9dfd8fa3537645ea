// Stand-in for the LorlaTec server, which is not part of this project: a small in-memory ASP.NET Core
// minimal API with the routes that LorlaTecApi calls (shared/design.md). Sign-in is a plain stand-in:
// it checks the form of the credentials only. Not the real service.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using LorlaTec.Contracts;

LorlaTecServer.Build(args).Run();

public static class LorlaTecServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        app.UseWebSockets();
        var technicians = new ConcurrentDictionary<string, DateTimeOffset>();
        var sessions = new ConcurrentDictionary<string, Session>();

        // Codes are looked up with spaces removed, so "123 456 789" finds "123456789".
        Session? Find(string code) => sessions.GetValueOrDefault(code.Replace(" ", ""));

        (Session? Session, string? Role, IResult? Refusal) Open(string code, HttpContext http)
        {
            if (Find(code) is not { } session)
                return (null, null, Refuse(404, "Código de sessão não encontrado."));
            var role = session.RoleOf(Bearer(http));
            return (session, role, role is null ? Refuse(401, "Token de sessão inválido.") : null);
        }

        app.MapPost("/api/v1/technicians/login", (TechnicianLoginRequest login) =>
        {
            if (string.IsNullOrWhiteSpace(login.Username) || string.IsNullOrWhiteSpace(login.Password)
                || login.TOTPCode is not { Length: 6 } || !login.TOTPCode.All(char.IsAsciiDigit))
                return Refuse(401, "Usuário, senha ou código TOTP inválidos.");
            var response = new TechnicianLoginResponse(NewToken(), login.Username, DateTimeOffset.UtcNow.AddHours(8));
            technicians[response.AccessToken] = response.ExpiresAt;
            return Results.Ok(response);
        });

        app.MapPost("/api/v1/session-requests", (CreateSessionRequest request) =>
        {
            Session session;
            do session = new Session(RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(), request.DeviceLabel ?? "");
            while (!sessions.TryAdd(session.Code, session));
            return Results.Ok(session.Response("device"));
        });

        app.MapPost("/api/v1/session-requests/{code}/request", (string code, RequestAccessRequest request, HttpContext http) =>
        {
            if (!technicians.TryGetValue(Bearer(http) ?? "", out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow)
                return Refuse(401, "Autenticação do técnico inválida ou expirada.");
            if (Find(code) is not { } session)
                return Refuse(404, "Código de sessão não encontrado.");
            lock (session)
            {
                if (session.State != "waiting")
                    return Refuse(409, "Este código não aceita novas solicitações.");
                session.State = "pending";
                session.TechnicianName = request.TechnicianName ?? "";
                session.TechnicianToken = NewToken();
                session.RequestedControl = request.Capabilities?.Contains("control") == true;
            }
            return Results.Ok(session.Response("technician"));
        });

        app.MapPost("/api/v1/session-requests/{code}/consent", (string code, ConsentRequest consent, HttpContext http) =>
        {
            var (session, role, refusal) = Open(code, http);
            if (refusal is not null || role != "device") return refusal ?? Refuse(401, "Somente o cliente pode consentir.");
            lock (session!)
            {
                if (session.State != "pending")
                    return Refuse(409, "Não há solicitação pendente para este código.");
                session.State = consent.Approved ? "approved" : "denied";
                session.ViewGranted = consent.Approved && consent.AllowView;
                session.ControlGranted = session.ViewGranted && consent.AllowControl && session.RequestedControl;
                session.ChatGranted = consent.Approved && consent.AllowChat;
                session.FilesGranted = consent.Approved && consent.AllowFiles;
            }
            return Results.Ok(session.Response(role));
        });

        app.MapGet("/api/v1/session-requests/{code}", (string code, HttpContext http) =>
        {
            var (session, role, refusal) = Open(code, http);
            return refusal ?? Results.Ok(session!.Response(role!));
        });

        app.MapPost("/api/v1/session-requests/{code}/end", async (string code, HttpContext http) =>
        {
            var (session, role, refusal) = Open(code, http);
            if (refusal is not null) return refusal;
            session!.State = "ended";
            foreach (var peer in session.Sockets.Values) await peer.CloseAsync();
            return Results.Ok(session.Response(role!));
        });

        // The session's sockets, once it is approved with view: each role's messages go to the other
        // role's socket of the same name, as far as the consent allows.
        foreach (var name in new[] { "channel", "features" })
            app.MapGet($"/api/v1/session-requests/{{code}}/{name}", async (string code, string role, HttpContext http) =>
            {
                var (session, tokenRole, refusal) = Open(code, http);
                if (refusal is not null || tokenRole != role) return refusal ?? Refuse(401, "Token de sessão inválido.");
                if (session!.State != "approved" || !session.ViewGranted || !http.WebSockets.IsWebSocketRequest)
                    return Refuse(403, "A sessão não foi aprovada para visualização.");
                Peer peer = new(await http.WebSockets.AcceptWebSocketAsync());
                session.Sockets[(name, role)] = peer;
                if (name == "features")
                    await peer.SendAsync(JsonSerializer.SerializeToUtf8Bytes(
                        new { type = "policy", chat = session.ChatGranted, send = session.FilesGranted, receive = session.FilesGranted }),
                        WebSocketMessageType.Text);
                await peer.RelayAsync((type, data) =>
                    session.Sockets.GetValueOrDefault((name, Other(role))) is { } to && Allowed(session, name, role, type, data) ? to : null);
                session.Sockets.TryRemove(KeyValuePair.Create((name, role), peer));
                return Results.Empty;
            });

        return app;
    }

    /// <summary>
    /// On the channel, frames go from the device and input from the technician when control was
    /// granted; on the features socket, chat needs chat granted and file messages need files granted.
    /// </summary>
    private static bool Allowed(Session session, string socket, string role, WebSocketMessageType type, byte[] data)
    {
        if (socket == "channel")
            return role == "device" ? type == WebSocketMessageType.Binary : type == WebSocketMessageType.Text && session.ControlGranted;
        using var message = JsonDocument.Parse(data);
        return message.RootElement.GetProperty("type").GetString() switch
        {
            "chat" => session.ChatGranted,
            "offer" or "accept" or "chunk" or "done" => session.FilesGranted,
            _ => true
        };
    }

    private static string Other(string role) => role == "device" ? "technician" : "device";

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static IResult Refuse(int status, string message) =>
        Results.Text(message, "text/plain; charset=utf-8", statusCode: status);

    private static string? Bearer(HttpContext http) =>
        http.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..].Trim() : null;

    private sealed class Session(string code, string deviceLabel)
    {
        public string Code => code;
        public string DeviceToken { get; } = NewToken();
        public string TechnicianToken = "";
        public string TechnicianName = "";
        public string State = "waiting";
        public bool RequestedControl, ViewGranted, ControlGranted, ChatGranted, FilesGranted;
        private readonly DateTimeOffset _expiresAt = DateTimeOffset.UtcNow.AddHours(1);
        public readonly ConcurrentDictionary<(string Socket, string Role), Peer> Sockets = new();

        public string? RoleOf(string? token) =>
            string.IsNullOrEmpty(token) ? null : token == DeviceToken ? "device" : token == TechnicianToken ? "technician" : null;

        public SessionResponse Response(string role) => new(
            code, role == "device" ? DeviceToken : "", role == "technician" ? TechnicianToken : "", State, deviceLabel,
            TechnicianName, _expiresAt, RequestedControl, ViewGranted, ControlGranted,
            Sockets.ContainsKey(("channel", "device")), Sockets.ContainsKey(("channel", "device")) && Sockets.ContainsKey(("channel", "technician")));
    }

    /// <summary>One connected socket; sends to it go one at a time.</summary>
    private sealed class Peer(WebSocket socket)
    {
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>Hands each whole message received to the peer that <paramref name="target"/> names, until the socket closes.</summary>
        public async Task RelayAsync(Func<WebSocketMessageType, byte[], Peer?> target)
        {
            var buffer = new byte[64 * 1024];
            using MemoryStream message = new();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var data = message.ToArray();
                    message.SetLength(0);
                    if (target(result.MessageType, data) is { } to) await to.SendAsync(data, result.MessageType);
                }
            }
            catch (WebSocketException)
            {
                // The other end went away without a close.
            }
            await CloseAsync();
        }

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            await _gate.WaitAsync();
            try { await socket.SendAsync(data, type, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { _gate.Release(); }
        }

        public async Task CloseAsync()
        {
            await _gate.WaitAsync();
            try
            {
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Sessão encerrada", CancellationToken.None);
            }
            catch (WebSocketException) { }
            finally { _gate.Release(); }
        }
    }
}
