using BelneDor.Core.Distribution;

namespace BelneDor.Services.Api;

/// <summary>
/// Reads a public server's signed mod set, the envelope itself as the document, and verifies it
/// with the parser pinned to the launcher's mod-set publishing key. Without that key nothing is
/// loaded.
/// </summary>
public sealed class LauncherServerModManifestApi : ILauncherServerModManifestApi
{
    private const int MaximumEnvelopeBytes = 1024 * 1024;
    private readonly ILauncherCatalogApi _api;
    private readonly ServerModManifestParser? _parser;

    public LauncherServerModManifestApi(ILauncherCatalogApi api)
        : this(api, PinnedPublishingTrust.CreateServerModManifestParser())
    {
    }

    internal LauncherServerModManifestApi(ILauncherCatalogApi api, ServerModManifestParser? parser)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _parser = parser;
    }

    public bool IsTrustAnchorAvailable => _parser is not null;

    public async Task<VerifiedServerModSet> GetServerModSetAsync(
        Guid serverId,
        string expectedGameSlug,
        CancellationToken cancellationToken)
    {
        var parser = _parser ?? throw new LauncherApiException("mod_set_trust_anchor_unavailable");
        if (serverId == Guid.Empty) throw new LauncherApiException("invalid_game_server_id");
        var document = await _api.GetDocumentAsync($"game-servers/{serverId:D}/mod-set", null,
            MaximumEnvelopeBytes, cancellationToken).ConfigureAwait(false);
        return parser.Parse(document.Utf8Json ?? throw new LauncherApiException("invalid_api_contract"),
            serverId, expectedGameSlug);
    }
}
