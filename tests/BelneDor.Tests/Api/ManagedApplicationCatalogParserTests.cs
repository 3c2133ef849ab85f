using System.Text;
using BelneDor.Services.Api;

namespace BelneDor.Tests.Api;

public sealed class ManagedApplicationCatalogParserTests
{
    private const string AppId = "5b1f8a62-2d0e-4c53-9a55-0f3f0c5c1a01";
    private const string MediaId = "8c0d1e2f-3a4b-4c5d-8e6f-7a8b9c0d1e2f";

    /// <summary>
    /// A one-item page whose meta says page 1 of 2, 24 per page, 25 in all. currentPage and
    /// mediaHost let a test break either check the parser makes.
    /// </summary>
    private static string Page(int currentPage = 1, string mediaHost = "localhost") => $$$"""
        {"data":[{"id":"{{{AppId}}}","slug":"discord","type":"app","name_fa":"دیسکورد","name_en":"Discord",
          "short_description_fa":"","short_description_en":"Voice and chat","long_description_fa":"","long_description_en":"",
          "capabilities":{"online":true,"lan":false,"offline":false},"revision":3,
          "media":[{"id":"{{{MediaId}}}","kind":"image","role":"card","mime_type":"image/webp","size_bytes":2048,"width":640,"height":360,
            "content_url":"https://{{{mediaHost}}}/api/v1/catalog/managed-applications/{{{AppId}}}/media/{{{MediaId}}}","sort_order":0,"is_featured":true}],
          "product_surfaces":{"beshkan":{"available":true,"network_only":true,"direct_route":false,"managed_tunnel":true,"lan_proxy":false,"content_delivery":false},
            "game_center":{"catalog_identity":false,"content_delivery_authority":"none","network_profiles":false}},
          "availability":{"state":"ready","identity_ready":true,"can_test":true,"can_activate":true,"profiles":[]}}],
         "meta":{"current_page":{{{currentPage}}},"last_page":2,"per_page":24,"total":25}}
        """;

    [Fact]
    public async Task PublicPageIsReadThroughTheCatalogApi()
    {
        var documents = new DocumentSource(Page());
        var api = new LauncherManagedApplicationCatalogApi(documents, LauncherApiOptions.CreateForTests());

        var page = await api.GetPublicPageAsync(1, CancellationToken.None);

        // The page number travels as a query on the catalog path.
        Assert.Equal("catalog/managed-applications?page=1", documents.RequestedPath);
        Assert.Equal((1, 2, 24, 25), (page.CurrentPage, page.LastPage, page.PerPage, page.Total));
        var application = Assert.Single(page.Applications);
        Assert.Equal((Guid.Parse(AppId), "discord", "Discord", 3), (application.Id, application.Slug, application.NameEn, application.Revision));
        Assert.True(application.ProductSurfaces.Beshkan.NetworkOnly);
        // Only the path is compared, because the media URL must stay on the API host.
        Assert.Equal($"/api/v1/catalog/managed-applications/{AppId}/media/{MediaId}", Assert.Single(application.Media).ContentUri.AbsolutePath);
        // Availability belongs to a member; a public page does not hand it on.
        Assert.Null(application.Availability);
    }

    [Theory]
    [InlineData(2, "localhost")]
    [InlineData(1, "media.example")]
    public void PageOtherThanAskedOrMediaOffTheApiHostIsRefused(int currentPage, string mediaHost)
    {
        var parser = new ManagedApplicationCatalogParser(LauncherApiOptions.CreateForTests());

        var error = Assert.Throws<LauncherApiException>(() => parser.Parse(
            Encoding.UTF8.GetBytes(Page(currentPage, mediaHost)), ManagedApplicationCatalogAccess.Member, 1));

        Assert.Equal("invalid_managed_application_catalog", error.Code);
    }

    /// <summary>
    /// Stands in for the API and records the requested path. The release envelope throws because
    /// these tests must never reach it.
    /// </summary>
    private sealed class DocumentSource(string json) : ILauncherCatalogApi
    {
        public string? RequestedPath { get; private set; }

        public Task<LauncherApiDocument> GetDocumentAsync(string relativePath, string? accessToken, int maximumBytes, CancellationToken cancellationToken)
        {
            RequestedPath = relativePath;
            return Task.FromResult(new LauncherApiDocument(Encoding.UTF8.GetBytes(json), null, null));
        }

        public Task<byte[]> GetLatestReleaseEnvelopeAsync(string channel, string currentVersion, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
