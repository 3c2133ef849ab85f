/*
 * Immutable refund record with string status and destination, a long amount and a nullable
 * creation time.
 */
using System;

namespace BelneDor.Services.Commerce;

public sealed record CommerceRefund(
    string Id,
    string Status,
    string Destination,
    string Currency,
    long AmountMinor,
    DateTimeOffset? CreatedAt);
