/*
 * Immutable records carry the data of a remote support session: the device opens a session, a
 * technician logs in and asks for access, the device answers with consent, and session responses
 * report state and grants.
 */
namespace LorlaTec.Contracts;

public sealed record CreateSessionRequest(string DeviceLabel);

public sealed record RequestAccessRequest(
    string TechnicianName,
    string[] Capabilities,
    string? SourceDevice = null);

/// <summary>
/// Approved stands apart from the per-permission flags; chat and file access default to false when
/// left out.
/// </summary>
public sealed record ConsentRequest(
    bool Approved,
    bool AllowView,
    bool AllowControl,
    bool AllowChat = false,
    bool AllowFiles = false);

public sealed record TechnicianLoginRequest(
    string Username,
    string Password,
    string TOTPCode);

public sealed record TechnicianLoginResponse(
    string AccessToken,
    string DisplayName,
    DateTimeOffset ExpiresAt);

/// <summary>
/// RequestedControl holds what was asked for, while ViewGranted and ControlGranted hold what was
/// actually granted.
/// </summary>
public sealed record SessionResponse(
    string Code,
    string DeviceToken,
    string TechnicianToken,
    string State,
    string DeviceLabel,
    string TechnicianName,
    DateTimeOffset ExpiresAt,
    bool RequestedControl,
    bool ViewGranted,
    bool ControlGranted,
    bool MediaReady,
    bool MediaActive);
