/*
 * Records describing payment capability: the offered providers, each with an order currency and
 * settlement asset, and whether payment is available or the reason code when it is not.
 */
namespace BelneDor.Services.Commerce;

public sealed record CommercePaymentProviderOption(
    string Provider,
    string OrderCurrency,
    string SettlementAsset,
    string SettlementAssetDisplay);

public sealed record CommercePaymentCapability(
    bool Available,
    string? Provider,
    string? ReasonCode,
    string? SettlementAsset,
    IReadOnlyList<CommercePaymentProviderOption>? Providers = null,
    string? OrderCurrency = null,
    string? SettlementAssetDisplay = null);

public sealed record CommerceCapabilities(
    string? Locale,
    string? DisplayCurrency,
    CommercePaymentCapability Payment);
