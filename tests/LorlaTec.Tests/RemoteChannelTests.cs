/*
 * Tests the technician's RemoteChannel against the in-process server shared through the "server"
 * collection. Binary frames sent on the device's raw socket must reach FrameReceived whole.
 * Control messages must reach the device only when control was granted. Ending the session must
 * raise Closed, and connecting before the device answers must fail. Each test builds its own
 * request through ConsentedAsync, so tests share the server but never a session.
 */
using System.Net.WebSockets;
using System.Text;
using LorlaTec.Contracts;

namespace LorlaTec.Tests;

[Collection("server")]
public sealed class RemoteChannelTests(ServerFixture server)
{
    /// <summary>
    /// The technician end goes through RemoteChannel with the technician token. The device end is
    /// the fixture's plain ClientWebSocket, so the tests see exactly what the server relays.
    /// </summary>
    private Task<RemoteChannel> TechnicianChannelAsync(SessionResponse device, SessionResponse technician) =>
        RemoteChannel.ConnectAsync(server.BaseAddress, device.Code, "technician", technician.TechnicianToken, default);

    [Fact]
    public async Task FrameFromTheDeviceArrivesWhole()
    {
        var (device, technician) = await server.ConsentedAsync();
        await using var channel = await TechnicianChannelAsync(device, technician);
        // TrySetResult, not SetResult, so a second frame raised on the same completion source
        // cannot throw.
        var arrived = new TaskCompletionSource<byte[]>();
        channel.FrameReceived += frame => arrived.TrySetResult(frame);
        using var deviceSocket = await server.DeviceChannelAsync(device);

        // The 200,000 random bytes go out as one binary message with endOfMessage true. The
        // equality check proves the channel hands over the whole message as one frame, not in
        // pieces.
        var jpeg = new byte[200_000];
        Random.Shared.NextBytes(jpeg);
        await deviceSocket.SendAsync(jpeg, WebSocketMessageType.Binary, true, default);
        // The 10-second bound makes a lost frame fail with a TimeoutException instead of hanging
        // the run.
        Assert.Equal(jpeg, await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task InputReachesTheDeviceOnlyWhenControlWasGranted(bool control)
    {
        var (device, technician) = await server.ConsentedAsync(control: control);
        await using var channel = await TechnicianChannelAsync(device, technician);
        using var deviceSocket = await server.DeviceChannelAsync(device);
        const string input = """{"type":"input","action":"mouseDown","button":1}""";
        await channel.SendControlAsync(input);

        var buffer = new byte[1024];
        // A missing message can only be shown by waiting, so the denied case allows 1 second and
        // the granted case 10.
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(control ? 10 : 1));
        var received = deviceSocket.ReceiveAsync(buffer, wait.Token);
        // The granted input fits the 1024-byte buffer, so one receive must hold the exact text.
        // Without control, the receive must end by cancellation, and ThrowsAnyAsync also accepts
        // subclasses such as TaskCanceledException.
        if (control)
            Assert.Equal(input, Encoding.UTF8.GetString(buffer, 0, (await received).Count));
        else
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await received);
    }

    [Fact]
    public async Task EndingTheSessionClosesTheChannel()
    {
        var (device, technician) = await server.ConsentedAsync();
        await using var channel = await TechnicianChannelAsync(device, technician);
        var closed = new TaskCompletionSource();
        channel.Closed += () => closed.TrySetResult();
        // The device ends the session, and the Closed event is observed on the technician's side.
        await server.Api.EndAsync(device.Code, device.DeviceToken);
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ChannelIsRefusedBeforeApproval()
    {
        // approved: null skips ConsentAsync, so the request is never answered and the upgrade to a
        // socket must be refused.
        var (device, technician) = await server.ConsentedAsync(approved: null);
        await Assert.ThrowsAnyAsync<WebSocketException>(() => TechnicianChannelAsync(device, technician));
    }
}
