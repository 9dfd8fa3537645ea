/*
 * Exercises LorlaTecApi's request flow against the shared server: sign-in, reading a consented
 * request, refusal, ending, and an unknown code. Server refusals surface as
 * InvalidOperationException carrying the server's own message text.
 */
namespace LorlaTec.Tests;

[Collection("server")]
public sealed class SessionRequestTests(ServerFixture server)
{
    [Fact]
    public async Task TechnicianSignsInAndAnEmptyPasswordIsRefusedWithTheServersMessage()
    {
        var login = await server.Api.LoginTechnicianAsync("Ana Souza", "senha", "123456");
        Assert.Equal("Ana Souza", login.DisplayName);
        Assert.NotEmpty(login.AccessToken);
        // The token must stay valid for more than one hour from now.
        Assert.True(login.ExpiresAt > DateTimeOffset.UtcNow.AddHours(1));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Api.LoginTechnicianAsync("Ana Souza", "", "123456"));
        Assert.Equal("Usuário, senha ou código TOTP inválidos.", refused.Message);
    }

    [Fact]
    public async Task ApprovedRequestGrantsViewAndControlWithoutHandingTheDeviceTokenToTheTechnician()
    {
        var (device, technician) = await server.ConsentedAsync();
        // The responses from ConsentedAsync were captured before consent, so they still read
        // "waiting" and "pending". GetAsync shows the state after consent.
        Assert.Equal("waiting", device.State);
        Assert.Matches("^[0-9]{9}$", device.Code);
        Assert.Equal("pending", technician.State);
        Assert.True(technician.RequestedControl);

        // A code of "123456789" becomes "123 456 789". The server must accept the spaced form.
        var spaced = $"{device.Code[..3]} {device.Code[3..6]} {device.Code[6..]}";
        var session = await server.Api.GetAsync(spaced, technician.TechnicianToken);
        Assert.Equal(("approved", true, true), (session.State, session.ViewGranted, session.ControlGranted));
        Assert.Equal("PC da recepção", session.DeviceLabel);
        Assert.Equal("Ana Souza", session.TechnicianName);
        // Read with the technician's token, the response carries an empty device token.
        Assert.Empty(session.DeviceToken);
    }

    [Fact]
    public async Task RefusalIsDenied()
    {
        // approved: false passes false for both consent answers.
        var (device, _) = await server.ConsentedAsync(approved: false);
        var session = await server.Api.GetAsync(device.Code, device.DeviceToken);
        Assert.Equal(("denied", false), (session.State, session.ViewGranted));
    }

    [Fact]
    public async Task EndingTheSessionGivesEnded()
    {
        var (device, technician) = await server.ConsentedAsync();
        // The technician ends the session, and the device's own read then sees "ended" too.
        Assert.Equal("ended", (await server.Api.EndAsync(device.Code, technician.TechnicianToken)).State);
        Assert.Equal("ended", (await server.Api.GetAsync(device.Code, device.DeviceToken)).State);
    }

    [Fact]
    public async Task UnknownCodeIsRefused()
    {
        // A well-formed nine-digit code that was never issued must be refused with the server's
        // message.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Api.GetAsync("000000000", "x"));
        Assert.Equal("Código de sessão não encontrado.", unknown.Message);
    }
}
