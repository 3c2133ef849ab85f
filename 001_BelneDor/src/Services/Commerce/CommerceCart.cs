/*
 * Immutable cart record: currency, items, a long subtotal, and nullable coupon and shipping
 * fields; RequiresShipping defaults to null when omitted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelneDor.Services.Commerce;

public sealed record CommerceCart(
    Guid Id,
    string Currency,
    IReadOnlyList<CommerceCartItem> Items,
    long SubtotalMinor,
    string? CouponName,
    long? ShippingMethodId,
    long? ShippingAmountMinor,
    bool? RequiresShipping = null);
