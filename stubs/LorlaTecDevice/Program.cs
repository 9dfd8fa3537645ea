// Stand-in for the customer's app, the other end of a session, which is not part of this project: a
// console program that shows a code, asks on the console for consent, sends a JPEG file as its screen
// about once a second, prints the input that the technician sends, and chats and exchanges files
// through SessionFeatures. Not the real customer app.
using System.Net.WebSockets;
using System.Text;
using LorlaTec.Contracts;

if (args.Length < 2)
{
    Console.WriteLine("Uso: LorlaTecDevice <nome do dispositivo> <imagem.jpg>");
    return 1;
}
var baseAddress = new Uri(Environment.GetEnvironmentVariable("LORLATEC_API_URL") is { Length: > 0 } url ? url : "http://127.0.0.1:5080/");
var api = new LorlaTecApi(baseAddress);
var session = await api.CreateAsync(args[0]);
var (code, token) = (session.Code, session.DeviceToken);
Console.WriteLine($"Código para o técnico: {code[..3]} {code[3..6]} {code[6..]}");
while (session.State == "waiting")
{
    await Task.Delay(TimeSpan.FromSeconds(1));
    session = await api.GetAsync(code, token);
}
if (session.State != "pending") return 0;

Console.WriteLine($"{session.TechnicianName} pede acesso {(session.RequestedControl ? "com controle" : "somente para visualização")}.");
static bool Ask(string question)
{
    Console.Write($"{question} (s/n) ");
    return Console.ReadLine()?.Trim().ToLowerInvariant() is "s" or "sim";
}
var approved = Ask("Aprovar o acesso?");
var control = approved && session.RequestedControl && Ask("Permitir o controle?");
var chat = approved && Ask("Permitir a conversa?");
var files = approved && Ask("Permitir arquivos?");
await api.ConsentAsync(code, token, approved, approved, control, default, chat, files);
Console.WriteLine(approved ? "Acesso aprovado." : "Acesso recusado.");
if (!approved) return 0;

using ClientWebSocket channel = new();
channel.Options.SetRequestHeader("Authorization", $"Bearer {token}");
Uri channelAddress = new(baseAddress, $"/api/v1/session-requests/{code}/channel?role=device");
await channel.ConnectAsync(new UriBuilder(channelAddress) { Scheme = baseAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" }.Uri, default);
var frame = await File.ReadAllBytesAsync(args[1]);
_ = Task.Run(async () =>
{
    try
    {
        while (channel.State == WebSocketState.Open)
        {
            await channel.SendAsync(frame, WebSocketMessageType.Binary, true, default);
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }
    catch (WebSocketException) { }
});
_ = Task.Run(async () =>
{
    var buffer = new byte[16 * 1024];
    try
    {
        while ((await channel.ReceiveAsync(buffer, default)) is { MessageType: not WebSocketMessageType.Close } input)
            Console.WriteLine($"Entrada: {Encoding.UTF8.GetString(buffer, 0, input.Count)}");
    }
    catch (WebSocketException) { }
    End();
});

// Chat and files: each message from the technician is printed, each offered file is received into
// the current folder, and every change of a transfer's state is printed.
await using SessionFeatures features = new(args[0], session.TechnicianName);
var (shown, accepted, states) = (0, new HashSet<string>(), new Dictionary<string, string>());
features.Changed += () =>
{
    lock (accepted)
    {
        foreach (var message in features.Messages.Skip(shown).Where(message => !message.Own))
            Console.WriteLine($"[{message.At:HH:mm}] {message.Sender}: {message.Text}");
        shown = features.Messages.Count;
        foreach (var offer in features.Offers.Where(offer => accepted.Add(offer.ID)))
            _ = features.AcceptAsync(offer, Path.Combine(Environment.CurrentDirectory, offer.Name));
        foreach (var transfer in features.Transfers.Where(transfer => states.GetValueOrDefault(transfer.ID) != transfer.State))
        {
            states[transfer.ID] = transfer.State;
            Console.WriteLine($"Arquivo {transfer.Name}: {transfer.State}");
        }
    }
};
await features.ConnectAsync(baseAddress, code, "device", token, default);
Console.WriteLine("Digite uma mensagem para o técnico, /arquivo <caminho> para enviar um arquivo ou /fim para encerrar.");

while (Console.ReadLine()?.Trim() is { } line)
{
    try
    {
        if (line == "/fim")
        {
            await api.EndAsync(code, token);
            break;
        }
        if (line.StartsWith("/arquivo "))
            await features.OfferFileAsync(line["/arquivo ".Length..].Trim());
        else if (line.Length > 0)
            await features.SendChatAsync(line);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or WebSocketException)
    {
        Console.WriteLine($"Erro: {ex.Message}");
    }
}
End();
return 0;

// Either end of the session, from the console or from the server, prints once and leaves.
void End()
{
    lock (channel)
    {
        Console.WriteLine("Sessão encerrada.");
        Environment.Exit(0);
    }
}
