/*
 * Session data where new sessions need laboratory mode or more than a minute before expiry.
 */
using System;

namespace LorlaTec.Technician;

public sealed record TechnicianSession(
    string DisplayName,
    string AccessToken,
    DateTimeOffset ExpiresAt,
    bool IsLaboratory)
{
    public bool IsValidForNewSession => IsLaboratory || ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1);
}
