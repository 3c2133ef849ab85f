/*
 * Wraps a commerce HTTP API for the launcher: each public method checks its arguments locally,
 * builds a JSON payload, sends it through the injected transport and turns the response envelope
 * into typed commerce records. Every call goes through SendAsync, which serializes the payload,
 * rejects non-2xx statuses through Error, parses the body with strict options and refuses objects
 * with repeated property names. The Data, DataObject and DataArray helpers then require an object
 * root with a "data" member. Parse methods read that member with the Required and Optional
 * helpers, which throw LauncherApiException on any shape, range or length mismatch. Capability and
 * catalog parsing also cross-check locale, currency and payment provider so inconsistent
 * projections are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelneDor.Services.Api;

namespace BelneDor.Services.Commerce;

/// <summary>
/// Keeps no state beyond the transport, so one instance can serve concurrent calls as far as the
/// transport allows; every failure reaches callers as a LauncherApiException with a short code.
/// </summary>
public sealed class LauncherCommerceApi : ILauncherCommerceApi
{
    /// <summary>
    /// Cap handed to the transport for each response body: 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    private const int MaximumResponseBytes = 2 * 1024 * 1024;
    private readonly ILauncherApiTransport _transport;
    /// <summary>
    /// A null transport fails at construction rather than on the first request.
    /// </summary>
    public LauncherCommerceApi(ILauncherApiTransport transport) => _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    /// <summary>
    /// Anonymous catalog read; only "fa" and "en" are accepted, and the value is appended to the
    /// query string as given.
    /// </summary>
    public async Task<IReadOnlyList<CommerceProduct>> GetPublicCatalogAsync(string locale, CancellationToken cancellationToken)
    {
        if (locale is not "fa" and not "en") throw new LauncherApiException("invalid_commerce_locale");
        using var document = await SendAsync(HttpMethod.Get,
            "catalog/products?locale=" + locale, null, null, cancellationToken).ConfigureAwait(false);
        // Each array element must be an object that ParseProduct accepts; one bad product fails
        // the whole catalog instead of being skipped.
        var products = DataArray(document.RootElement).EnumerateArray().Select(ParseProduct).ToArray();
        // The locale passed by the caller decides which currency the prices must carry, because no
        // capability document is fetched on this path.
        ValidateCatalogProjection(products, locale);
        return products;
    }
    /// <summary>
    /// Seven authenticated GETs run one after another, not in parallel; if any one fails, its
    /// exception ends the method and the documents already received are disposed by their using
    /// declarations.
    /// </summary>
    public async Task<CommerceSnapshot> GetSnapshotAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var capability = await SendAsync(HttpMethod.Get, "commerce/capabilities", null, accessToken, cancellationToken).ConfigureAwait(false);
        using var catalog = await SendAsync(HttpMethod.Get, "catalog/products/member", null, accessToken, cancellationToken).ConfigureAwait(false);
        using var cart = await SendAsync(HttpMethod.Get, "cart", null, accessToken, cancellationToken).ConfigureAwait(false);
        using var orders = await SendAsync(HttpMethod.Get, "orders", null, accessToken, cancellationToken).ConfigureAwait(false);
        using var wallets = await SendAsync(HttpMethod.Get, "wallets", null, accessToken, cancellationToken).ConfigureAwait(false);
        using var addresses = await SendAsync(HttpMethod.Get, "addresses", null, accessToken, cancellationToken).ConfigureAwait(false);
        using var shipping = await SendAsync(HttpMethod.Get, "catalog/shipping-methods", null, accessToken, cancellationToken).ConfigureAwait(false);
        // Parsing starts only after every response has arrived, so a contract error in one section
        // discards the whole snapshot.
        var parsedCapabilities = ParseCapabilities(DataObject(capability.RootElement));
        var products = DataArray(catalog.RootElement).EnumerateArray().Select(ParseProduct).ToArray();
        var cartData = Data(cart.RootElement);
        // A JSON null "data" means the member has no cart; any other non-object value is rejected
        // by Object.
        var parsedCart = cartData.ValueKind == JsonValueKind.Null ? null : ParseCart(Object(cartData));
        var parsedOrders = DataArray(orders.RootElement).EnumerateArray().Select(ParseOrder).ToArray();
        var parsedWallets = DataArray(wallets.RootElement).EnumerateArray().Select(ParseWallet).ToArray();
        var parsedAddresses = DataArray(addresses.RootElement).EnumerateArray().Select(ParseAddress).ToArray();
        var methods = DataArray(shipping.RootElement).EnumerateArray().Select(ParseShippingMethod).ToArray();
        // Unlike the public catalog, the member catalog is checked against the locale the server
        // reports in its capabilities.
        ValidateCatalogProjection(products, parsedCapabilities.Locale);
        return new CommerceSnapshot(parsedCapabilities, products, parsedCart,
            parsedOrders, parsedWallets, parsedAddresses, methods);
    }

    /// <summary>
    /// Enforces consistency rules over a parsed catalog and throws on the first product set that
    /// breaks any of them; an empty list passes every check.
    /// </summary>
    private static void ValidateCatalogProjection(
        IReadOnlyList<CommerceProduct> products, string locale)
    {
        // Each product and each variant may show at most one price; for example a product carrying
        // both an IRT and a USD price fails here before any currency check.
        if (products.Any(product => product.Prices.Count > 1 || product.Variants.Any(
            variant => variant.Prices.Count > 1)))
            throw new LauncherApiException(
                "commerce_multiple_display_prices_rejected");
        // Every price, including variant prices, must use the locale's currency: IRT for "fa" and
        // USD for anything else.
        if (products.SelectMany(product => product.Prices.Concat(
            product.Variants.SelectMany(variant => variant.Prices)))
            .Any(price => !IsCurrencyAllowed(locale, price.Currency)))
            throw new LauncherApiException("commerce_locale_currency_mismatch");
        // Unpublished products must never appear, and a product marked unavailable may not report
        // that it can be purchased.
        if (products.Any(product => !product.Catalog.Published
            || (!product.Catalog.Available && product.CanPurchase)))
            throw new LauncherApiException(
                "invalid_commerce_catalog_projection");
        // A variant must be published exactly when it is available, and a published variant needs
        // exactly one price; a variant with published true and available false is rejected.
        if (products.Any(product => product.Variants.Any(
            variant => variant.Catalog.Published != variant.Catalog.Available
                || (variant.Catalog.Published && variant.Prices.Count != 1))))
            throw new LauncherApiException(
                "invalid_commerce_variant_projection");
        // An available product must be buyable: without variants it needs exactly one own price,
        // with variants at least one variant must be published.
        if (products.Any(product => product.Catalog.Available && (
            product.Variants.Count == 0
                ? product.Prices.Count != 1
                : product.Variants.All(variant => !variant.Catalog.Published))))
            throw new LauncherApiException(
                "invalid_commerce_catalog_projection");
    }

    /// <summary>
    /// The selection is checked before any request is made; a null variantId passes the "is &lt; 1"
    /// pattern, so only a supplied variant id must be positive.
    /// </summary>
    public async Task<CommerceCart> PutCartItemAsync(string accessToken, long productId, long? variantId, int quantity, string currency, CancellationToken cancellationToken)
    {
        // Quantity must be 1 to 1000, which matches the max_per_order range the parsers accept,
        // and currency must be IRT or USD.
        if (productId < 1 || variantId is < 1 || quantity is < 1 or > 1000 || !IsKnownCurrency(currency)) throw new LauncherApiException("invalid_commerce_selection");
        using var document = await SendAsync(HttpMethod.Put, "cart/items",
            new Dictionary<string, object?> { ["product_id"] = productId,
                ["product_variant_id"] = variantId, ["quantity"] = quantity,
                ["currency"] = currency }, accessToken, cancellationToken).ConfigureAwait(false);
        return ParseCart(DataObject(document.RootElement));
    }
    public async Task<CommerceCart> RemoveCartItemAsync(string accessToken, long cartItemId, CancellationToken cancellationToken)
    {
        if (cartItemId < 1) throw new LauncherApiException("invalid_cart_item");
        using var document = await SendAsync(HttpMethod.Delete, $"cart/items/{cartItemId}",
            null, accessToken, cancellationToken).ConfigureAwait(false);
        return ParseCart(DataObject(document.RootElement));
    }
    /// <summary>
    /// Coupon codes are trimmed and must be 1 to 64 characters with no control characters; the
    /// result is then uppercased with invariant rules, so " save10 " is sent as "SAVE10".
    /// </summary>
    public async Task<CommerceCart> ApplyCouponAsync(string accessToken, string code, CancellationToken cancellationToken)
    {
        var normalized = NormalizeText(code, 64, "invalid_coupon").ToUpperInvariant();
        using var document = await SendAsync(HttpMethod.Put, "cart/coupon",
            new Dictionary<string, object?> { ["code"] = normalized },
            accessToken, cancellationToken).ConfigureAwait(false);
        return ParseCart(DataObject(document.RootElement));
    }
    public async Task<CommerceCart> RemoveCouponAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var document = await SendAsync(HttpMethod.Delete, "cart/coupon",
            null, accessToken, cancellationToken).ConfigureAwait(false);
        return ParseCart(DataObject(document.RootElement));
    }

    /// <summary>
    /// The draft is validated and normalized by AddressPayload before any network call, so invalid
    /// input never reaches the server.
    /// </summary>
    public async Task<CommerceAddress> CreateAddressAsync(string accessToken, CommerceAddressDraft address, CancellationToken cancellationToken)
    {
        var payload = AddressPayload(address);
        using var document = await SendAsync(HttpMethod.Post, "addresses",
            payload, accessToken, cancellationToken).ConfigureAwait(false);
        return ParseAddress(DataObject(document.RootElement));
    }

    /// <summary>
    /// Same validation as creation, plus a positive address id that becomes part of the path.
    /// </summary>
    public async Task<CommerceAddress> UpdateAddressAsync(string accessToken, long addressId, CommerceAddressDraft address, CancellationToken cancellationToken)
    {
        if (addressId < 1) throw new LauncherApiException("invalid_address");
        using var document = await SendAsync(HttpMethod.Put, $"addresses/{addressId}",
            AddressPayload(address), accessToken, cancellationToken).ConfigureAwait(false);
        return ParseAddress(DataObject(document.RootElement));
    }

    /// <summary>
    /// The response has no use here, but SendAsync still needs a 2xx status and a JSON body, so an
    /// empty success body ends in "invalid_commerce_json".
    /// </summary>
    public async Task DeleteAddressAsync(string accessToken, long addressId, CancellationToken cancellationToken)
    {
        if (addressId < 1) throw new LauncherApiException("invalid_address");
        using var document = await SendAsync(HttpMethod.Delete, $"addresses/{addressId}",
            null, accessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the outgoing address body with trimmed values; every text field must be non-empty,
    /// within its limit and free of control characters (newlines included), or the call fails with
    /// "invalid_address".
    /// </summary>
    private static Dictionary<string, object?> AddressPayload(CommerceAddressDraft address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // The mobile number and postal code get their own validators and error codes; a blank
        // postal code is sent as JSON null, not as an empty string.
        return new Dictionary<string, object?>
        {
            ["label"] = NormalizeText(address.Label, 96, "invalid_address"),
            ["recipient"] = NormalizeText(address.Recipient, 191, "invalid_address"),
            ["mobile"] = ValidateIranMobile(address.Mobile),
            ["province"] = NormalizeText(address.Province, 96, "invalid_address"),
            ["city"] = NormalizeText(address.City, 96, "invalid_address"),
            ["address"] = NormalizeText(address.Address, 2000, "invalid_address"),
            ["postal_code"] = ValidatePostalCode(address.PostalCode),
            ["is_default"] = address.IsDefault
        };
    }
    /// <summary>
    /// Both ids must be positive; the server returns the updated cart, including the chosen method
    /// and its amount.
    /// </summary>
    public async Task<CommerceCart> SetShippingAsync(string accessToken, long addressId, long shippingMethodId, CancellationToken cancellationToken)
    {
        if (addressId < 1 || shippingMethodId < 1) throw new LauncherApiException("invalid_shipping_selection");
        using var document = await SendAsync(HttpMethod.Put, "cart/shipping",
            new Dictionary<string, object?> { ["shipping_address_id"] = addressId,
                ["shipping_method_id"] = shippingMethodId }, accessToken, cancellationToken).ConfigureAwait(false);
        return ParseCart(DataObject(document.RootElement));
    }
    /// <summary>
    /// The idempotency key is checked locally for length and characters before being sent along
    /// with the checkout request.
    /// </summary>
    public async Task<CommerceOrder> CheckoutAsync(string accessToken, string idempotencyKey, CancellationToken cancellationToken)
    {
        using var document = await SendAsync(HttpMethod.Post, "cart/checkout",
            new Dictionary<string, object?> { ["idempotency_key"] = ValidateIdempotency(idempotencyKey) }, accessToken, cancellationToken).ConfigureAwait(false);
        return ParseOrder(DataObject(document.RootElement));
    }
    public async Task<CommercePaymentAttempt> CreatePaymentAsync(string accessToken, Guid orderId, string provider, string idempotencyKey, CancellationToken cancellationToken)
    {
        // Only an all-zero Guid is refused locally, and the provider must be one of the three ids
        // the capability parser also allows.
        if (orderId == Guid.Empty || provider is not "zarinpal" and not "zibal" and not "ton") throw new LauncherApiException("invalid_payment_selection");
        // The "D" format writes the order id as 32 hex digits in hyphenated groups, matching the
        // format RequiredGuid expects when parsing.
        using var document = await SendAsync(HttpMethod.Post, $"orders/{orderId:D}/payments",
            new Dictionary<string, object?> { ["provider"] = provider,
                ["idempotency_key"] = ValidateIdempotency(idempotencyKey) },
            accessToken, cancellationToken).ConfigureAwait(false);
        return ParsePaymentAttempt(DataObject(document.RootElement));
    }

    /// <summary>
    /// The attempt id is checked for being exactly 26 ASCII letters or digits before being put into
    /// the path, so it cannot add path segments or query text.
    /// </summary>
    public async Task<CommercePaymentAttempt> VerifyPaymentAsync(string accessToken, string attemptId, CancellationToken cancellationToken)
    {
        var safeId = ValidateAttemptId(attemptId);
        // An empty dictionary is passed rather than null, so an empty JSON object "{}" is sent as
        // the body.
        using var document = await SendAsync(HttpMethod.Post, "payments/" + safeId + "/verify",
            new Dictionary<string, object?>(), accessToken, cancellationToken).ConfigureAwait(false);
        return ParsePaymentAttempt(DataObject(document.RootElement));
    }

    /// <summary>
    /// Amount is in minor units and must be at least 1; destination is either "wallet" or
    /// "original", and the reason is trimmed and limited to 500 characters.
    /// </summary>
    public async Task<CommerceRefund> RequestRefundAsync(string accessToken, Guid orderId, long amountMinor, string destination, string reason, string idempotencyKey, CancellationToken cancellationToken)
    {
        if (orderId == Guid.Empty || amountMinor < 1 || destination is not "wallet" and not "original")
            throw new LauncherApiException("invalid_refund_request");
        using var document = await SendAsync(HttpMethod.Post, $"orders/{orderId:D}/refunds",
            new Dictionary<string, object?> { ["amount_minor"] = amountMinor, ["destination"] = destination,
                ["reason"] = NormalizeText(reason, 500, "invalid_refund_request"), ["idempotency_key"] = ValidateIdempotency(idempotencyKey) },
            accessToken, cancellationToken).ConfigureAwait(false);
        return ParseRefund(DataObject(document.RootElement));
    }

    /// <summary>
    /// Both identifiers are checked first; the codes come back inside a "codes" array under the
    /// data object rather than as the data array itself.
    /// </summary>
    public async Task<IReadOnlyList<CommerceGiftCode>> RevealGiftCodesAsync(string accessToken, Guid orderId, long orderItemId, CancellationToken cancellationToken)
    {
        if (orderId == Guid.Empty || orderItemId < 1) throw new LauncherApiException("invalid_gift_code_selection");
        using var document = await SendAsync(HttpMethod.Get, $"orders/{orderId:D}/items/{orderItemId}/gift-codes", null, accessToken, cancellationToken).ConfigureAwait(false);
        // Each entry must have a positive id and non-empty code and masked code of at most 512
        // characters.
        return RequiredArray(DataObject(document.RootElement), "codes").EnumerateArray().Select(ParseGiftCode).ToArray();
    }

    /// <summary>
    /// Shared request path for every public method; the returned JsonDocument belongs to the
    /// caller, who disposes it through a using declaration.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, IReadOnlyDictionary<string, object?>? payload, string? accessToken, CancellationToken cancellationToken)
    {
        // A null payload means no body at all, which is how the GET and DELETE calls are sent.
        var body = payload is null ? null : JsonSerializer.SerializeToUtf8Bytes(payload);
        try
        {
            // The serialized body is wrapped without copying, so clearing the array in the finally
            // block also clears what the transport was given.
            var response = await _transport.SendAsync(method, path, body is null ? null : new ReadOnlyMemory<byte>(body), accessToken, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
            // Any status outside 200–299 becomes a mapped exception before the body is parsed as
            // success data.
            if (response.StatusCode is < (HttpStatusCode)200 or >= (HttpStatusCode)300) throw Error(response);
            try
            {
                var document = JsonDocument.Parse(response.Body, JsonOptions());
                // Runs after parsing so a body such as {"id":1,"id":2} is refused instead of
                // silently taking one of the values.
                RejectDuplicateProperties(document.RootElement);
                return document;
            }
            catch (JsonException)
            {
                // Only JSON syntax errors are mapped here; contract errors thrown by later parsing
                // keep their own codes.
                throw new LauncherApiException("invalid_commerce_json", response.StatusCode);
            }
        }
        finally
        {
            // Wipes the request bytes whether the send succeeded or threw, so idempotency keys and
            // address data do not stay in that buffer.
            if (body is not null) System.Array.Clear(body);
        }
    }

    /// <summary>
    /// Builds the exception for a failed status: the mapped code depends only on the status, while
    /// the server's own "code" is attached only when it parses as JSON and passes the character
    /// check.
    /// </summary>
    private static LauncherApiException Error(LauncherApiResponse response)
    {
        string? code = null;
        // A server code is kept only if it is a JSON string of 1 to 96 characters made of ASCII
        // letters, digits, '-' or '_'; anything else leaves it null instead of failing.
        try { using var json = JsonDocument.Parse(response.Body, JsonOptions()); if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("code", out var property) && property.ValueKind == JsonValueKind.String) { var value = property.GetString() ?? string.Empty; if (value.Length is > 0 and <= 96 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')) code = value; } }
        catch (JsonException) { }
        // Case order matters: 503 matches "commerce_unavailable" before the ">= 500" case, so 500
        // and 502 become "commerce_server_error", and any other status such as 400 becomes
        // "commerce_rejected".
        var mapped = response.StatusCode switch { HttpStatusCode.Unauthorized => "auth_required", HttpStatusCode.Forbidden => "commerce_forbidden", HttpStatusCode.NotFound => "commerce_not_found", HttpStatusCode.UnprocessableEntity => "commerce_invalid", HttpStatusCode.Conflict => "commerce_conflict", HttpStatusCode.TooManyRequests => "commerce_rate_limited", HttpStatusCode.ServiceUnavailable => "commerce_unavailable", >= HttpStatusCode.InternalServerError => "commerce_server_error", _ => "commerce_rejected" };
        return new LauncherApiException(mapped, response.StatusCode, code);
    }

    /// <summary>
    /// Parses the capability document and cross-checks locale, display currency and payment
    /// provider data; every mismatch throws instead of yielding a partial capability.
    /// </summary>
    private static CommerceCapabilities ParseCapabilities(JsonElement data)
    {
        var locale = RequiredString(data, "locale", 8);
        if (locale is not "fa" and not "en") throw new LauncherApiException("invalid_commerce_capability");
        var currency = RequiredCurrency(data, "display_currency");
        if (!IsCurrencyAllowed(locale, currency)) throw new LauncherApiException("commerce_locale_currency_mismatch");
        // The "mock" member must exist and be literally false; a missing member or true both end
        // in "mock_payment_rejected".
        if (!data.TryGetProperty("mock", out var mock) || mock.ValueKind != JsonValueKind.False) throw new LauncherApiException("mock_payment_rejected"); var payment = RequiredObject(data, "payment"); var available = RequiredBoolean(payment, "available");
        var provider = OptionalString(payment, "provider", 16); var reason = OptionalString(payment, "reason_code", 96); var asset = OptionalString(payment, "settlement_asset", 16); var assetDisplay = OptionalString(payment, "settlement_asset_display", 16); var orderCurrency = OptionalString(payment, "order_currency", 8);
        // When payment is available a known provider is required, and when it is unavailable no
        // provider may be named.
        if ((available && provider is not ("zarinpal" or "zibal" or "ton")) || (!available && provider is not null)) throw new LauncherApiException("invalid_commerce_capability");
        // An order currency, when present, must equal the display currency already tied to the
        // locale.
        if (orderCurrency is not null && orderCurrency != currency) throw new LauncherApiException("commerce_locale_currency_mismatch");
        // The "en" locale may not use either of the two redirect-based providers; together with
        // ValidateProviderOption this leaves only the wallet-based provider for English.
        if (locale == "en" && provider is "zarinpal" or "zibal") throw new LauncherApiException("commerce_locale_provider_mismatch");
        var providers = new List<CommercePaymentProviderOption>();
        // With an explicit "providers" list every option needs per-provider asset metadata;
        // without it, the single top-level provider is turned into a one-entry list below.
        if (payment.TryGetProperty("providers", out var providersValue))
        {
            // At most three entries, one per known provider id.
            if (providersValue.ValueKind != JsonValueKind.Array || providersValue.GetArrayLength() > 3) throw new LauncherApiException("invalid_commerce_capability");
            // Both maps are required even when payment is unavailable, but in that case they may
            // be empty arrays instead of objects.
            var assets = RequiredProviderMap(payment, "settlement_assets", available); var displays = RequiredProviderMap(payment, "settlement_asset_displays", available); var details = new HashSet<string>(StringComparer.Ordinal);
            foreach (var providerValue in providersValue.EnumerateArray())
            {
                var id = providerValue.ValueKind == JsonValueKind.String ? providerValue.GetString() : null;
                // Ids must be known and unique, and an explicit list needs "order_currency",
                // because each option carries that currency.
                if (id is not ("zibal" or "zarinpal" or "ton") || !details.Add(id) || orderCurrency is null) throw new LauncherApiException("invalid_commerce_capability");
                var providerAsset = RequiredString(assets, id, 16); var providerDisplay = RequiredString(displays, id, 16); ValidateProviderOption(locale, id, orderCurrency, providerAsset, providerDisplay, explicitMetadata: true);
                providers.Add(new CommercePaymentProviderOption(id, orderCurrency, providerAsset, providerDisplay));
            }
            // Payment is available exactly when at least one option was listed; the selected
            // provider must be in the list, and neither map may hold keys for providers that are
            // not listed.
            if (available != providers.Count > 0 || (available && !details.Contains(provider!)) || MapKeys(assets).Any(key => !details.Contains(key)) || MapKeys(displays).Any(key => !details.Contains(key))) throw new LauncherApiException("invalid_commerce_capability");
            var selected = providers.FirstOrDefault(option => option.Provider == provider);
            // The top-level settlement asset and display must repeat the metadata listed for the
            // selected provider.
            if (selected is not null && (selected.SettlementAsset != asset || selected.SettlementAssetDisplay != assetDisplay)) throw new LauncherApiException("invalid_commerce_capability");
        }
        else if (available)
        {
            // Single-provider form: the "fa" locale cannot use the wallet-based provider here, and
            // a missing display falls back to the asset value.
            if (locale == "fa" && provider == "ton") throw new LauncherApiException("commerce_locale_provider_mismatch"); assetDisplay ??= asset;
            // explicitMetadata is true only when order_currency was sent; otherwise the display
            // currency stands in as the order currency.
            ValidateProviderOption(locale, provider!, orderCurrency ?? currency, asset!, assetDisplay!, orderCurrency is not null);
            providers.Add(new CommercePaymentProviderOption(provider!, orderCurrency ?? currency, asset!, assetDisplay!));
        }
        return new CommerceCapabilities(locale, currency, new CommercePaymentCapability(available, provider, reason, asset, providers, orderCurrency, assetDisplay));
    }
    /// <summary>
    /// Returns a provider-to-string map; an empty array is tolerated in place of an object only
    /// while payment is unavailable.
    /// </summary>
    private static JsonElement RequiredProviderMap(JsonElement payment, string name, bool available)
    {
        if (!payment.TryGetProperty(name, out var map) || (map.ValueKind != JsonValueKind.Object && (map.ValueKind != JsonValueKind.Array || available || map.GetArrayLength() != 0))) throw new LauncherApiException("invalid_commerce_capability");
        // A map may name at most three providers, and names must be distinct.
        var keys = MapKeys(map).ToArray(); if (keys.Length > 3 || keys.Distinct(StringComparer.Ordinal).Count() != keys.Length) throw new LauncherApiException("invalid_commerce_capability");
        return map;
    }
    /// <summary>
    /// Non-object maps, such as the tolerated empty array, yield no keys.
    /// </summary>
    private static IEnumerable<string> MapKeys(JsonElement map) => map.ValueKind == JsonValueKind.Object ? map.EnumerateObject().Select(property => property.Name) : System.Array.Empty<string>();
    /// <summary>
    /// Checks a single provider option against its locale: "fa" must use IRT and "en" must use USD,
    /// and "en" only allows the wallet-based provider.
    /// </summary>
    private static void ValidateProviderOption(string locale, string provider, string currency, string asset, string display, bool explicitMetadata)
    {
        if (currency != (locale == "fa" ? "IRT" : "USD") || (locale == "en" && provider != "ton")) throw new LauncherApiException("commerce_locale_provider_mismatch");
        if (provider == "ton")
        {
            // In "fa" the wallet-based provider needs explicit metadata whose asset and display
            // are both a single required literal.
            if (locale == "fa" && (!explicitMetadata || asset != "GRAM" || display != "GRAM")) throw new LauncherApiException("commerce_locale_provider_mismatch");
            // In "en" the wallet-based provider must name one of two allowed assets, and a
            // display, when given, must be one of the same two.
            if (locale == "en" && ((asset != "TON" && asset != "GRAM") || display is not null and not ("TON" or "GRAM"))) throw new LauncherApiException("invalid_commerce_capability");
        }
        else if (asset is not (null or "IRT") || display is not null and not "IRT") throw new LauncherApiException("invalid_commerce_capability");
    }
    /// <summary>
    /// Parses a single catalog product; every field is bounded, and the nested catalog, prices,
    /// variants, policy and image are parsed through their own helpers.
    /// </summary>
    private static CommerceProduct ParseProduct(JsonElement value)
    {
        var product = Object(value); var eligibility = RequiredObject(product, "eligibility");
        // max_per_order must fall between 1 and 1000, the same range PutCartItemAsync allows for
        // quantity.
        return new CommerceProduct(RequiredInt64(product, "id", 1), RequiredString(product, "slug", 191), RequiredString(product, "type", 32), RequiredString(product, "name_fa", 300), RequiredString(product, "name_en", 300), OptionalString(product, "description_fa", 10000), OptionalString(product, "description_en", 10000), RequiredInt32(product, "max_per_order", 1, 1000), RequiredBoolean(eligibility, "can_purchase"), ParseCatalogPresentation(RequiredObject(product, "catalog")), RequiredArray(product, "prices").EnumerateArray().Select(ParsePrice).ToArray(), RequiredArray(product, "variants").EnumerateArray().Select(ParseVariant).ToArray(), ParsePurchasePolicy(product), ParseProductImage(product));
    }

    /// <summary>
    /// The policy is optional: a missing member or JSON null returns null, while any other
    /// non-object value fails the Object check.
    /// </summary>
    private static CommercePurchasePolicy? ParsePurchasePolicy(JsonElement product)
    {
        if (!product.TryGetProperty("purchase_policy", out var value)
            || value.ValueKind == JsonValueKind.Null) return null;
        _ = Object(value);
        var locked = RequiredBoolean(value, "quantity_locked");
        var max = RequiredInt32(value, "max_quantity", 1, 1000);
        var owned = RequiredBoolean(value, "already_owned");
        var use = OptionalString(value, "use_url", 200);
        // Reads as (locked and max not 1) or (use path given and either differing from the single
        // allowed path or not owned); a locked quantity must therefore be exactly 1.
        if (locked && max != 1 || use is not null
            && (use != "/games/openfront/play" || !owned))
            throw new LauncherApiException(
                "invalid_commerce_purchase_policy");
        return new CommercePurchasePolicy(locked, max, owned, use,
            RequiredBoolean(value, "renewable"));
    }

    /// <summary>
    /// image_url is preferred and cover_path is used only when it is missing or null; the chosen
    /// text is passed to CommerceProductImagePolicy.Resolve, which produces the Uri or null.
    /// </summary>
    private static Uri? ParseProductImage(JsonElement product)
    {
        var imageUrl = OptionalString(product, "image_url", 2048);
        imageUrl ??= OptionalString(product, "cover_path", 2048);
        return CommerceProductImagePolicy.Resolve(imageUrl);
    }
    /// <summary>
    /// Variants carry their own ids, names, per-order limit, presentation and prices; the
    /// cross-variant rules are applied later in ValidateCatalogProjection.
    /// </summary>
    private static CommerceVariant ParseVariant(JsonElement value)
    {
        var variant = Object(value);
        return new CommerceVariant(RequiredInt64(variant, "id", 1),
            RequiredString(variant, "sku", 96),
            RequiredString(variant, "name_fa", 300),
            RequiredString(variant, "name_en", 300),
            RequiredInt32(variant, "max_per_order", 1, 1000),
            ParseVariantPresentation(RequiredObject(variant, "catalog")),
            RequiredArray(variant, "prices").EnumerateArray().Select(ParsePrice)
                .ToArray());
    }
    /// <summary>
    /// Product-level presentation adds a family from a fixed set; availability text is checked by
    /// ValidateAvailability.
    /// </summary>
    private static CommerceCatalogPresentation ParseCatalogPresentation(
        JsonElement catalog)
    {
        var family = RequiredString(catalog, "family", 32);
        if (family is not ("gift_card" or "network_plan" or "game_server"
            or "game_service" or "general"))
            throw new LauncherApiException(
                "invalid_commerce_catalog_projection");
        var available = RequiredBoolean(catalog, "available");
        var published = RequiredBoolean(catalog, "published");
        var reason = OptionalString(catalog, "unavailable_reason", 96);
        var messageFa = OptionalString(catalog,
            "availability_message_fa", 500);
        var messageEn = OptionalString(catalog,
            "availability_message_en", 500);
        ValidateAvailability(available, reason, messageFa, messageEn);
        return new CommerceCatalogPresentation(family, available, published,
            reason, messageFa, messageEn,
            ParseCatalogDetails(RequiredArray(catalog, "details")));
    }
    /// <summary>
    /// Same as the product presentation but without a family field.
    /// </summary>
    private static CommerceVariantPresentation ParseVariantPresentation(
        JsonElement catalog)
    {
        var available = RequiredBoolean(catalog, "available");
        var published = RequiredBoolean(catalog, "published");
        var reason = OptionalString(catalog, "unavailable_reason", 96);
        var messageFa = OptionalString(catalog,
            "availability_message_fa", 500);
        var messageEn = OptionalString(catalog,
            "availability_message_en", 500);
        ValidateAvailability(available, reason, messageFa, messageEn);
        return new CommerceVariantPresentation(available, published, reason,
            messageFa, messageEn,
            ParseCatalogDetails(RequiredArray(catalog, "details")));
    }
    /// <summary>
    /// Parses up to 16 detail rows, each with a key from a fixed set and Persian and English labels
    /// and values.
    /// </summary>
    private static IReadOnlyList<CommerceCatalogDetail> ParseCatalogDetails(
        JsonElement details)
    {
        var values = new List<CommerceCatalogDetail>();
        foreach (var entry in details.EnumerateArray())
        {
            // The check runs before adding, so 16 entries pass and a 17th throws.
            if (values.Count >= 16)
                throw new LauncherApiException(
                    "invalid_commerce_catalog_projection");
            var detail = Object(entry);
            var key = RequiredString(detail, "key", 32);
            if (key is not ("seats" or "quota" or "duration" or "server"
                or "region" or "offer_kind" or "game" or "denomination"))
                throw new LauncherApiException(
                    "invalid_commerce_catalog_projection");
            values.Add(new CommerceCatalogDetail(key,
                RequiredString(detail, "label_fa", 96),
                RequiredString(detail, "label_en", 96),
                RequiredString(detail, "value_fa", 300),
                RequiredString(detail, "value_en", 300)));
        }
        return values;
    }
    /// <summary>
    /// Available items must carry no reason or messages; unavailable items need a non-blank reason
    /// plus both localized messages.
    /// </summary>
    private static void ValidateAvailability(bool available,
        string? reason, string? messageFa, string? messageEn)
    {
        if (available
            ? reason is not null || messageFa is not null || messageEn is not null
            : string.IsNullOrWhiteSpace(reason) || string.IsNullOrWhiteSpace(messageFa)
                || string.IsNullOrWhiteSpace(messageEn))
            throw new LauncherApiException(
                "invalid_commerce_catalog_projection");
    }
    /// <summary>
    /// Price amounts may be zero, and the currency must be IRT or USD; the locale match is checked
    /// later.
    /// </summary>
    private static CommercePrice ParsePrice(JsonElement value) { var price = Object(value); return new CommercePrice(RequiredCurrency(price, "currency"), RequiredInt64(price, "amount_minor", 0)); }
    /// <summary>
    /// Parses a cart; coupon and shipping method are read only when their members are objects, so
    /// null or absent leaves them null.
    /// </summary>
    private static CommerceCart ParseCart(JsonElement cart)
    {
        var cartId = RequiredGuid(cart, "id");
        var currency = RequiredCurrency(cart, "currency");
        string? coupon = null; if (cart.TryGetProperty("coupon", out var couponValue) && couponValue.ValueKind == JsonValueKind.Object) coupon = RequiredString(couponValue, "name", 191);
        // The shipping method id must be positive while its amount may be zero.
        long? method = null; long? shipping = null; if (cart.TryGetProperty("shipping_method", out var methodValue) && methodValue.ValueKind == JsonValueKind.Object) { method = RequiredInt64(methodValue, "id", 1); shipping = RequiredInt64(methodValue, "amount_minor", 0); }
        // requires_shipping is three-state: absent gives null, but when present it must be a
        // boolean, so an explicit JSON null is rejected.
        return new CommerceCart(cartId, currency, RequiredArray(cart, "items").EnumerateArray().Select(ParseCartItem).ToArray(), RequiredInt64(cart, "subtotal_minor", 0), coupon, method, shipping, cart.TryGetProperty("requires_shipping", out _) ? RequiredBoolean(cart, "requires_shipping") : null);
    }
    /// <summary>
    /// Parses a cart line; display names come from the variant when a variant object is present,
    /// otherwise from the product.
    /// </summary>
    private static CommerceCartItem ParseCartItem(JsonElement value)
    {
        var item = Object(value); var product = RequiredObject(item, "product"); JsonElement? variant = item.TryGetProperty("variant", out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
        var unitAmount = OptionalInt64(item, "unit_amount_minor", 0); var totalAmount = OptionalInt64(item, "total_amount_minor", 0); var priceAvailable = RequiredBoolean(item, "price_available");
        // price_available must match whether both amounts were sent: true needs both, false needs
        // neither or only one missing.
        if (priceAvailable != (unitAmount.HasValue && totalAmount.HasValue)) throw new LauncherApiException("invalid_commerce_contract");
        var itemId = RequiredInt64(item, "id", 1); var productId = RequiredInt64(product, "id", 1); long? variantId = variant is null ? null : RequiredInt64(variant.Value, "id", 1);
        // The purchase policy and image are read from the nested product object, not from the line
        // item.
        return new CommerceCartItem(itemId, productId, variantId, RequiredString(product, "type", 32), variant is null ? RequiredString(product, "name_fa", 300) : RequiredString(variant.Value, "name_fa", 300), variant is null ? RequiredString(product, "name_en", 300) : RequiredString(variant.Value, "name_en", 300), RequiredInt32(item, "quantity", 1, 1000), unitAmount, totalAmount, priceAvailable, ParsePurchasePolicy(product), ParseProductImage(product));
    }
    /// <summary>
    /// Parses an order; an invoice number is read only when "invoice" is an object, and the
    /// timestamps are optional.
    /// </summary>
    private static CommerceOrder ParseOrder(JsonElement value)
    {
        var order = Object(value); string? invoice = null; if (order.TryGetProperty("invoice", out var invoiceValue) && invoiceValue.ValueKind == JsonValueKind.Object) invoice = RequiredString(invoiceValue, "invoice_number", 96);
        // All money fields are minor units and must be zero or more; no consistency between
        // subtotal, discount, shipping and total is checked here.
        return new CommerceOrder(RequiredGuid(order, "id"), RequiredString(order, "status", 24), RequiredString(order, "fulfillment_status", 24), RequiredCurrency(order, "currency"), RequiredInt64(order, "subtotal_minor", 0), RequiredInt64(order, "discount_minor", 0), RequiredInt64(order, "shipping_amount_minor", 0), RequiredInt64(order, "total_minor", 0), OptionalDate(order, "expires_at"), invoice, RequiredArray(order, "items").EnumerateArray().Select(ParseOrderItem).ToArray(), RequiredArray(order, "refunds").EnumerateArray().Select(ParseRefund).ToArray(), OptionalDate(order, "created_at"));
    }
    /// <summary>
    /// delivery_kind must be one of six fixed values, otherwise "invalid_commerce_order" is thrown.
    /// </summary>
    private static CommerceOrderItem ParseOrderItem(JsonElement value)
    {
        var item = Object(value);
        var delivery = RequiredString(item, "delivery_kind", 32);
        if (delivery is not ("gift_code" or "game_service" or "network_service" or "physical" or "digital" or "other")) throw new LauncherApiException("invalid_commerce_order");
        return new CommerceOrderItem(RequiredInt64(item, "id", 1), RequiredString(item, "name", 300), RequiredInt32(item, "quantity", 1, 1000), RequiredInt64(item, "unit_amount_minor", 0), RequiredInt64(item, "total_amount_minor", 0), RequiredString(item, "fulfillment_status", 24), delivery, CommerceProductImagePolicy.Resolve(OptionalString(item, "image_url", 2048)));
    }
    /// <summary>
    /// Refund amounts must be at least 1 and the destination must be "wallet" or "original", the
    /// same values RequestRefundAsync sends.
    /// </summary>
    private static CommerceRefund ParseRefund(JsonElement value)
    {
        var refund = Object(value); var destination = RequiredString(refund, "destination", 16); if (destination is not ("wallet" or "original")) throw new LauncherApiException("invalid_refund_contract"); return new CommerceRefund(RequiredString(refund, "id", 32), RequiredString(refund, "status", 24), destination, RequiredCurrency(refund, "currency"), RequiredInt64(refund, "amount_minor", 1), OptionalDate(refund, "created_at"));
    }
    /// <summary>
    /// Both the full and masked codes are required, and delivered_at may be absent.
    /// </summary>
    private static CommerceGiftCode ParseGiftCode(JsonElement value) { var code = Object(value); return new CommerceGiftCode(RequiredInt64(code, "id", 1), RequiredString(code, "code", 512), RequiredString(code, "masked_code", 512), OptionalDate(code, "delivered_at")); }
    /// <summary>
    /// Balance must be zero or more; each ledger entry is parsed by ParseWalletEntry.
    /// </summary>
    private static CommerceWallet ParseWallet(JsonElement value)
    {
        var wallet = Object(value);
        return new CommerceWallet(RequiredInt64(wallet, "id", 1), RequiredCurrency(wallet, "currency"), RequiredInt64(wallet, "balance_minor", 0), RequiredArray(wallet, "entries").EnumerateArray().Select(ParseWalletEntry).ToArray());
    }
    private static CommerceWalletLedgerEntry ParseWalletEntry(JsonElement value)
    {
        // Passing long.MinValue as minimum lets any signed 64-bit amount through, so debits appear
        // as negative values.
        var entry = Object(value); return new CommerceWalletLedgerEntry(RequiredInt64(entry, "id", 1), RequiredString(entry, "wallet_transaction_id", 64), RequiredInt64(entry, "amount_signed", long.MinValue), OptionalDate(entry, "created_at"));
    }
    /// <summary>
    /// Inbound addresses accept any postal code of up to 10 characters, unlike the strict 10-digit
    /// check applied when sending.
    /// </summary>
    private static CommerceAddress ParseAddress(JsonElement value)
    {
        var address = Object(value);
        return new CommerceAddress(RequiredInt64(address, "id", 1), RequiredString(address, "label", 96), RequiredString(address, "recipient", 191), RequiredString(address, "mobile", 32), RequiredString(address, "province", 96), RequiredString(address, "city", 96), RequiredString(address, "address", 2000), OptionalString(address, "postal_code", 10), RequiredBoolean(address, "is_default"));
    }
    /// <summary>
    /// Shipping method amounts may be zero and must carry IRT or USD.
    /// </summary>
    private static CommerceShippingMethod ParseShippingMethod(JsonElement value)
    {
        var method = Object(value);
        return new CommerceShippingMethod(RequiredInt64(method, "id", 1), RequiredString(method, "code", 64), RequiredString(method, "name_fa", 191), RequiredString(method, "name_en", 191), RequiredCurrency(method, "currency"), RequiredInt64(method, "amount_minor", 0));
    }
    /// <summary>
    /// Accepts a payment attempt only if it is a real chargeable attempt with the data its provider
    /// needs to continue.
    /// </summary>
    private static CommercePaymentAttempt ParsePaymentAttempt(JsonElement attempt)
    {
        var provider = RequiredString(attempt, "provider", 16);
        // Unknown providers are reported with the same code as mock payments.
        if (provider is not ("zarinpal" or "zibal" or "ton"))
            throw new LauncherApiException("mock_payment_rejected");
        var payload = RequiredObject(attempt, "provider_payload");
        var mock = RequiredBoolean(payload, "mock");
        var chargeable = RequiredBoolean(payload, "chargeable");
        // The payload must state mock false and chargeable true; either flag the other way rejects
        // the attempt.
        if (mock || !chargeable)
            throw new LauncherApiException("mock_payment_rejected");
        Uri? redirect = null;
        var redirectText = OptionalString(payload, "redirect_url", 2048);
        // A redirect must parse as an absolute URI; relative text fails with
        // "invalid_payment_redirect".
        if (redirectText is not null && !Uri.TryCreate(redirectText,
            UriKind.Absolute, out redirect)) throw new LauncherApiException("invalid_payment_redirect");
        CommerceTonWalletRequest? wallet = null;
        if (payload.TryGetProperty("wallet", out var walletValue)
            && walletValue.ValueKind == JsonValueKind.Object)
        {
            // validUntil is Unix seconds of at least 1, converted to a UTC DateTimeOffset.
            var validUntil = RequiredInt64(walletValue, "validUntil", 1);
            wallet = new CommerceTonWalletRequest(
                RequiredString(walletValue, "queryId", 128),
                RequiredString(walletValue, "address", 128),
                RequiredAtomic(walletValue, "amount"),
                RequiredString(walletValue, "memo", 256),
                DateTimeOffset.FromUnixTimeSeconds(validUntil),
                RequiredString(walletValue, "network", 16));
        }
        // The wallet-based provider must return a wallet request, and the other two must return a
        // redirect.
        if ((provider == "ton" && wallet is null)
            || (provider != "ton" && redirect is null))
            throw new LauncherApiException("invalid_payment_contract");
        // The id goes through the same 26-character check as VerifyPaymentAsync, so it can later
        // be passed straight back into that method.
        return new CommercePaymentAttempt(
            ValidateAttemptId(RequiredString(attempt, "id", 32)),
            RequiredGuid(attempt, "order_id"), provider,
            RequiredString(attempt, "status", 24),
            RequiredCurrency(attempt, "currency"),
            RequiredInt64(attempt, "amount_minor", 1),
            OptionalString(attempt, "settlement_asset", 16),
            OptionalAtomic(attempt, "settlement_amount_atomic"),
            OptionalDate(attempt, "quote_expires_at"), redirect, wallet,
            chargeable, mock);
    }

    /// <summary>
    /// Every success body must be an object with a "data" member; the value of data itself is not
    /// checked here.
    /// </summary>
    private static JsonElement Data(JsonElement root) { if (!Object(root).TryGetProperty("data", out var data)) throw new LauncherApiException("invalid_commerce_contract"); return data; }
    private static JsonElement DataObject(JsonElement root) => Object(Data(root));
    private static JsonElement DataArray(JsonElement root) => Array(Data(root));
    /// <summary>
    /// Object and Array only check the kind and return the same element, so callers can chain them
    /// on child values.
    /// </summary>
    private static JsonElement Object(JsonElement value) => value.ValueKind == JsonValueKind.Object ? value : throw new LauncherApiException("invalid_commerce_contract");
    private static JsonElement Array(JsonElement value) => value.ValueKind == JsonValueKind.Array ? value : throw new LauncherApiException("invalid_commerce_contract");
    private static JsonElement RequiredObject(JsonElement value, string name) => value.TryGetProperty(name, out var child) ? Object(child) : throw new LauncherApiException("invalid_commerce_contract");
    private static JsonElement RequiredArray(JsonElement value, string name) => value.TryGetProperty(name, out var child) ? Array(child) : throw new LauncherApiException("invalid_commerce_contract");
    /// <summary>
    /// Adds to OptionalString that the member is present, not null and not empty.
    /// </summary>
    private static string RequiredString(JsonElement value, string name, int maximumLength) { var result = OptionalString(value, name, maximumLength); return result is { Length: > 0 } ? result : throw new LauncherApiException("invalid_commerce_contract"); }
    /// <summary>
    /// Returns null for a missing member or JSON null; any other kind than string is a contract
    /// error.
    /// </summary>
    private static string? OptionalString(JsonElement value, string name, int maximumLength)
    {
        if (!value.TryGetProperty(name, out var child) || child.ValueKind == JsonValueKind.Null) return null;
        if (child.ValueKind != JsonValueKind.String) throw new LauncherApiException("invalid_commerce_contract");
        var text = child.GetString() ?? string.Empty;
        // Tab, line feed and carriage return are allowed; every other control character and
        // over-length text are rejected.
        if (text.Length > maximumLength || text.Any(character => char.IsControl(character) && character is not '\t' and not '\n' and not '\r')) throw new LauncherApiException("invalid_commerce_contract");
        return text;
    }
    /// <summary>
    /// Only JSON true or false is accepted; strings like "true" and numbers fail.
    /// </summary>
    private static bool RequiredBoolean(JsonElement value, string name) => value.TryGetProperty(name, out var child) && child.ValueKind is JsonValueKind.True or JsonValueKind.False ? child.GetBoolean() : throw new LauncherApiException("invalid_commerce_contract");
    /// <summary>
    /// The value must be an integral JSON number that fits in 64 bits and is at least minimum; 1.5
    /// fails TryGetInt64.
    /// </summary>
    private static long RequiredInt64(JsonElement value, string name, long minimum) { if (!value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.Number || !child.TryGetInt64(out var result) || result < minimum) throw new LauncherApiException("invalid_commerce_contract"); return result; }
    private static long? OptionalInt64(JsonElement value, string name, long minimum) { if (!value.TryGetProperty(name, out var child) || child.ValueKind == JsonValueKind.Null) return null; if (child.ValueKind != JsonValueKind.Number || !child.TryGetInt64(out var result) || result < minimum) throw new LauncherApiException("invalid_commerce_contract"); return result; }
    /// <summary>
    /// Both bounds are inclusive, so RequiredInt32(x, "quantity", 1, 1000) accepts 1 and 1000.
    /// </summary>
    private static int RequiredInt32(JsonElement value, string name, int minimum, int maximum) { if (!value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.Number || !child.TryGetInt32(out var result) || result < minimum || result > maximum) throw new LauncherApiException("invalid_commerce_contract"); return result; }
    /// <summary>
    /// Only the hyphenated 36-character form is parsed, and an all-zero Guid is rejected.
    /// </summary>
    private static Guid RequiredGuid(JsonElement value, string name) { if (!value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.String || !Guid.TryParseExact(child.GetString(), "D", out var result) || result == Guid.Empty) throw new LauncherApiException("invalid_commerce_contract"); return result; }
    /// <summary>
    /// Dates are parsed with invariant culture and round-trip kind, so an offset in the text is
    /// kept; an unparsable value throws instead of becoming null.
    /// </summary>
    private static DateTimeOffset? OptionalDate(JsonElement value, string name) { var text = OptionalString(value, name, 64); if (text is null) return null; if (!DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var result)) throw new LauncherApiException("invalid_commerce_contract"); return result; }
    private static string RequiredCurrency(JsonElement value, string name) { var result = RequiredString(value, name, 8); if (!IsKnownCurrency(result)) throw new LauncherApiException("invalid_commerce_currency"); return result; }
    private static bool IsKnownCurrency(string currency) => currency is "IRT" or "USD";
    /// <summary>
    /// Any locale other than "fa" is treated as the USD locale.
    /// </summary>
    private static bool IsCurrencyAllowed(string locale, string currency) => locale == "fa" ? currency == "IRT" : currency == "USD";
    private static string RequiredAtomic(JsonElement value, string name) => !value.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.String ? throw new LauncherApiException("invalid_commerce_contract") : ValidateAtomic(child.GetString());
    private static string? OptionalAtomic(JsonElement value, string name) { var text = OptionalString(value, name, 96); return text is null ? null : ValidateAtomic(text); }
    /// <summary>
    /// Atomic amounts are strings of 1 to 96 ASCII digits without a leading zero, so "0" and "007"
    /// are rejected, and values too large for long can still be carried.
    /// </summary>
    private static string ValidateAtomic(string? atomic) => string.IsNullOrEmpty(atomic) || atomic.Length > 96 || atomic[0] == '0' || atomic.Any(character => character is < '0' or > '9') ? throw new LauncherApiException("invalid_atomic_amount") : atomic;
    /// <summary>
    /// Idempotency keys are 8 to 96 characters of ASCII letters, digits, '-', '.', ':' or '_'.
    /// </summary>
    private static string ValidateIdempotency(string value) { var length = value.Length; if (length is < 8 or > 96 || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not ':' and not '_')) throw new LauncherApiException("invalid_commerce_idempotency"); return value; }
    /// <summary>
    /// Exactly 26 ASCII letters or digits; any other length or character throws
    /// "invalid_payment_attempt".
    /// </summary>
    private static string ValidateAttemptId(string value) => value.Length != 26 || value.Any(character => !char.IsAsciiLetterOrDigit(character)) ? throw new LauncherApiException("invalid_payment_attempt") : value;
    /// <summary>
    /// Trims and then rejects empty, over-long or control-character text with the caller's error
    /// code; unlike OptionalString, tabs and newlines are refused too.
    /// </summary>
    private static string NormalizeText(string? value, int maximumLength, string code) { var text = value?.Trim() ?? string.Empty; if (text.Length == 0 || text.Length > maximumLength || text.Any(char.IsControl)) throw new LauncherApiException(code); return text; }
    /// <summary>
    /// After trimming, the number must be exactly 11 ASCII digits starting with "09".
    /// </summary>
    private static string ValidateIranMobile(string? value) { var text = value?.Trim() ?? string.Empty; if (text.Length != 11 || !text.StartsWith("09", StringComparison.Ordinal) || text.Any(character => character is < '0' or > '9')) throw new LauncherApiException("invalid_address_mobile"); return text; }
    /// <summary>
    /// A blank postal code becomes null; otherwise it must be exactly 10 ASCII digits.
    /// </summary>
    private static string? ValidatePostalCode(string? value) { var text = value?.Trim() ?? string.Empty; if (text.Length == 0) return null; if (text.Length != 10 || text.Any(character => character is < '0' or > '9')) throw new LauncherApiException("invalid_postal_code"); return text; }
    /// <summary>
    /// Walks the whole tree recursively; nesting depth is already limited by MaxDepth during
    /// parsing.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Ordinal comparison means names that differ only in case, such as "id" and "Id",
            // count as distinct.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                // Checked before recursing, so a repeated name at an outer level is reported
                // before anything nested inside it.
                if (!names.Add(property.Name)) throw new LauncherApiException("duplicate_commerce_field");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray()) RejectDuplicateProperties(child);
        }
    }
    /// <summary>
    /// A fresh options value per call: trailing commas and comments are refused and nesting is
    /// limited to 48 levels.
    /// </summary>
    private static JsonDocumentOptions JsonOptions() => new() { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 48 };
}
