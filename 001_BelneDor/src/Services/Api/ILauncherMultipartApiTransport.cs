/*
 * Sends form fields and files as one multipart request, with a caller-given maximum response size;
 * the access token may be null.
 */
using System.Net.Http;

namespace BelneDor.Services.Api;

public interface ILauncherMultipartApiTransport
{
    Task<LauncherApiResponse> SendMultipartAsync(
        HttpMethod method,
        string relativePath,
        IReadOnlyDictionary<string, string> fields,
        IReadOnlyList<LauncherMultipartFile> files,
        string? accessToken,
        int maximumResponseBytes,
        CancellationToken cancellationToken);
}
