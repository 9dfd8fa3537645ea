using System.Net.WebSockets;
using LorlaTec.Contracts;
using Microsoft.AspNetCore.Builder;

namespace LorlaTec.Tests;

/// <summary>Starts the server stand-in in-process on 127.0.0.1 with a free port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private readonly WebApplication _server = LorlaTecServer.Build(["--urls", "http://127.0.0.1:0"]);

    public Uri BaseAddress { get; private set; } = null!;

    public LorlaTecApi Api { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        BaseAddress = new Uri(_server.Urls.First());
        Api = new LorlaTecApi(BaseAddress);
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>A device's request that a signed-in technician asked for, and the device answered unless <paramref name="approved"/> is null.</summary>
    public async Task<(SessionResponse Device, SessionResponse Technician)> ConsentedAsync(
        bool? approved = true, bool control = true, bool chat = true, bool files = true)
    {
        var login = await Api.LoginTechnicianAsync("Ana Souza", "senha", "123456");
        var device = await Api.CreateAsync("PC da recepção");
        var technician = await Api.RequestAccessAsync(device.Code, login.DisplayName, ["view", "control"], login.AccessToken);
        if (approved is { } answer) await Api.ConsentAsync(device.Code, device.DeviceToken, answer, answer, control, default, chat, files);
        return (device, technician);
    }

    /// <summary>The customer's end of the <c>channel</c> socket, as the customer's app opens it.</summary>
    public async Task<ClientWebSocket> DeviceChannelAsync(SessionResponse device)
    {
        ClientWebSocket socket = new();
        socket.Options.SetRequestHeader("Authorization", $"Bearer {device.DeviceToken}");
        await socket.ConnectAsync(new Uri($"ws://{BaseAddress.Authority}/api/v1/session-requests/{device.Code}/channel?role=device"), default);
        return socket;
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
