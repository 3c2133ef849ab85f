/*
 * Declares two immutable positional records: one gathers commerce state (capabilities, products,
 * cart, orders, wallets, addresses, shipping methods) into a single value, the other holds address
 * fields.
 */
using System.Collections.Generic;

namespace BelneDor.Services.Commerce;

/// <summary>
/// Record equality compares the list properties by reference, so two snapshots with equal contents
/// in different list instances are unequal.
/// </summary>
public sealed record CommerceSnapshot(
    CommerceCapabilities Capabilities,
    IReadOnlyList<CommerceProduct> Products,
    CommerceCart Cart,
    IReadOnlyList<CommerceOrder> Orders,
    IReadOnlyList<CommerceWallet> Wallets,
    IReadOnlyList<CommerceAddress> Addresses,
    IReadOnlyList<CommerceShippingMethod> ShippingMethods);

/// <summary>
/// The record does no validation, so any string, including null or empty, is accepted.
/// </summary>
public sealed record CommerceAddressDraft(
    string Label,
    string Recipient,
    string Mobile,
    string Province,
    string City,
    string Address,
    string PostalCode,
    bool IsDefault);
