/*
 * Fetches one page of the managed-application catalog and parses it into a page record. Both
 * public methods funnel into GetPageAsync, which checks the page number, picks the request path,
 * downloads the document and parses its UTF-8 JSON with a parser built once from the options.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelneDor.Services.Api;

public sealed class LauncherManagedApplicationCatalogApi : ILauncherManagedApplicationCatalogApi
{
    /// <summary>
    /// 4,194,304 bytes, passed to GetDocumentAsync with every catalog request.
    /// </summary>
    private const int MaximumCatalogBytes = 4 * 1024 * 1024;

    private readonly ILauncherCatalogApi _api;
    private readonly ManagedApplicationCatalogParser _parser;

    public LauncherManagedApplicationCatalogApi(
        ILauncherCatalogApi api,
        LauncherApiOptions options)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _parser = new ManagedApplicationCatalogParser(options ?? throw new ArgumentNullException(nameof(options)));
    }

    public Task<LauncherManagedApplicationCatalogPage> GetPublicPageAsync(
        int page,
        CancellationToken cancellationToken)
    {
        return GetPageAsync(ManagedApplicationCatalogAccess.Public, page, accessToken: null, cancellationToken);
    }

    public Task<LauncherManagedApplicationCatalogPage> GetMemberPageAsync(
        int page,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // The token is validated before any page check or request.
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        return GetPageAsync(ManagedApplicationCatalogAccess.Member, page, accessToken, cancellationToken);
    }

    private async Task<LauncherManagedApplicationCatalogPage> GetPageAsync(
        ManagedApplicationCatalogAccess access,
        int page,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Pages run from 1 to 10,000 inclusive, so 0 or 10,001 throws before any request.
        if (page < 1 || page > 10_000)
        {
            throw new LauncherApiException("invalid_managed_application_catalog_request");
        }

        // The public path adds a "catalog/" prefix, and only member requests carry a token.
        string path = access == ManagedApplicationCatalogAccess.Public
            ? $"catalog/managed-applications?page={page}"
            : $"managed-applications?page={page}";
        LauncherApiDocument document = await _api
            .GetDocumentAsync(path, accessToken, MaximumCatalogBytes, cancellationToken)
            .ConfigureAwait(false);
        // The parser receives the access kind and requested page along with the raw JSON.
        return _parser.Parse(document.Utf8Json, access, page);
    }
}
