/*
 * Defines plain data shapes for a session: chat messages, file offers and a transfer record that
 * can change after it is created.
 */
namespace LorlaTec.Contracts;

public sealed record SessionChatMessage(string ID, string Sender, string Text, DateTimeOffset At, bool Own, string Status);

public sealed record FileOffer(string ID, string Name, string Source, long Size, string SHA256);

public sealed class SessionTransfer
{
    public string ID { get; init; } = "";

    public string Name { get; init; } = "";

    public string Source { get; init; } = "";

    public string Destination { get; set; } = "";

    public long Size { get; init; }

    public long Bytes { get; set; }

    /// <summary>
    /// Starts as "Preparando"; State, Bytes and Destination stay settable after creation, while the
    /// other transfer fields are fixed at initialization.
    /// </summary>
    public string State { get; set; } = "Preparando";

    public bool Outgoing { get; init; }
}
