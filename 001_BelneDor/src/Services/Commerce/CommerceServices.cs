/*
 * Immutable records describe orders, wallets with their ledger entries, and gift codes, with every
 * money amount held as a long integer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BelneDor.Services.Commerce;

/// <summary>
/// Nothing here checks that TotalMinor agrees with subtotal, discount and shipping.
/// </summary>
public sealed record CommerceOrder(
    Guid Id,
    string Status,
    string FulfillmentStatus,
    string Currency,
    long SubtotalMinor,
    long DiscountMinor,
    long ShippingAmountMinor,
    long TotalMinor,
    DateTimeOffset? ExpiresAt,
    string? InvoiceNumber,
    IReadOnlyList<CommerceOrderItem> Items,
    IReadOnlyList<CommerceRefund> Refunds,
    DateTimeOffset? CreatedAt);

/// <summary>
/// AmountSigned carries its direction in its sign.
/// </summary>
public sealed record CommerceWalletLedgerEntry(
    long Id,
    string TransactionId,
    long AmountSigned,
    DateTimeOffset? CreatedAt);

/// <summary>
/// BalanceMinor is stored separately and is not derived from Entries.
/// </summary>
public sealed record CommerceWallet(
    long Id,
    string Currency,
    long BalanceMinor,
    IReadOnlyList<CommerceWalletLedgerEntry> Entries);

/// <summary>
/// Carries both the full Code and MaskedCode.
/// </summary>
public sealed record CommerceGiftCode(
    long Id,
    string Code,
    string MaskedCode,
    DateTimeOffset? DeliveredAt);
