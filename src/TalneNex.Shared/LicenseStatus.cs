/*
 * Licence state sent to clients, with concurrent sessions defaulting to one.
 */
namespace TalneNex.Shared;

public sealed record LicenseStatus(
    string State,
    bool CanConnect,
    DateTimeOffset? ExpiresAt,
    int DaysRemaining,
    string Message,
    string PurchaseUrl,
    int MaxConcurrentSessions=1);
