using System;
using System.Collections.Generic;

namespace BelneDor.Services.Commerce;

/// <summary>
/// Raw purchase eligibility of a product: quantity limits, ownership and renewal.
/// </summary>
public sealed record CommercePurchasePolicy(
    bool QuantityLocked,
    int MaximumQuantity,
    bool AlreadyOwned,
    string UsePath,
    bool Renewable);

/// <summary>
/// Raw catalog product DTO.
/// </summary>
public sealed record CommerceProduct(
    long Id,
    string Slug,
    string Type,
    string NameFa,
    string NameEn,
    string DescriptionFa,
    string DescriptionEn,
    int MaximumQuantity,
    bool CanPurchase,
    CommerceCatalogPresentation Catalog,
    IReadOnlyList<CommercePrice> Prices,
    IReadOnlyList<CommerceVariant> Variants,
    CommercePurchasePolicy? PurchasePolicy = null,
    Uri? ImageUri = null);

/// <summary>
/// Raw cart item DTO.
/// </summary>
public sealed record CommerceCartItem(
    long Id,
    long ProductId,
    long? VariantId,
    string ProductType,
    string NameFa,
    string NameEn,
    int Quantity,
    long? UnitAmountMinor,
    long? TotalAmountMinor,
    bool PriceAvailable,
    CommercePurchasePolicy? PurchasePolicy = null,
    Uri? ImageUri = null);
