/*
 * Immutable record describing one service instance, with its seats, expiry and names, plus nested
 * usage, owner, server, membership, member and credential data.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherServiceInstanceSummary(
    Guid Id,
    string Status,
    int Seats,
    int ActiveSeats,
    DateTimeOffset? ExpiresAt,
    string ProductSlug,
    string DisplayNameFa,
    string DisplayNameEn,
    LauncherServiceUsageSummary Usage,
    LauncherServiceOwnerSummary Owner,
    LauncherServiceServerSummary Server,
    LauncherServiceMembershipSummary Membership,
    IReadOnlyList<LauncherServiceMemberSummary> Members,
    IReadOnlyList<LauncherManagedCredentialReference> CredentialReferences,
    LauncherManagedLanSummary? Lan = null)
{
    /// <summary>
    /// True when the instance has at least one credential reference.
    /// </summary>
    public bool HasCredentialReferences => CredentialReferences.Count > 0;

    /// <summary>
    /// Needs role exactly "owner" and status exactly "active", matched case-sensitively; a null
    /// Membership gives false.
    /// </summary>
    public bool CanManageMembers =>
        string.Equals(Membership?.Role, "owner", StringComparison.Ordinal)
        && string.Equals(Membership?.Status, "active", StringComparison.Ordinal);
}
