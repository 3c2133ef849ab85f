/*
 * Immutable order line with quantity, long unit and total amounts, status strings and an optional
 * image URI.
 */
using System;

namespace BelneDor.Services.Commerce;

public sealed record CommerceOrderItem(
    long Id,
    string Name,
    int Quantity,
    long UnitAmountMinor,
    long TotalAmountMinor,
    string FulfillmentStatus,
    string DeliveryKind,
    Uri? ImageUri = null);
