/*
 * Immutable records describe a commerce variant with its prices and a catalog presentation, where
 * catalog-level and variant-level presentations share availability flags, bilingual messages and
 * detail entries.
 */
using System.Collections.Generic;

namespace BelneDor.Services.Commerce;

public sealed record CommercePrice(
    string Currency,
    long AmountMinor);

public sealed record CommerceCatalogDetail(
    string Key,
    string LabelFa,
    string LabelEn,
    string ValueFa,
    string ValueEn);

/// <summary>
/// Differs from the variant presentation only by the extra Family field.
/// </summary>
public sealed record CommerceCatalogPresentation(
    string Family,
    bool Available,
    bool Published,
    string? UnavailableReason,
    string AvailabilityMessageFa,
    string AvailabilityMessageEn,
    IReadOnlyList<CommerceCatalogDetail> Details);

public sealed record CommerceVariantPresentation(
    bool Available,
    bool Published,
    string? UnavailableReason,
    string AvailabilityMessageFa,
    string AvailabilityMessageEn,
    IReadOnlyList<CommerceCatalogDetail> Details);

/// <summary>
/// Prices is a list of currency-and-amount pairs, so one variant can carry several prices.
/// </summary>
public sealed record CommerceVariant(
    long Id,
    string Sku,
    string NameFa,
    string NameEn,
    int MaximumQuantity,
    CommerceVariantPresentation Catalog,
    IReadOnlyList<CommercePrice> Prices);
