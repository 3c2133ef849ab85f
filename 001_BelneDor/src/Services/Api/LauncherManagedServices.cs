/*
 * Client contracts for managed services: registering, listing and revoking device keys, fetching
 * encrypted credential envelopes, opening and ending LAN sessions, and reading route destinations,
 * recommendations and probe plans. Every method takes an access token. Credential and LAN calls
 * are scoped by service instance, credential and device key ids.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Core.Sync;

namespace BelneDor.Services.Api;

public interface ILauncherManagedCredentialApi
{
    Task<LauncherDeviceKeyDescriptor> RegisterDeviceKeyAsync(
        LauncherDeviceKeyRegistration registration,
        string accessToken,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<LauncherDeviceKeyDescriptor>> GetDeviceKeysAsync(
        string accessToken,
        CancellationToken cancellationToken);

    Task RevokeDeviceKeyAsync(
        Guid keyId,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns an encrypted payload DTO for one device key; decrypting it is not part of this
    /// contract.
    /// </summary>
    Task<ManagedEncryptedPayloadDto> GetManagedCredentialEnvelopeAsync(
        Guid serviceInstanceId,
        Guid credentialId,
        Guid deviceKeyId,
        string accessToken,
        CancellationToken cancellationToken);
}

public interface ILauncherManagedLanApi
{
    Task<LauncherManagedLanSessionResult> RequestLanSessionAsync(
        Guid serviceInstanceId,
        Guid credentialId,
        Guid deviceKeyId,
        Guid zoneId,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Disconnecting returns the same result type as a session request, so both can update one
    /// session view.
    /// </summary>
    Task<LauncherManagedLanSessionResult> DisconnectLanSessionAsync(
        Guid serviceInstanceId,
        Guid lanSessionId,
        string accessToken,
        CancellationToken cancellationToken);
}

public interface ILauncherManagedRouteApi
{
    Task<IReadOnlyList<LauncherManagedRouteDestination>> GetManagedRouteDestinationsAsync(
        string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherManagedRouteRecommendation> GetManagedRouteRecommendationAsync(
        Guid destinationId,
        Guid serviceInstanceId,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Creating a plan takes an idempotency key that the caller supplies; reading it back later
    /// uses only the plan id.
    /// </summary>
    Task<LauncherManagedRouteProbePlan> CreateManagedRouteProbePlanAsync(
        Guid destinationId,
        Guid serviceInstanceId,
        string idempotencyKey,
        string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherManagedRouteProbePlan> GetManagedRouteProbePlanAsync(
        Guid planId,
        string accessToken,
        CancellationToken cancellationToken);
}
