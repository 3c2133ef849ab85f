/*
 * Immutable records with value equality carry addresses, shipping methods and payment attempts
 * through the commerce code, with money held as whole-number amounts beside a currency string.
 */
using System;

namespace BelneDor.Services.Commerce;

public sealed record CommerceAddress(
    long Id,
    string Label,
    string Recipient,
    string Mobile,
    string Province,
    string City,
    string Address,
    string PostalCode,
    bool IsDefault);

public sealed record CommerceShippingMethod(
    long Id,
    string Code,
    string NameFa,
    string NameEn,
    string Currency,
    long AmountMinor);

/// <summary>
/// The atomic amount is a string, so it is not limited to the range of a numeric type.
/// </summary>
public sealed record CommerceTonWalletRequest(
    string QueryId,
    string Address,
    string AmountAtomic,
    string Memo,
    DateTimeOffset ExpiresAt,
    string Network);

/// <summary>
/// The redirect URI and the TON wallet request are both nullable, so an attempt may carry either,
/// both or neither.
/// </summary>
public sealed record CommercePaymentAttempt(
    string Id,
    Guid OrderId,
    string Provider,
    string Status,
    string Currency,
    long AmountMinor,
    string SettlementAsset,
    string SettlementAmountAtomic,
    DateTimeOffset? QuoteExpiresAt,
    Uri? RedirectUri,
    CommerceTonWalletRequest? TonWallet,
    bool Chargeable,
    bool Mock);
