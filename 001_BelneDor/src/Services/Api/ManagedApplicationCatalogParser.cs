using System.Text.Json;

namespace BelneDor.Services.Api;

/// <summary>
/// Reads one page of the managed-application catalog: a root object with "data" (the
/// applications) and "meta" (current_page, last_page, per_page, total). Names are snake_case.
/// Any shape or range fault fails the whole page with "invalid_managed_application_catalog".
/// </summary>
internal sealed class ManagedApplicationCatalogParser
{
    private const int MaximumPerPage = 100;
    private readonly LauncherApiOptions _options;

    public ManagedApplicationCatalogParser(LauncherApiOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public LauncherManagedApplicationCatalogPage Parse(byte[]? utf8Json, ManagedApplicationCatalogAccess access, int page)
    {
        // Null and empty input fail the same way as malformed JSON.
        if (utf8Json is null || utf8Json.Length == 0) throw Invalid();
        JsonDocument document;
        // Nesting deeper than 16 levels throws JsonException, which becomes the catalog error.
        try { document = JsonDocument.Parse(utf8Json, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { throw Invalid(); }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Invalid();
            var meta = Object(root, "meta");
            int currentPage = Int(meta, "current_page", 1, 10_000);
            int lastPage = Int(meta, "last_page", 1, 10_000);
            // per_page is capped at 100 and also bounds the length of "data" below.
            int perPage = Int(meta, "per_page", 1, MaximumPerPage);
            // The most total can be is 10,000 pages times 100, which is 1,000,000.
            int total = Int(meta, "total", 0, 10_000 * MaximumPerPage);
            // The page must be the one asked for and lie within the reported range.
            if (currentPage != page || currentPage > lastPage) throw Invalid();
            var applications = new List<LauncherManagedApplication>();
            foreach (var item in Array(root, "data", perPage))
                applications.Add(Application(item, access));
            // A page holding more items than the reported total, or a repeated id, fails the whole
            // page.
            if (applications.Count > total || applications.Select(static item => item.Id).Distinct().Count() != applications.Count)
                throw Invalid();
            return new LauncherManagedApplicationCatalogPage(applications, currentPage, lastPage, perPage, total);
        }
    }

    private LauncherManagedApplication Application(JsonElement item, ManagedApplicationCatalogAccess access)
    {
        var id = Id(item, "id");
        var slug = String(item, "slug", 96);
        // Slugs allow only lowercase ASCII letters, digits and '-'.
        if (slug.Any(static c => !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-')) throw Invalid();
        var capabilities = Object(item, "capabilities");
        var media = Array(item, "media", 64).Select(Media).ToArray();
        return new LauncherManagedApplication(
            id, slug, String(item, "type", 32),
            String(item, "name_fa", 160), String(item, "name_en", 160),
            String(item, "short_description_fa", 500, true), String(item, "short_description_en", 500, true),
            String(item, "long_description_fa", 20_000, true), String(item, "long_description_en", 20_000, true),
            new LauncherManagedApplicationCapabilities(Bool(capabilities, "online"), Bool(capabilities, "lan"), Bool(capabilities, "offline")),
            media,
            Int(item, "revision", 1, int.MaxValue),
            OptionalObject(item, "artwork") is { } artwork ? Artwork(artwork) : null,
            OptionalObject(item, "route_policy") is { } policy ? RoutePolicy(policy) : null,
            item.TryGetProperty("executables", out _) ? Array(item, "executables", 32).Select(Executable).ToArray() : null,
            OptionalObject(item, "product_surfaces") is { } surfaces ? Surfaces(surfaces) : null,
            // Availability is per member; a public page carries none that applies to the user.
            access == ManagedApplicationCatalogAccess.Member && OptionalObject(item, "availability") is { } availability
                ? Availability(availability) : null,
            OptionalString(item, "catalog_icon_url", 2048) is { } icon ? ApiUri(icon) : null);
    }

    private LauncherManagedApplicationMedia Media(JsonElement item)
    {
        var kind = String(item, "kind", 16);
        // Only "image" and "video" are accepted, and the MIME type must begin with that kind;
        // "video" requires something like "video/mp4".
        if (kind is not ("image" or "video")) throw Invalid();
        var mimeType = String(item, "mime_type", 96);
        if (!mimeType.StartsWith(kind + "/", StringComparison.Ordinal)) throw Invalid();
        return new LauncherManagedApplicationMedia(
            Id(item, "id"), kind, String(item, "role", 32), ApiUri(String(item, "content_url", 2048)), mimeType,
            Long(item, "size_bytes", 1, 512L * 1024 * 1024),
            Int(item, "width", 1, 16_384), Int(item, "height", 1, 16_384),
            OptionalInt(item, "duration_ms", 1, 24 * 60 * 60 * 1000),
            OptionalString(item, "video_codec", 32), OptionalString(item, "audio_codec", 32), OptionalString(item, "container", 32),
            OptionalId(item, "poster_media_id"),
            OptionalString(item, "caption_fa", 500), OptionalString(item, "caption_en", 500),
            OptionalString(item, "alt_fa", 500), OptionalString(item, "alt_en", 500),
            Int(item, "sort_order", 0, 10_000), Bool(item, "is_featured"),
            OptionalObject(item, "license") is { } license ? License(license) : null);
    }

    private static LauncherManagedApplicationArtwork Artwork(JsonElement item) => new(
        String(item, "source", 32), String(item, "icon_key", 64), String(item, "monogram", 8),
        Int(item, "palette_index", 0, 255), License(Object(item, "license")));

    private static LauncherManagedApplicationLicense License(JsonElement item) => new(
        String(item, "provenance", 64), String(item, "license_id", 64), String(item, "attribution", 500, true));

    private static LauncherManagedApplicationRoutePolicy RoutePolicy(JsonElement item) => new(
        Bool(item, "direct"), Bool(item, "managed_tunnel"), Bool(item, "server_directory"),
        Bool(item, "destination_required"), Bool(item, "destination_configured"),
        Array(item, "protocols", 16).Select(static protocol => new LauncherManagedApplicationProtocolCapability(
            String(protocol, "key", 32), String(protocol, "state", 32), OptionalString(protocol, "reason", 64)!)).ToArray());

    private static LauncherManagedApplicationExecutable Executable(JsonElement item)
    {
        var fileName = String(item, "file_name", 128);
        // A bare file name only: no folder part and nothing that could climb out of an install root.
        if (fileName.IndexOfAny(['/', '\\', ':']) >= 0 || fileName is "." or "..") throw Invalid();
        var publisher = OptionalObject(item, "publisher_profile");
        return new LauncherManagedApplicationExecutable(
            fileName, String(item, "role", 32),
            Array(item, "install_root_keys", 16, JsonValueKind.String).Select(static key =>
                key.GetString() is { Length: > 0 and <= 64 } text ? text : throw Invalid()).ToArray(),
            String(item, "trust_mode", 32),
            publisher is { } profile ? new LauncherManagedApplicationPublisherProfile(Id(profile, "id"), String(profile, "key", 64),
                String(profile, "name_fa", 160), String(profile, "name_en", 160), String(profile, "review_source", 64)) : null!,
            Bool(item, "is_required"));
    }

    private static LauncherManagedApplicationProductSurfaces Surfaces(JsonElement item)
    {
        var beshkan = Object(item, "beshkan");
        var gameCenter = Object(item, "game_center");
        return new LauncherManagedApplicationProductSurfaces(
            new LauncherBeshkanSurface(Bool(beshkan, "available"), Bool(beshkan, "network_only"), Bool(beshkan, "direct_route"),
                Bool(beshkan, "managed_tunnel"), Bool(beshkan, "lan_proxy"), Bool(beshkan, "content_delivery")),
            new LauncherGameCenterSurface(Bool(gameCenter, "catalog_identity"),
                String(gameCenter, "content_delivery_authority", 32), Bool(gameCenter, "network_profiles")));
    }

    private static LauncherManagedApplicationAvailability Availability(JsonElement item) => new(
        String(item, "state", 32), OptionalString(item, "reason", 64)!, Bool(item, "identity_ready"), Bool(item, "can_test"),
        Bool(item, "can_activate"), OptionalString(item, "activation_gate", 64)!,
        Array(item, "profiles", 32).Select(static profile => new LauncherManagedApplicationAvailabilityProfile(
            String(profile, "key", 64), String(profile, "name_fa", 160), String(profile, "name_en", 160),
            Bool(profile, "is_default"), Id(profile, "destination_id"), String(profile, "state", 32),
            OptionalString(profile, "reason", 64)!, OptionalId(profile, "service_instance_id"))).ToArray());

    /// <summary>
    /// Media and icons are served by the API itself: an absolute https URL under the configured
    /// base, checked by the same rules as every request path.
    /// </summary>
    private Uri ApiUri(string value)
    {
        var baseText = _options.BaseUri.AbsoluteUri;
        // The URL must begin with the base URI's AbsoluteUri text, character for character.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !uri.AbsoluteUri.StartsWith(baseText, StringComparison.Ordinal)) throw Invalid();
        // The remainder is resolved again under the base. A path Resolve refuses becomes a catalog
        // error.
        try { return _options.Resolve(uri.AbsoluteUri[baseText.Length..]); }
        catch (LauncherApiException) { throw Invalid(); }
    }

    private static JsonElement Object(JsonElement element, string name) =>
        OptionalObject(element, name) ?? throw Invalid();

    private static JsonElement? OptionalObject(JsonElement element, string name)
    {
        // An absent or null member gives null. Any other non-object value fails.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.Object ? value : throw Invalid();
    }

    private static JsonElement[] Array(JsonElement element, string name, int maximum, JsonValueKind kind = JsonValueKind.Object)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() > maximum) throw Invalid();
        // Every element must be of the requested kind, which is objects unless a caller says
        // otherwise.
        return value.EnumerateArray().Select(item => item.ValueKind == kind ? item : throw Invalid()).ToArray();
    }

    private static string String(JsonElement element, string name, int maximum, bool allowEmpty = false) =>
        OptionalString(element, name, maximum) is { } text && (allowEmpty || text.Trim().Length > 0) ? text : throw Invalid();

    private static string? OptionalString(JsonElement element, string name, int maximum)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text || text.Length > maximum) throw Invalid();
        return text;
    }

    private static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : throw Invalid();

    private static int Int(JsonElement element, string name, int minimum, int maximum) =>
        OptionalInt(element, name, minimum, maximum) ?? throw Invalid();

    private static int? OptionalInt(JsonElement element, string name, int minimum, int maximum)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        // TryGetInt32 fails on fractions and on values outside int, so 1.5 or 3e10 are refused
        // rather than rounded.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number >= minimum && number <= maximum
            ? number : throw Invalid();
    }

    private static long Long(JsonElement element, string name, long minimum, long maximum) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var number) && number >= minimum && number <= maximum ? number : throw Invalid();

    private static Guid Id(JsonElement element, string name) => OptionalId(element, name) ?? throw Invalid();

    private static Guid? OptionalId(JsonElement element, string name)
    {
        if (OptionalString(element, name, 36) is not { } text) return null;
        // Only the hyphenated 36-character "D" form parses, and the all-zero GUID is refused.
        return Guid.TryParseExact(text, "D", out var id) && id != Guid.Empty ? id : throw Invalid();
    }

    private static LauncherApiException Invalid() => new("invalid_managed_application_catalog");
}
