using BelneDor.Services.Commerce;

namespace BelneDor.ViewModels;

public sealed partial class CommerceCenterViewModel
{
    public bool IsEditingAddress => _editingAddressId is not null;

    /// <summary>
    /// Checkout needs a confirmed cart and, when shipping is required, a chosen shipping method.
    /// </summary>
    public bool CanCheckout =>
        CanMutateCart && CheckoutConfirmed &&
        (!RequiresShipping || _snapshot?.Cart?.ShippingMethodId is not null);

    /// <summary>
    /// Signed-in view: every collection is rebuilt from the snapshot and the selections are found
    /// again by id. A payment attempt survives the reload while its order and provider stay
    /// selected.
    /// </summary>
    private void ApplySnapshot(CommerceSnapshot snapshot)
    {
        var productId = SelectedProduct?.Id;
        var orderId = SelectedOrder?.Id;
        var addressId = SelectedAddress?.Id;
        var shippingId = SelectedShipping?.Id ?? snapshot.Cart?.ShippingMethodId;
        var provider = SelectedPaymentProvider?.Provider ?? snapshot.Capabilities.Payment.Provider;
        var attempt = PaymentAttempt;
        _snapshot = snapshot;
        Replace(Products, snapshot.Products.Select(product => new CommerceProductItemViewModel(
            product, _localizer, item => SelectedProduct = item)));
        Replace(CartItems, snapshot.Cart?.Items.Select(item => new CommerceCartItemViewModel(
            item, snapshot.Cart.Currency, _localizer, UpdateCartItemAsync, RemoveCartItemAsync)) ??
            Enumerable.Empty<CommerceCartItemViewModel>());
        Replace(Orders, snapshot.Orders.Select(order => new CommerceOrderItemViewModel(
            order, _localizer, item => SelectedOrder = item)));
        Replace(Wallets, snapshot.Wallets.Select(wallet => new CommerceWalletItemViewModel(wallet, _localizer)));
        Replace(Addresses, snapshot.Addresses.Select(address => new CommerceAddressItemViewModel(address)));
        Replace(ShippingMethods, snapshot.ShippingMethods.Select(method =>
            new CommerceShippingItemViewModel(method, _localizer)));
        Replace(PaymentProviders, (snapshot.Capabilities.Payment.Providers ?? [])
            .Select(option => new CommercePaymentProviderItemViewModel(option, _localizer)));
        // Set directly, like ChangePaymentProvider, because the setter refuses changes while busy;
        // the attempt is kept here and dropped below only when the order or provider changed.
        _selectedPaymentProvider = PaymentProviders.FirstOrDefault(item => item.Provider == provider) ??
            PaymentProviders.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedPaymentProvider));
        SelectedProduct = Products.FirstOrDefault(item => item.Id == productId) ?? Products.FirstOrDefault();
        SelectedOrder = Orders.FirstOrDefault(item => item.Id == orderId);
        if (attempt is not null && SelectedOrder?.Id == attempt.OrderId &&
            SelectedPaymentProvider?.Provider == attempt.Provider)
        {
            PaymentAttempt = attempt;
        }
        SelectedAddress = Addresses.FirstOrDefault(item => item.Id == addressId) ??
            Addresses.FirstOrDefault(item => item.Model.IsDefault) ?? Addresses.FirstOrDefault();
        SelectedShipping = ShippingMethods.FirstOrDefault(item => item.Id == shippingId);
        RefreshProjectionProperties();
    }
}
