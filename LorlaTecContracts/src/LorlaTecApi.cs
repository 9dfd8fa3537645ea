/*
 * Wraps a remote-session HTTP API with one long-lived HttpClient that sends JSON requests to
 * create session requests, ask for and consent to access, poll and end sessions, and log
 * technicians in. Every session call goes through SendAsync or GetAsync into ReadAsync, which
 * turns a non-success status into an InvalidOperationException carrying the response body and
 * otherwise deserializes a SessionResponse. Tokens are passed per call as Bearer headers instead
 * of being stored on the client.
 */
namespace LorlaTec.Contracts;

using System.Net.Http.Json;
using System.Text.Json;

public sealed class LorlaTecApi
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and every serialize
    /// and deserialize call in this class uses them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Only the User-Agent is set as a default header, and Authorization goes on each request
    /// message, so calls with different tokens share no header state.
    /// </summary>
    private readonly HttpClient _client;

    public LorlaTecApi(Uri baseAddress)
    {
        _client = CreateClient(baseAddress);
    }

    public Uri BaseAddress => _client.BaseAddress!;

    private static HttpClient CreateClient(Uri baseAddress)
    {
        // Any request running longer than 15 seconds is cancelled by HttpClient and surfaces as a
        // TaskCanceledException, not as the InvalidOperationException raised for error statuses.
        HttpClient client = new()
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(15)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LorlaTec/0.1 (+https://remote-support.example)");
        return client;
    }

    /// <summary>
    /// Goes through the token-less overload, so this request carries no Authorization header.
    /// </summary>
    public Task<SessionResponse> CreateAsync(string deviceLabel, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/v1/session-requests", new CreateSessionRequest(deviceLabel), cancellationToken);

    /// <summary>
    /// The code is escaped so that, for example, "AB/12" becomes "AB%2F12" and stays one path
    /// segment; the caller's machine name is sent along with the capabilities.
    /// </summary>
    public Task<SessionResponse> RequestAccessAsync(string code, string technicianName, IReadOnlyCollection<string> capabilities, string technicianAccessToken, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, $"/api/v1/session-requests/{Uri.EscapeDataString(code)}/request", new RequestAccessRequest(technicianName, capabilities.ToArray(), Environment.MachineName), technicianAccessToken, cancellationToken);

    /// <summary>
    /// Repeats the ReadAsync error handling but deserializes a TechnicianLoginResponse instead of a
    /// SessionResponse.
    /// </summary>
    public async Task<TechnicianLoginResponse> LoginTechnicianAsync(string username, string password, string totpCode, CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _client.PostAsJsonAsync("/api/v1/technicians/login", new TechnicianLoginRequest(username, password, totpCode), Json, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"Erro HTTP {(int)response.StatusCode}." : body);
        }

        return await response.Content.ReadFromJsonAsync<TechnicianLoginResponse>(Json, cancellationToken)
            ?? throw new InvalidOperationException("Resposta de autenticação inválida.");
    }

    /// <summary>
    /// The chat and file flags come after the cancellation token and default to false, so callers
    /// must opt into them explicitly.
    /// </summary>
    public Task<SessionResponse> ConsentAsync(string code, string deviceToken, bool approved, bool allowView, bool allowControl, CancellationToken cancellationToken = default, bool allowChat = false, bool allowFiles = false) =>
        SendAsync(HttpMethod.Post, $"/api/v1/session-requests/{Uri.EscapeDataString(code)}/consent", new ConsentRequest(approved, allowView, allowControl, allowChat, allowFiles), deviceToken, cancellationToken);

    public async Task<SessionResponse> GetAsync(string code, string token, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, $"/api/v1/session-requests/{Uri.EscapeDataString(code)}");
        // Unlike SendAsync, this sets the Bearer header without checking whether the token is
        // blank.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
        return await ReadAsync(response, cancellationToken);
    }

    /// <summary>
    /// A bare object serializes to "{}", so the POST carries an empty JSON object as its body.
    /// </summary>
    public Task<SessionResponse> EndAsync(string code, string token, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, $"/api/v1/session-requests/{Uri.EscapeDataString(code)}/end", new object(), token, cancellationToken);

    private Task<SessionResponse> SendAsync<T>(HttpMethod method, string path, T payload, CancellationToken cancellationToken) =>
        SendAsync(method, path, payload, null, cancellationToken);

    private async Task<SessionResponse> SendAsync<T>(HttpMethod method, string path, T payload, string? token, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(method, path)
        {
            Content = JsonContent.Create(payload, options: Json)
        };
        // A null, empty or whitespace token leaves the request without an Authorization header.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
        return await ReadAsync(response, cancellationToken);
    }

    private static async Task<SessionResponse> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            // An empty error body falls back to the status code, so a 404 with no body gives "Erro
            // HTTP 404.".
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? $"Erro HTTP {(int)response.StatusCode}." : body);
        }

        // A body holding the JSON literal null deserializes to null and is rejected here.
        return await response.Content.ReadFromJsonAsync<SessionResponse>(Json, cancellationToken)
            ?? throw new InvalidOperationException("Resposta de sessão inválida.");
    }
}
