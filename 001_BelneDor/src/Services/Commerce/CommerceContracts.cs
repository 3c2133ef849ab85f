/*
 * Store contracts: a hook that opens a payment attempt in a browser, and an API for catalog, cart,
 * coupons, addresses, shipping, checkout, payment, refunds and gift codes. Every
 * ILauncherCommerceApi method except GetPublicCatalogAsync takes an access token. Checkout,
 * payment creation and refund requests each take an idempotency key.
 */
namespace BelneDor.Services.Commerce;

public interface ICommercePaymentBrowser
{
    CommerceBrowserResult Open(CommercePaymentAttempt attempt);
}

public interface ILauncherCommerceApi
{
    Task<IReadOnlyList<CommerceProduct>> GetPublicCatalogAsync(
        string locale,
        CancellationToken cancellationToken);

    Task<CommerceSnapshot> GetSnapshotAsync(
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// variantId may be null; the currency travels with each cart put, and the updated cart comes
    /// back.
    /// </summary>
    Task<CommerceCart> PutCartItemAsync(
        string accessToken,
        long productId,
        long? variantId,
        int quantity,
        string currency,
        CancellationToken cancellationToken);

    Task<CommerceCart> RemoveCartItemAsync(
        string accessToken,
        long cartItemId,
        CancellationToken cancellationToken);

    Task<CommerceCart> ApplyCouponAsync(
        string accessToken,
        string code,
        CancellationToken cancellationToken);

    Task<CommerceCart> RemoveCouponAsync(
        string accessToken,
        CancellationToken cancellationToken);

    Task<CommerceAddress> CreateAddressAsync(
        string accessToken,
        CommerceAddressDraft address,
        CancellationToken cancellationToken);

    Task<CommerceAddress> UpdateAddressAsync(
        string accessToken,
        long addressId,
        CommerceAddressDraft address,
        CancellationToken cancellationToken);

    Task DeleteAddressAsync(
        string accessToken,
        long addressId,
        CancellationToken cancellationToken);

    Task<CommerceCart> SetShippingAsync(
        string accessToken,
        long addressId,
        long shippingMethodId,
        CancellationToken cancellationToken);

    Task<CommerceOrder> CheckoutAsync(
        string accessToken,
        string idempotencyKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Creates an attempt for an order with a named provider; VerifyPaymentAsync later takes the
    /// attempt id as a string, not a Guid.
    /// </summary>
    Task<CommercePaymentAttempt> CreatePaymentAsync(
        string accessToken,
        Guid orderId,
        string provider,
        string idempotencyKey,
        CancellationToken cancellationToken);

    Task<CommercePaymentAttempt> VerifyPaymentAsync(
        string accessToken,
        string attemptId,
        CancellationToken cancellationToken);

    /// <summary>
    /// amountMinor is a long in minor units, for example 12500 for 125.00 in a currency with two
    /// decimals.
    /// </summary>
    Task<CommerceRefund> RequestRefundAsync(
        string accessToken,
        Guid orderId,
        long amountMinor,
        string destination,
        string reason,
        string idempotencyKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Addresses one order line by the order Guid and a numeric item id.
    /// </summary>
    Task<IReadOnlyList<CommerceGiftCode>> RevealGiftCodesAsync(
        string accessToken,
        Guid orderId,
        long orderItemId,
        CancellationToken cancellationToken);
}
