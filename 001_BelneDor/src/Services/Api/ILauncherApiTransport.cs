using System.Net.Http;

namespace BelneDor.Services.Api;

/// <summary>
/// Both jsonBody and accessToken are nullable, so bodiless requests and signed-out requests both go
/// through this one call.
/// </summary>
public interface ILauncherApiTransport
{
    /// <summary>Issues a request without forwarding caller-controlled headers or cookies.</summary>
    Task<LauncherApiResponse> SendAsync(
        HttpMethod method,
        string relativePath,
        ReadOnlyMemory<byte>? jsonBody,
        string? accessToken,
        int maximumResponseBytes,
        CancellationToken cancellationToken);
}
