/*
 * Tests SessionFeatures, the chat and file-transfer endpoint that technician and device each open
 * on the same session. ConnectedAsync makes a consented request with the given chat and file
 * grants, connects both sides, and waits until each reports Ready. WhenAsync turns the Changed
 * event into an awaitable condition with a 10-second limit. The tests cover chat in both
 * directions with sender and ownership, the refusal of everything when nothing was granted, and a
 * file offered by the device and accepted by the technician.
 */
using LorlaTec.Contracts;

namespace LorlaTec.Tests;

[Collection("server")]
public sealed class SessionFeaturesTests(ServerFixture server)
{
    /// <summary>The technician's and the device's SessionFeatures, both with the server's policy.</summary>
    private async Task<(SessionFeatures Technician, SessionFeatures Device)> ConnectedAsync(bool chat, bool files)
    {
        var (device, technician) = await server.ConsentedAsync(chat: chat, files: files);
        // Each side gets its own name first and the peer's second, mirrored. "Ana Souza" is the
        // fixture's login name, and the device label is "PC da recepção".
        SessionFeatures technicianFeatures = new("Ana Souza", device.DeviceLabel), deviceFeatures = new(device.DeviceLabel, "Ana Souza");
        await technicianFeatures.ConnectAsync(server.BaseAddress, device.Code, "technician", technician.TechnicianToken, default);
        await deviceFeatures.ConnectAsync(server.BaseAddress, device.Code, "device", device.DeviceToken, default);
        // Both sides must be Ready before the pair is returned. Otherwise a test could send before
        // the server's policy arrived.
        await WhenAsync(technicianFeatures, () => technicianFeatures.Ready);
        await WhenAsync(deviceFeatures, () => deviceFeatures.Ready);
        return (technicianFeatures, deviceFeatures);
    }

    /// <summary>
    /// Subscribes before testing the condition, so a Changed event raised between the check and the
    /// await cannot be missed. If the condition already holds, the method returns at once.
    /// </summary>
    private static async Task WhenAsync(SessionFeatures features, Func<bool> condition)
    {
        var met = new TaskCompletionSource();
        // The handler stays attached after success. TrySetResult lets later Changed events fire it
        // again without throwing.
        features.Changed += () => { if (condition()) met.TrySetResult(); };
        if (!condition()) await met.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ChatGoesEachWayWithSenderAndOwn()
    {
        var (technician, device) = await ConnectedAsync(chat: true, files: false);
        await using (technician)
        await using (device)
        {
            await technician.SendChatAsync("Bom dia, vou verificar a impressora.");
            // Waiting for the device to receive before replying fixes the order, so the
            // technician's list is exactly the greeting followed by the reply.
            await WhenAsync(device, () => device.Messages.Count == 1);
            await device.SendChatAsync("Obrigada!");
            await WhenAsync(technician, () => technician.Messages.Count == 2);

            // Sender is the author's name on both sides. Own is true only on the side that sent
            // the message, so the two lists differ only in that flag.
            Assert.Equal([("Ana Souza", "Bom dia, vou verificar a impressora.", true), ("PC da recepção", "Obrigada!", false)],
                technician.Messages.Select(m => (m.Sender, m.Text, m.Own)));
            Assert.Equal([("Ana Souza", "Bom dia, vou verificar a impressora.", false), ("PC da recepção", "Obrigada!", true)],
                device.Messages.Select(m => (m.Sender, m.Text, m.Own)));
        }
    }

    [Fact]
    public async Task WithoutChatAndFilesGrantedNothingIsAllowedAndChatDoesNotArrive()
    {
        var (technician, device) = await ConnectedAsync(chat: false, files: false);
        await using (technician)
        await using (device)
        {
            // With chat and files both refused, chat, sending and receiving are all false on both
            // ends.
            Assert.Equal((false, false, false), (technician.ChatAllowed, technician.SendAllowed, technician.ReceiveAllowed));
            Assert.Equal((false, false, false), (device.ChatAllowed, device.SendAllowed, device.ReceiveAllowed));
            await technician.SendChatAsync("Olá?");
            // Absence cannot be awaited, so a fixed 500 ms pause stands in before checking that
            // nothing arrived.
            await Task.Delay(500);
            Assert.Empty(device.Messages);
        }
    }

    [Fact]
    public async Task OfferedFileArrivesWholeWhenAccepted()
    {
        var (technician, device) = await ConnectedAsync(chat: false, files: true);
        // One temporary folder holds both the source and the received copy. It is deleted
        // recursively after both sides are disposed.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(folder, "relatorio.pdf");
        var content = new byte[150_000];
        Random.Shared.NextBytes(content);
        await File.WriteAllBytesAsync(source, content);
        await using (technician)
        await using (device)
        {
            // The file grant must allow the device to send and the technician to receive, the
            // direction this test uses.
            Assert.True(technician.ReceiveAllowed && device.SendAllowed);
            await device.OfferFileAsync(source);
            await WhenAsync(technician, () => technician.Offers.Count == 1);
            var offer = technician.Offers[0];
            // The offer carries only the file name, the offering side's label as Source, and the
            // size as a long of 150,000.
            Assert.Equal(("relatorio.pdf", "PC da recepção", 150_000L), (offer.Name, offer.Source, offer.Size));

            var destination = Path.Combine(folder, "recebido.pdf");
            await technician.AcceptAsync(offer, destination);
            // Waiting for any state other than "Recebendo" lets a failed transfer show up in the
            // assertion below instead of as a timeout.
            await WhenAsync(technician, () => technician.Transfers.Single().State != "Recebendo");
            await WhenAsync(device, () => device.Transfers.Single().State == "Concluída");
            Assert.Equal(("Concluída", 150_000L), (technician.Transfers[0].State, technician.Transfers[0].Bytes));
            Assert.Equal(content, await File.ReadAllBytesAsync(destination));
        }
        Directory.Delete(folder, true);
    }
}
