/*
 * Holds a launcher API response as an immutable record and provides static checks on raw HTTP
 * responses that report failures as LauncherApiException with a string code. RetryDelay turns a
 * Retry-After header into a delay clamped to 3–120 seconds, which callers can pass into the
 * exceptions the validators throw. ValidateContentType treats HTML media types as a security
 * challenge and rejects anything that is not JSON. ValidateBody rejects bodies that start with
 * markup and, for 401 responses only, requires a JSON object whose unique "code" field is
 * AUTH_REQUIRED.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BelneDor.Services.Api;

/// <summary>Immutable launcher API response retaining the authority headers used by resilience.</summary>
public sealed record LauncherApiResponse(
    HttpStatusCode StatusCode,
    byte[] Body,
    string? ETag,
    DateTimeOffset? Date,
    TimeSpan? RetryAfter = null);

internal static class LauncherApiResponseSafety
{
    internal static TimeSpan? RetryDelay(HttpResponseMessage response)
    {
        if (response.Headers.RetryAfter?.Delta is { } delta)
        {
            // Clamping example: a 1-second delta becomes 3 seconds and a 600-second delta becomes
            // 120 seconds.
            return TimeSpan.FromSeconds(Math.Clamp(delta.TotalSeconds, 3, 120));
        }
        if (response.Headers.RetryAfter?.Date is not { } date)
        {
            return null;
        }

        // The server's Date header is preferred as the reference time, so a client clock
        // difference does not skew the delay; dates already in the past clamp to 3 seconds.
        DateTimeOffset now = response.Headers.Date ?? DateTimeOffset.UtcNow;
        return TimeSpan.FromSeconds(Math.Clamp((date - now).TotalSeconds, 3, 120));
    }

    internal static void ValidateContentType(HttpResponseMessage response, TimeSpan? retryAfter)
    {
        string? mediaType = response.Content.Headers.ContentType?.MediaType;
        if (mediaType is null)
        {
            // A response with no Content-Type passes here; only declared media types are checked.
            return;
        }
        if (string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mediaType, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherApiException("api_security_challenge", response.StatusCode, retryAfter: retryAfter);
        }
        if (!string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase)
            && (!mediaType.StartsWith("application/", StringComparison.OrdinalIgnoreCase)
                || !mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase)))
        {
            throw new LauncherApiException("invalid_api_content_type", response.StatusCode, retryAfter: retryAfter);
        }
    }

    internal static void ValidateBody(byte[] body, HttpStatusCode status, TimeSpan? retryAfter = null)
    {
        // Skips a UTF-8 BOM and then tab, LF, CR and space, so a body like "\n  <html>" is still
        // detected as markup.
        int start = body.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? 3 : 0;
        while (start < body.Length && body[start] is 9 or 10 or 13 or 32)
        {
            start++;
        }
        if (start < body.Length && body[start] == (byte)'<')
        {
            throw new LauncherApiException("api_security_challenge", status, retryAfter: retryAfter);
        }
        // Only 401 bodies are parsed as JSON; other statuses pass once the markup check succeeds.
        if (status != HttpStatusCode.Unauthorized)
        {
            return;
        }
        try
        {
            using var json = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 32 });
            if (json.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new LauncherApiException("invalid_api_json", status);
            }
            // Duplicate keys are searched at every nesting level, so
            // {"code":"X","code":"AUTH_REQUIRED"} is rejected whichever value TryGetProperty would
            // pick.
            if (HasDuplicateFields(json.RootElement)
                || !json.RootElement.TryGetProperty("code", out JsonElement code)
                || code.ValueKind != JsonValueKind.String
                || !string.Equals(code.GetString(), "AUTH_REQUIRED", StringComparison.Ordinal))
            {
                throw new LauncherApiException("unrecognized_auth_response", status);
            }
        }
        catch (JsonException)
        {
            // Malformed JSON, including nesting deeper than 32, is reported as invalid_api_json.
            throw new LauncherApiException("invalid_api_json", status);
        }
    }

    /// <summary>
    /// Depth-first recursion that stops at the first repeated name; names are compared ordinally,
    /// so "Code" and "code" count as distinct.
    /// </summary>
    private static bool HasDuplicateFields(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name) || HasDuplicateFields(property.Value))
                {
                    return true;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                if (HasDuplicateFields(item))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
