/*
 * Presents a store inside a WPF window: catalog, cart and coupon, delivery addresses and shipping,
 * orders, payments (an on-chain TON quote or a browser gateway), refunds and gift-code reveal.
 * Signed-out visitors get only a public catalog from an anonymous call. Signed-in users get a full
 * snapshot fetched through `_auth.ExecuteAuthorizedAsync` and passed to `ApplySnapshot`. Every
 * user action runs through `RunAsync`, which sets a single busy flag and turns failures into an
 * error code and a localized status, and most actions reload the snapshot afterwards. Changing a
 * selection clears the state that depends on it, such as payment attempts, idempotency keys and
 * confirmation ticks, and `RaiseCommandStates` re-queries every command after any input change.
 * Session and culture events clear or reload the projection, and `Dispose` detaches those events
 * and cancels the shared `_lifetime` token.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Commerce;
using BelneDor.Services.Portal;
using BelneDor.Views;

namespace BelneDor.ViewModels;

/// <summary>
/// Owns the Launcher commerce projection and UI intents without exposing
/// access tokens or payment secrets to presentation objects.
/// </summary>
public sealed partial class CommerceCenterViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly LauncherAuthService _auth;
    private readonly ILauncherCommerceApi _api;
    private readonly ICommercePaymentBrowser _browser;
    /// <summary>
    /// One cancellation source is passed to every API call. `Dispose` cancels it, and the `catch`
    /// filters on `IsCancellationRequested` so that only this shutdown cancellation is swallowed
    /// silently.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds the last authorized snapshot. It is null for guests and after `ClearSnapshot`, which
    /// makes the cart, coupon and shipping properties fall back to their empty values.
    /// </summary>
    private CommerceSnapshot? _snapshot;
    private CommerceProductItemViewModel? _selectedProduct;
    private CommerceVariantItemViewModel? _selectedVariant;
    private CommerceOrderItemViewModel? _selectedOrder;
    private CommerceAddressItemViewModel? _selectedAddress;
    private CommerceShippingItemViewModel? _selectedShipping;
    private CommercePaymentProviderItemViewModel? _selectedPaymentProvider;
    /// <summary>
    /// A non-null value means `SaveAddressAsync` updates this address id instead of creating a new
    /// address. `BeginEditAddress` sets it and `ClearAddressDraft` resets it.
    /// </summary>
    private long? _editingAddressId;
    private CommercePaymentAttempt? _paymentAttempt;
    /// <summary>
    /// Created lazily by `??=` inside the request lambda. Any repeated call of that lambda, and any
    /// later attempt after a failure, sends the same key. It is cleared after success, on retry,
    /// and when the order or provider changes, so a genuinely new attempt gets a fresh key.
    /// </summary>
    private string? _paymentIdempotencyKey;
    /// <summary>
    /// Follows the same rules as the payment key. It is reused until a refund request succeeds or
    /// the selected order changes.
    /// </summary>
    private string? _refundIdempotencyKey;
    private string _refundAmount = string.Empty;
    /// <summary>
    /// Starts at "wallet" because `CanRequestRefund` accepts only "wallet" or "original".
    /// </summary>
    private string _refundDestination = "wallet";
    private string _refundReason = string.Empty;
    private bool _refundConfirmed;
    private bool _giftRevealConfirmed;
    private CommerceReceiptLineViewModel? _selectedGiftItem;
    private CommerceGiftCodeItemViewModel? _selectedGiftCode;
    private int _quantity = 1;
    private string _couponCode = string.Empty;
    private string _addressLabel = string.Empty;
    private string _addressRecipient = string.Empty;
    private string _addressMobile = string.Empty;
    private string _addressProvince = string.Empty;
    private string _addressCity = string.Empty;
    private string _addressText = string.Empty;
    private string _addressPostalCode = string.Empty;
    /// <summary>
    /// A new address draft is marked as default. `ClearAddressDraft` restores this value to true.
    /// </summary>
    private bool _addressIsDefault = true;
    private bool _addressDeleteConfirmed;
    private bool _checkoutConfirmed;
    private bool _paymentConfirmed;
    private bool _isBusy;
    private bool _disposed;
    private string _statusMessage = string.Empty;
    private string _errorCode = string.Empty;

    /// <summary>
    /// The view binds to these collections. They are rebuilt with `Replace` (clear, then add each
    /// item), never reassigned, so the bindings keep pointing at the same instances.
    /// </summary>
    public ObservableCollection<CommerceProductItemViewModel> Products { get; } = [];
    public ObservableCollection<CommerceCartItemViewModel> CartItems { get; } = [];
    public ObservableCollection<CommerceOrderItemViewModel> Orders { get; } = [];
    public ObservableCollection<CommerceWalletItemViewModel> Wallets { get; } = [];
    public ObservableCollection<CommerceReceiptLineViewModel> ReceiptLines { get; } = [];
    public ObservableCollection<CommerceAddressItemViewModel> Addresses { get; } = [];
    public ObservableCollection<CommerceShippingItemViewModel> ShippingMethods { get; } = [];
    public ObservableCollection<CommercePaymentProviderItemViewModel> PaymentProviders { get; } = [];
    public ObservableCollection<CommerceRefundItemViewModel> Refunds { get; } = [];
    public ObservableCollection<CommerceReceiptLineViewModel> GiftEligibleItems { get; } = [];
    public ObservableCollection<CommerceGiftCodeItemViewModel> GiftCodes { get; } = [];

    public CommerceCenterViewModel(
        LocalizationService localizer,
        LauncherAuthService auth,
        ILauncherCommerceApi api,
        ICommercePaymentBrowser browser)
    {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        // The CanExecute lambdas are evaluated only when WPF asks. `RaiseCommandStates` must run
        // after any state they read has changed, or buttons keep stale enabled states.
        RefreshCommand = new(_ => RefreshAsync(), _ => !IsBusy);
        AddToCartCommand = new(_ => AddToCartAsync(), _ => CanAddToCart);
        // The coupon must have at least 4 characters after trimming. For example, "  AB  " trims
        // to 2 characters and keeps the button disabled.
        ApplyCouponCommand = new(_ => ApplyCouponAsync(), _ =>
            CanMutateCart && CouponCode.Trim().Length >= 4);
        RemoveCouponCommand = new(_ => RemoveCouponAsync(), _ => CanMutateCart && HasCoupon);
        SaveAddressCommand = new(_ => SaveAddressAsync(), _ => CanSaveAddress);
        // Editing only loads the selected address into the draft fields and needs no network call.
        // It is still blocked while busy so the draft cannot change under a running save.
        EditAddressCommand = new(_ => BeginEditAddress(), _ => !IsBusy && IsSignedIn && SelectedAddress is not null);
        CancelAddressEditCommand = new(_ => ClearAddressDraft(), _ => IsEditingAddress && !IsBusy);
        DeleteAddressCommand = new(_ => DeleteAddressAsync(), _ =>
            !IsBusy && IsSignedIn && SelectedAddress is not null && AddressDeleteConfirmed);
        SetShippingCommand = new(_ => SetShippingAsync(), _ => CanSetShipping);
        CheckoutCommand = new(_ => CheckoutAsync(), _ => CanCheckout);
        CreatePaymentCommand = new(_ => CreatePaymentAsync(), _ => CanCreatePayment);
        // Offered only when the selected order's currency differs from the snapshot's display
        // currency (see `RequiresInvoiceCurrencyFallback`).
        OpenInvoiceCommand = new(_ => OpenInvoice(), _ =>
            !IsBusy && IsSignedIn && RequiresInvoiceCurrencyFallback);
        VerifyPaymentCommand = new(_ => VerifyPaymentAsync(), _ => CanVerifyPayment);
        OpenGatewayCommand = new(_ => OpenGateway(), _ => CanOpenGateway);
        RetryPaymentCommand = new(_ => ResetPaymentForRetry(), _ => CanRetryPayment);
        // Both copy commands require a live TON quote and a non-empty value to copy.
        CopyTonAddressCommand = new(_ => CopyTonValue(TonAddress), _ =>
            HasTonQuote && TonAddress.Length > 0);
        CopyTonMemoCommand = new(_ => CopyTonValue(TonMemo), _ =>
            HasTonQuote && TonMemo.Length > 0);
        RequestRefundCommand = new(_ => RequestRefundAsync(), _ => CanRequestRefund);
        RevealGiftCodesCommand = new(_ => RevealGiftCodesAsync(), _ => CanRevealGiftCodes);
        CopyGiftCodeCommand = new(_ => CopyGiftCode(), _ => SelectedGiftCode is not null);
        // These subscriptions keep this instance reachable from the services. `Dispose` removes
        // them.
        _auth.SessionChanged += SessionChanged;
        _localizer.PropertyChanged += LocalizationChanged;
    }

    /// <summary>
    /// Exposes the localizer so XAML can bind resource strings directly.
    /// </summary>
    public LocalizationService L => _localizer;
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand AddToCartCommand { get; }
    public AsyncRelayCommand ApplyCouponCommand { get; }
    public AsyncRelayCommand RemoveCouponCommand { get; }
    public AsyncRelayCommand SaveAddressCommand { get; }
    public RelayCommand EditAddressCommand { get; }
    public RelayCommand CancelAddressEditCommand { get; }
    public AsyncRelayCommand DeleteAddressCommand { get; }
    public AsyncRelayCommand SetShippingCommand { get; }
    public AsyncRelayCommand CheckoutCommand { get; }
    public AsyncRelayCommand CreatePaymentCommand { get; }
    public RelayCommand OpenInvoiceCommand { get; }
    public AsyncRelayCommand VerifyPaymentCommand { get; }
    public RelayCommand OpenGatewayCommand { get; }
    public RelayCommand RetryPaymentCommand { get; }
    public RelayCommand CopyTonAddressCommand { get; }
    public RelayCommand CopyTonMemoCommand { get; }
    public AsyncRelayCommand RequestRefundCommand { get; }
    public AsyncRelayCommand RevealGiftCodesCommand { get; }
    public RelayCommand CopyGiftCodeCommand { get; }
    public bool IsSignedIn => _auth.IsSignedIn;
    public bool IsSignedOut => !IsSignedIn;
    /// <summary>
    /// Every change re-evaluates all commands, so while any request runs each command whose
    /// predicate checks `IsBusy` is disabled.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }
    public bool HasError => ErrorCode.Length > 0;
    public bool HasProducts => Products.Count > 0;
    public bool IsCatalogEmpty => !IsBusy && !HasProducts;
    /// <summary>
    /// With no snapshot or cart, the null-conditional count is null. `null &gt; 0` is false, so no
    /// cart counts as empty.
    /// </summary>
    public bool HasCart => _snapshot?.Cart?.Items?.Count > 0;
    public bool IsCartEmpty => !HasCart;
    public bool HasOrders => Orders.Count > 0;
    public bool HasWallets => Wallets.Count > 0;
    public bool IsOrdersEmpty => !HasOrders;
    public bool IsWalletsEmpty => !HasWallets;
    public bool HasCoupon => _snapshot?.Cart?.CouponName is not null;
    public string CouponLabel => _snapshot?.Cart?.CouponName ?? "—";
    /// <summary>
    /// The server's explicit flag wins. When the flag is null, any cart item of type "physical"
    /// requires shipping. With no cart at all, `Any` yields null and `== true` turns that into
    /// false.
    /// </summary>
    public bool RequiresShipping =>
        _snapshot?.Cart?.RequiresShipping ?? _snapshot?.Cart?.Items.Any(item =>
            item.ProductType == "physical") == true;
    /// <summary>
    /// The `Contains` check rejects a provider object left over from an earlier list after
    /// `PaymentProviders` has been rebuilt, even if it looks equal.
    /// </summary>
    public bool HasPaymentProvider =>
        _snapshot?.Capabilities.Payment.Available == true &&
        SelectedPaymentProvider is not null &&
        PaymentProviders.Contains(SelectedPaymentProvider);
    /// <summary>
    /// True only once a signed-in snapshot exists and no usable provider is selected. It stays
    /// false for guests and before the first load, so no "unavailable" warning flashes.
    /// </summary>
    public bool IsPaymentProviderUnavailable =>
        IsSignedIn && _snapshot is not null && !HasPaymentProvider;
    public bool HasPaymentProviderChoice => PaymentProviders.Count > 1;
    public bool CanChoosePaymentProvider => !IsBusy && HasPaymentProviderChoice;
    public string PaymentProviderLabel =>
        SelectedPaymentProvider?.DisplayName ?? _localizer["CommerceProviderUnavailable"];
    /// <summary>
    /// Any mismatch between the order currency and the display currency sends the user to the
    /// portal invoice (`OpenInvoice`) rather than paying in the launcher.
    /// </summary>
    public bool RequiresInvoiceCurrencyFallback =>
        SelectedOrder is not null && _snapshot is not null &&
        SelectedOrder.Model.Currency != _snapshot.Capabilities.DisplayCurrency;
    /// <summary>
    /// A change is ignored while busy, when the value is not in the current `PaymentProviders`
    /// list, or when it is the same reference. A binding therefore cannot switch providers in the
    /// middle of a request. Null passes these checks and clears the selection.
    /// </summary>
    public CommercePaymentProviderItemViewModel? SelectedPaymentProvider
    {
        get => _selectedPaymentProvider;
        set
        {
            if (IsBusy || (value is not null && !PaymentProviders.Contains(value)) || ReferenceEquals(value, _selectedPaymentProvider))
            {
                return;
            }
            ChangePaymentProvider(value);
        }
    }

    /// <summary>
    /// Skips the setter's guards so `ClearSnapshot` and `ApplyPublicCatalog` can reset the provider
    /// while `IsBusy` is true. A payment attempt and its key belong to one provider, so both are
    /// dropped along with the confirmation tick.
    /// </summary>
    private void ChangePaymentProvider(CommercePaymentProviderItemViewModel? value)
    {
        _selectedPaymentProvider = value;
        PaymentAttempt = null;
        _paymentIdempotencyKey = null;
        PaymentConfirmed = false;
        OnPropertyChanged(nameof(SelectedPaymentProvider));
        OnPropertyChanged(nameof(PaymentProviderLabel));
        OnPropertyChanged(nameof(HasPaymentProvider));
        RaiseCommandStates();
    }
    public string CartSubtotalLabel => _snapshot?.Cart is null
        ? "—"
        : CommerceMoney.Format(_snapshot.Cart.Currency, _snapshot.Cart.SubtotalMinor, _localizer.IsPersian);
    /// <summary>
    /// Adds shipping to the subtotal and treats a null shipping amount as 0. For example, a
    /// subtotal of 150000 with null shipping shows 150000, and with shipping 20000 shows 170000.
    /// </summary>
    public string CartTotalLabel => _snapshot?.Cart is null
        ? "—"
        : CommerceMoney.Format(
            _snapshot.Cart.Currency,
            _snapshot.Cart.SubtotalMinor + (_snapshot.Cart.ShippingAmountMinor ?? 0),
            _localizer.IsPersian);
    /// <summary>
    /// The variant is set before `Quantity` so the quantity clamp and `CanAddToCart` see the new
    /// product's first available variant. If no variant is available, `SelectedVariant` becomes
    /// null.
    /// </summary>
    public CommerceProductItemViewModel? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            if (!SetProperty(ref _selectedProduct, value))
            {
                return;
            }
            SelectedVariant = value?.Variants.FirstOrDefault(variant => variant.IsAvailable);
            Quantity = 1;
            OnPropertyChanged(nameof(HasSelectedProduct));
            RaiseCommandStates();
        }
    }
    public bool HasSelectedProduct => SelectedProduct is not null;
    public CommerceVariantItemViewModel? SelectedVariant
    {
        get => _selectedVariant;
        set
        {
            if (SetProperty(ref _selectedVariant, value))
            {
                RaiseCommandStates();
            }
        }
    }
    public int Quantity
    {
        get => _quantity;
        set
        {
            // Products that disallow choosing a quantity coerce any input to 1. For example,
            // setting 5 stores 1, and if 1 is already stored, nothing is raised.
            if (SetProperty(ref _quantity, SelectedProduct?.CanChooseQuantity == false ? 1 : value))
            {
                RaiseCommandStates();
            }
        }
    }
    /// <summary>
    /// Switching orders invalidates the payment attempt, the idempotency keys, the revealed gift
    /// codes and every confirmation tick, because each of them belongs to one order.
    /// </summary>
    public CommerceOrderItemViewModel? SelectedOrder
    {
        get => _selectedOrder;
        set
        {
            if (!SetProperty(ref _selectedOrder, value))
            {
                return;
            }
            PaymentAttempt = null;
            _paymentIdempotencyKey = null;
            PaymentConfirmed = false;
            OnPropertyChanged(nameof(HasSelectedOrder));
            OnPropertyChanged(nameof(SelectedOrderStatus));
            OnPropertyChanged(nameof(SelectedOrderFulfillmentStatus));
            OnPropertyChanged(nameof(SelectedOrderSubtotal));
            OnPropertyChanged(nameof(SelectedOrderDiscount));
            OnPropertyChanged(nameof(SelectedOrderShipping));
            OnPropertyChanged(nameof(HasSelectedOrderDiscount));
            OnPropertyChanged(nameof(HasSelectedOrderShipping));
            OnPropertyChanged(nameof(SelectedOrderTotal));
            OnPropertyChanged(nameof(SelectedOrderInvoice));
            OnPropertyChanged(nameof(IsSelectedOrderPaid));
            OnPropertyChanged(nameof(RequiresInvoiceCurrencyFallback));
            Replace(ReceiptLines, value?.Model.Items.Select(item =>
                new CommerceReceiptLineViewModel(
                    item,
                    value.Model.Currency,
                    _localizer)) ??
                Enumerable.Empty<CommerceReceiptLineViewModel>());
            Replace(Refunds, value?.Model.Refunds.Select(refund =>
                new CommerceRefundItemViewModel(refund, _localizer)) ??
                Enumerable.Empty<CommerceRefundItemViewModel>());
            // Built from `ReceiptLines`, so it must come after the `Replace` above. Only fulfilled
            // lines delivered as "gift_code" are eligible for reveal.
            Replace(GiftEligibleItems, ReceiptLines.Where(item =>
                item.Model.DeliveryKind == "gift_code" &&
                item.Model.FulfillmentStatus == "fulfilled"));
            // Drops codes revealed for the previously selected order so they are not shown against
            // the new one.
            GiftCodes.Clear();
            SelectedGiftItem = GiftEligibleItems.FirstOrDefault();
            SelectedGiftCode = null;
            GiftRevealConfirmed = false;
            RefundConfirmed = false;
            _refundIdempotencyKey = null;
            OnPropertyChanged(nameof(HasRefunds));
            OnPropertyChanged(nameof(HasGiftEligibleItems));
            OnPropertyChanged(nameof(HasGiftCodes));
            OnPropertyChanged(nameof(RefundCurrencyHint));
            RaiseCommandStates();
        }
    }
    public bool HasSelectedOrder => SelectedOrder is not null;
    /// <summary>
    /// Status text comes from a resource key built from a category and the server status, so an
    /// unknown status depends on what `CommerceUiDisplay` maps it to.
    /// </summary>
    public string SelectedOrderStatus => SelectedOrder is null
        ? "—"
        : _localizer[CommerceUiDisplay.StatusResourceKey(
            "order", SelectedOrder.Model.Status)];
    public string SelectedOrderFulfillmentStatus => SelectedOrder is null
        ? "—"
        : _localizer[CommerceUiDisplay.StatusResourceKey(
            "fulfillment", SelectedOrder.Model.FulfillmentStatus)];
    public string SelectedOrderSubtotal => SelectedOrder is null
        ? "—"
        : CommerceMoney.Format(
            SelectedOrder.Model.Currency,
            SelectedOrder.Model.SubtotalMinor,
            _localizer.IsPersian);
    /// <summary>
    /// The minus sign is prepended outside the formatter, so `DiscountMinor` is expected as a
    /// positive amount.
    /// </summary>
    public string SelectedOrderDiscount => SelectedOrder is null
        ? "—"
        : "−" + CommerceMoney.Format(
            SelectedOrder.Model.Currency,
            SelectedOrder.Model.DiscountMinor,
            _localizer.IsPersian);
    public string SelectedOrderShipping => SelectedOrder is null
        ? "—"
        : CommerceMoney.Format(
            SelectedOrder.Model.Currency,
            SelectedOrder.Model.ShippingAmountMinor,
            _localizer.IsPersian);
    /// <summary>
    /// With no order, `null &gt; 0` is false, so the discount and shipping rows hide.
    /// </summary>
    public bool HasSelectedOrderDiscount =>
        SelectedOrder?.Model.DiscountMinor > 0;
    public bool HasSelectedOrderShipping =>
        SelectedOrder?.Model.ShippingAmountMinor > 0;
    public string SelectedOrderTotal => SelectedOrder is null
        ? "—"
        : CommerceMoney.Format(
            SelectedOrder.Model.Currency,
            SelectedOrder.Model.TotalMinor,
            _localizer.IsPersian);
    public string SelectedOrderInvoice =>
        SelectedOrder?.Model.InvoiceNumber ?? _localizer["CommerceReceiptPending"];
    public bool IsSelectedOrderPaid => SelectedOrder?.Model.Status == "paid";
    /// <summary>
    /// A new selection clears the delete confirmation, so a tick given for one address cannot
    /// delete another.
    /// </summary>
    public CommerceAddressItemViewModel? SelectedAddress
    {
        get => _selectedAddress;
        set
        {
            if (SetProperty(ref _selectedAddress, value))
            {
                AddressDeleteConfirmed = false;
                RaiseCommandStates();
            }
        }
    }
    public CommerceShippingItemViewModel? SelectedShipping
    {
        get => _selectedShipping;
        set
        {
            if (SetProperty(ref _selectedShipping, value))
            {
                RaiseCommandStates();
            }
        }
    }
    /// <summary>
    /// Each draft and confirmation setter below re-queries commands, because the CanExecute
    /// predicates validate these exact values.
    /// </summary>
    public string CouponCode
    {
        get => _couponCode;
        set { if (SetProperty(ref _couponCode, value)) RaiseCommandStates(); }
    }
    public string AddressLabel
    {
        get => _addressLabel;
        set { if (SetProperty(ref _addressLabel, value)) RaiseCommandStates(); }
    }
    public string AddressRecipient
    {
        get => _addressRecipient;
        set { if (SetProperty(ref _addressRecipient, value)) RaiseCommandStates(); }
    }
    public string AddressMobile
    {
        get => _addressMobile;
        set { if (SetProperty(ref _addressMobile, value)) RaiseCommandStates(); }
    }
    public string AddressProvince
    {
        get => _addressProvince;
        set { if (SetProperty(ref _addressProvince, value)) RaiseCommandStates(); }
    }
    public string AddressCity
    {
        get => _addressCity;
        set { if (SetProperty(ref _addressCity, value)) RaiseCommandStates(); }
    }
    public string AddressText
    {
        get => _addressText;
        set { if (SetProperty(ref _addressText, value)) RaiseCommandStates(); }
    }
    public string AddressPostalCode
    {
        get => _addressPostalCode;
        set { if (SetProperty(ref _addressPostalCode, value)) RaiseCommandStates(); }
    }
    public bool AddressIsDefault
    {
        get => _addressIsDefault;
        set { if (SetProperty(ref _addressIsDefault, value)) RaiseCommandStates(); }
    }
    public bool AddressDeleteConfirmed
    {
        get => _addressDeleteConfirmed;
        set { if (SetProperty(ref _addressDeleteConfirmed, value)) RaiseCommandStates(); }
    }
    /// <summary>
    /// The button reads "update" while an existing address is loaded for editing and "save" for a
    /// new one.
    /// </summary>
    public string AddressSaveLabel =>
        _localizer[IsEditingAddress ? "CommerceUpdateAddress" : "CommerceSaveAddress"];
    public bool CheckoutConfirmed
    {
        get => _checkoutConfirmed;
        set { if (SetProperty(ref _checkoutConfirmed, value)) RaiseCommandStates(); }
    }
    public bool PaymentConfirmed
    {
        get => _paymentConfirmed;
        set { if (SetProperty(ref _paymentConfirmed, value)) RaiseCommandStates(); }
    }
    public string RefundAmount
    {
        get => _refundAmount;
        set { if (SetProperty(ref _refundAmount, value)) RaiseCommandStates(); }
    }
    public string RefundDestination
    {
        get => _refundDestination;
        set { if (SetProperty(ref _refundDestination, value)) RaiseCommandStates(); }
    }
    public string RefundReason
    {
        get => _refundReason;
        set { if (SetProperty(ref _refundReason, value)) RaiseCommandStates(); }
    }
    public bool RefundConfirmed
    {
        get => _refundConfirmed;
        set { if (SetProperty(ref _refundConfirmed, value)) RaiseCommandStates(); }
    }
    public bool GiftRevealConfirmed
    {
        get => _giftRevealConfirmed;
        set { if (SetProperty(ref _giftRevealConfirmed, value)) RaiseCommandStates(); }
    }
    public CommerceReceiptLineViewModel? SelectedGiftItem
    {
        get => _selectedGiftItem;
        set { if (SetProperty(ref _selectedGiftItem, value)) RaiseCommandStates(); }
    }
    public CommerceGiftCodeItemViewModel? SelectedGiftCode
    {
        get => _selectedGiftCode;
        set { if (SetProperty(ref _selectedGiftCode, value)) RaiseCommandStates(); }
    }
    public bool HasRefunds => Refunds.Count > 0;
    public bool HasGiftEligibleItems => GiftEligibleItems.Count > 0;
    public bool HasGiftCodes => GiftCodes.Count > 0;
    /// <summary>
    /// The first arm catches a null order before the currency is matched. After that, "IRT" and
    /// "TON" get their own hints and any other currency falls through to the USD hint.
    /// </summary>
    public string RefundCurrencyHint => SelectedOrder?.Model.Currency switch
    {
        _ when SelectedOrder is null => "—",
        "IRT" => _localizer["CommerceRefundTomanHint"],
        "TON" => _localizer["CommerceRefundTonHint"],
        _ => _localizer["CommerceRefundUsdHint"],
    };
    /// <summary>
    /// Setting an attempt raises every TON quote property and re-evaluates commands, because
    /// verify, retry, gateway and copy availability all derive from it.
    /// </summary>
    public CommercePaymentAttempt? PaymentAttempt
    {
        get => _paymentAttempt;
        private set
        {
            if (!SetProperty(ref _paymentAttempt, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasTonQuote));
            OnPropertyChanged(nameof(TonAmountLabel));
            OnPropertyChanged(nameof(TonQuoteTitle));
            OnPropertyChanged(nameof(TonAddress));
            OnPropertyChanged(nameof(TonMemo));
            OnPropertyChanged(nameof(TonExpiryLabel));
            OnPropertyChanged(nameof(PaymentStatus));
            RaiseCommandStates();
        }
    }
    public bool HasTonQuote => PaymentAttempt?.TonWallet is not null;
    /// <summary>
    /// Evaluated against the clock at read time. This class re-raises it only through
    /// `RefreshProjectionProperties`, not on a timer.
    /// </summary>
    public bool IsTonQuoteExpired => HasTonQuote && PaymentAttempt?.QuoteExpiresAt <= DateTimeOffset.UtcNow;
    /// <summary>
    /// Finds the provider option that matches the attempt's provider, currency and settlement
    /// asset, and uses its display name. Otherwise it falls back to the attempt's raw asset, then
    /// to "TON".
    /// </summary>
    private string TonAssetDisplay
    {
        get
        {
            var attempt = PaymentAttempt;
            if (attempt is null)
            {
                return "—";
            }
            return PaymentProviders.FirstOrDefault(option =>
                option.Provider == attempt.Provider &&
                option.Model.OrderCurrency == attempt.Currency &&
                option.Model.SettlementAsset == attempt.SettlementAsset)
                ?.Model.SettlementAssetDisplay
                ?? attempt.SettlementAsset ?? "TON";
        }
    }
    public string TonQuoteTitle =>
        string.Format(CultureInfo.CurrentCulture, _localizer["CommerceNativeAssetQuoteTitle"], TonAssetDisplay);
    /// <summary>
    /// Shows the wallet's atomic amount formatted by `CommerceMoney.FormatAtomic`, followed by the
    /// asset display name. With no TON wallet it shows a dash.
    /// </summary>
    public string TonAmountLabel => PaymentAttempt?.TonWallet is not { } wallet
        ? "—"
        : CommerceMoney.FormatAtomic(wallet.AmountAtomic) + " " + TonAssetDisplay;
    public string TonAddress => PaymentAttempt?.TonWallet?.Address ?? string.Empty;
    public string TonMemo => PaymentAttempt?.TonWallet?.Memo ?? string.Empty;
    public string TonExpiryLabel => CommerceUiDisplay.FormatDate(
        PaymentAttempt?.TonWallet?.ExpiresAt,
        _localizer.IsPersian,
        relative: true);
    public string PaymentStatus => PaymentAttempt is null
        ? "—"
        : _localizer[CommerceUiDisplay.StatusResourceKey(
            "payment", PaymentAttempt.Status)];
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }
    /// <summary>
    /// `HasError` is derived from this value, so it is raised together with it.
    /// </summary>
    public string ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (SetProperty(ref _errorCode, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }
    /// <summary>
    /// The ceiling is the smaller of the policy maximum (or the product maximum) and the variant
    /// maximum (or the product maximum). For example, policy 3 and variant 5 give a ceiling of 3,
    /// so quantity 4 is refused. A variantless product must also have exactly one price, matching
    /// the `Single()` in `AddToCartAsync`.
    /// </summary>
    public bool CanAddToCart =>
        !IsBusy && IsSignedIn && SelectedProduct?.CanPurchase == true && Quantity >= 1 &&
        Quantity <= Math.Min(
            SelectedProduct.Model.PurchasePolicy?.MaximumQuantity ??
                SelectedProduct.Model.MaximumQuantity,
            SelectedVariant?.Model.MaximumQuantity ?? SelectedProduct.Model.MaximumQuantity) &&
        ((!SelectedProduct.HasVariants && SelectedProduct.Model.Prices.Count == 1) ||
         (SelectedVariant?.IsAvailable ?? false));
    public bool CanMutateCart => !IsBusy && IsSignedIn && HasCart;
    /// <summary>
    /// The mobile number must be exactly 11 ASCII digits starting with "09", such as "09" followed
    /// by nine digits. The postal code is optional but, if given, must be exactly 10 ASCII digits.
    /// </summary>
    public bool CanSaveAddress =>
        !IsBusy && IsSignedIn && !string.IsNullOrWhiteSpace(AddressLabel) &&
        !string.IsNullOrWhiteSpace(AddressRecipient) && AddressMobile.Length == 11 &&
        AddressMobile.StartsWith("09", StringComparison.Ordinal) &&
        AddressMobile.All(char.IsAsciiDigit) && !string.IsNullOrWhiteSpace(AddressProvince) &&
        !string.IsNullOrWhiteSpace(AddressCity) && !string.IsNullOrWhiteSpace(AddressText) &&
        (AddressPostalCode.Length == 0 || (AddressPostalCode.Length == 10 && AddressPostalCode.All(char.IsAsciiDigit)));
    public bool CanSetShipping => CanMutateCart && RequiresShipping && SelectedAddress is not null && SelectedShipping is not null;
    /// <summary>
    /// Payment needs a pending or failed order that has not expired, an explicit confirmation, and
    /// a provider whose order currency equals the order's currency.
    /// </summary>
    public bool CanCreatePayment =>
        !IsBusy && IsSignedIn && HasPaymentProvider && PaymentConfirmed &&
        SelectedOrder?.Model.Status is "pending" or "failed" &&
        SelectedOrder.Model.ExpiresAt > DateTimeOffset.UtcNow &&
        SelectedPaymentProvider?.Model.OrderCurrency == SelectedOrder.Model.Currency;
    /// <summary>
    /// Only a pending TON attempt with an unexpired quote can be checked on demand.
    /// </summary>
    public bool CanVerifyPayment => !IsBusy && IsSignedIn &&
        PaymentAttempt?.Provider == "ton" && PaymentAttempt.Status == "pending" &&
        PaymentAttempt.QuoteExpiresAt > DateTimeOffset.UtcNow;
    /// <summary>
    /// Not gated on `IsBusy`, so `CreatePaymentAsync` can open the gateway while still inside
    /// `RunAsync`. The redirect must be a real, chargeable attempt whose URI passes the browser
    /// policy for that provider.
    /// </summary>
    public bool CanOpenGateway =>
        PaymentAttempt is { RedirectUri: not null, Mock: false, Chargeable: true } gatewayAttempt &&
        CommercePaymentBrowserPolicy.IsAllowed(gatewayAttempt.Provider, gatewayAttempt.RedirectUri);
    /// <summary>
    /// Retry becomes available once the attempt has ended as failed or cancelled, or its quote has
    /// expired, while the order is still payable.
    /// </summary>
    public bool CanRetryPayment =>
        !IsBusy && IsSignedIn && SelectedOrder?.Model.Status is "pending" or "failed" &&
        PaymentAttempt is { } terminalAttempt &&
        (terminalAttempt.Status is "failed" or "cancelled" ||
         terminalAttempt.QuoteExpiresAt <= DateTimeOffset.UtcNow);
    /// <summary>
    /// The reason must be 1 to 500 characters after trimming, and the parsed amount must not exceed
    /// what remains refundable.
    /// </summary>
    public bool CanRequestRefund =>
        !IsBusy && IsSignedIn && RefundConfirmed &&
        SelectedOrder?.Model.Status == "paid" &&
        RefundDestination is "wallet" or "original" &&
        RefundReason.Trim() is { Length: > 0 and <= 500 } &&
        TryRefundAmountMinor(out var refundAmount) &&
        refundAmount <= RefundableAmountMinor;
    public bool CanRevealGiftCodes => !IsBusy && IsSignedIn && GiftRevealConfirmed &&
        SelectedOrder?.Model.Status == "paid" &&
        SelectedGiftItem?.Model.FulfillmentStatus == "fulfilled";
    /// <summary>
    /// Refunds that are not rejected, failed or cancelled count against the order total, and the
    /// result is floored at 0. For example, total 10000 with a completed 3000 and a rejected 2000
    /// leaves 7000.
    /// </summary>
    private long RefundableAmountMinor => SelectedOrder is null
        ? 0
        : Math.Max(
            0,
            SelectedOrder.Model.TotalMinor -
            SelectedOrder.Model.Refunds
                .Where(refund => refund.Status is not ("rejected" or "failed" or "cancelled"))
                .Sum(refund => refund.AmountMinor));

    public Task InitializeAsync() => RefreshAsync();

    /// <summary>
    /// Clears first so no text in the old language stays visible. A signed-in user whose server
    /// locale did not sync stops here with an error instead of fetching in the wrong locale, while
    /// guests reload the public catalog.
    /// </summary>
    public async Task RefreshAfterLocaleChangeAsync(bool serverLocaleSynchronized)
    {
        // Product, cart, price, address label, and payment-session presentation
        // can all depend on the request UI locale.
        ClearSnapshot();
        ErrorCode = string.Empty;
        StatusMessage = _localizer["CommerceLocaleSyncPending"];
        if (IsSignedIn && !serverLocaleSynchronized)
        {
            ErrorCode = "commerce_locale_sync_failed";
            StatusMessage = _localizer["CommerceLocaleSyncFailed"];
            return;
        }
        await RefreshAsync();
    }

    /// <summary>
    /// Branches on the session captured at entry: a guest catalog path or an authorized snapshot
    /// path. Each path sets and clears `IsBusy` itself, and calls made while busy or after dispose
    /// return immediately.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed || IsBusy)
        {
            return;
        }
        var requestSessionId = _auth.CurrentSession?.SessionId;
        if (requestSessionId is null)
        {
            IsBusy = true;
            ErrorCode = string.Empty;
            StatusMessage = _localizer["CommerceLoading"];
            try
            {
                var locale = _localizer.IsPersian ? "fa" : "en";
                // This deliberately does not call ExecuteAuthorizedAsync: a
                // signed-out visitor may browse, but no token or refresh request
                // may be created as an anonymous-session heartbeat.
                var products = await _api.GetPublicCatalogAsync(locale, _lifetime.Token);
                // A session appeared while the anonymous request ran, so the guest result is
                // dropped and the signed-in path runs instead. `IsBusy` must be cleared first or
                // the nested call would return at once. The `finally` clears it again after the
                // nested call finishes.
                if (_auth.CurrentSession is not null)
                {
                    IsBusy = false;
                    await RefreshAsync();
                    return;
                }
                // If the language was switched during the request, the product text is in the
                // wrong locale and is rejected as an error.
                if (!string.Equals(
                        locale,
                        _localizer.IsPersian ? "fa" : "en",
                        StringComparison.Ordinal))
                {
                    throw new LauncherApiException("commerce_ui_locale_mismatch");
                }
                ApplyPublicCatalog(products);
                StatusMessage = _localizer["CommerceGuestBrowseReady"];
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                IsBusy = false;
                return;
            }
            catch (LauncherApiException exception)
            {
                ClearSnapshot();
                ErrorCode = exception.ServerCode ?? exception.Code;
                StatusMessage = _localizer["CommerceLoadFailed"];
            }
            catch
            {
                ClearSnapshot();
                ErrorCode = "commerce_public_catalog_failed";
                StatusMessage = _localizer["CommerceLoadFailed"];
            }
            finally
            {
                IsBusy = false;
            }
            // Stops the guest path from falling through into the authorized branch below.
            return;
        }
        IsBusy = true;
        ErrorCode = string.Empty;
        StatusMessage = _localizer["CommerceLoading"];
        try
        {
            var snapshot = await _auth.ExecuteAuthorizedAsync((accessToken, token) =>
                _api.GetSnapshotAsync(accessToken, token), _lifetime.Token);
            var currentSessionId = _auth.CurrentSession?.SessionId;
            // The session changed during the request, so the snapshot could belong to another
            // account. It is rejected and the `catch` below clears the view.
            if (requestSessionId != currentSessionId)
            {
                throw new LauncherApiException("commerce_auth_state_changed");
            }
            ApplySnapshot(snapshot);
            StatusMessage = _localizer["CommerceReady"];
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (LauncherApiException exception)
        {
            ClearSnapshot();
            ErrorCode = exception.ServerCode ?? exception.Code;
            // A "commerce_unavailable" code gets its own message. Every other API failure shows
            // the generic load failure.
            StatusMessage = _localizer[
                exception.Code == "commerce_unavailable"
                    ? "CommerceUnavailable"
                    : "CommerceLoadFailed"];
        }
        catch
        {
            ClearSnapshot();
            ErrorCode = "commerce_sync_failed";
            StatusMessage = _localizer["CommerceLoadFailed"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddToCartAsync()
    {
        // Checked again because the method can run even when the command's CanExecute was not
        // re-queried.
        if (!CanAddToCart || SelectedProduct is null)
        {
            return;
        }
        // The variant's price list wins over the product's. Its single entry supplies the currency
        // sent with the cart line.
        var price = (SelectedVariant?.Model.Prices ?? SelectedProduct.Model.Prices).Single();
        await MutateAsync((token, cancellation) => _api.PutCartItemAsync(
            token, SelectedProduct.Model.Id, SelectedVariant?.Model.Id,
            Quantity, price.Currency, cancellation), "CommerceCartUpdated");
    }

    /// <summary>
    /// Sends the item's current quantity and currency as a PUT, then reloads the snapshot like
    /// every other cart change.
    /// </summary>
    private Task UpdateCartItemAsync(CommerceCartItemViewModel item) =>
        MutateAsync((token, cancellation) => _api.PutCartItemAsync(
            token, item.Model.ProductId, item.Model.VariantId,
            item.Quantity, item.Currency, cancellation), "CommerceCartUpdated");

    private Task RemoveCartItemAsync(CommerceCartItemViewModel item)
    {
        // A modal confirmation comes first. Declining returns a completed task without any network
        // call.
        if (!ActionConfirmationDialog.Confirm(
                _localizer,
                _localizer["CommerceRemove"],
                item.DisplayName,
                _localizer["CommerceRemove"]))
        {
            return Task.CompletedTask;
        }
        return MutateAsync((token, cancellation) => _api.RemoveCartItemAsync(token, item.Id, cancellation), "CommerceCartUpdated");
    }

    private async Task ApplyCouponAsync()
    {
        // The coupon field is cleared only after the server accepts it. On failure `RunAsync`
        // skips this, so the code stays for correction.
        await MutateAsync((token, cancellation) => _api.ApplyCouponAsync(token, CouponCode, cancellation), "CommerceCouponApplied", () =>
        {
            CouponCode = string.Empty;
        });
    }

    private Task RemoveCouponAsync() =>
        MutateAsync((token, cancellation) => _api.RemoveCouponAsync(token, cancellation), "CommerceCouponRemoved");

    private async Task SaveAddressAsync()
    {
        if (!CanSaveAddress)
        {
            return;
        }
        // The editing id is captured before awaiting, so a cancel or a new edit during the request
        // does not change which address is updated or which success message is chosen.
        var editingId = _editingAddressId;
        await RunAsync(async () =>
        {
            var draft = new CommerceAddressDraft(AddressLabel, AddressRecipient, AddressMobile,
                AddressProvince, AddressCity, AddressText, string.IsNullOrWhiteSpace(AddressPostalCode)
                    ? null
                    : AddressPostalCode, AddressIsDefault);
            var saved = await _auth.ExecuteAuthorizedAsync((token, cancellation) =>
                editingId is { } id
                    ? _api.UpdateAddressAsync(token, id, draft, cancellation)
                    : _api.CreateAddressAsync(token, draft, cancellation), _lifetime.Token);
            // The draft is cleared before the reload. After the reload, the saved address is
            // selected again by id if it is present, and otherwise the previous selection is kept.
            ClearAddressDraft();
            await RefreshCoreAsync();
            SelectedAddress = Addresses.FirstOrDefault(address => address.Id == saved.Id) ?? SelectedAddress;
        }, editingId is null ? "CommerceAddressSaved" : "CommerceAddressUpdated");
    }

    private void BeginEditAddress()
    {
        if (SelectedAddress is not { Model: { } address } || IsBusy)
        {
            return;
        }
        // Copies the selected address into the draft. A null postal code becomes an empty string
        // so `CanSaveAddress` treats it as omitted.
        _editingAddressId = address.Id;
        AddressLabel = address.Label;
        AddressRecipient = address.Recipient;
        AddressMobile = address.Mobile;
        AddressProvince = address.Province;
        AddressCity = address.City;
        AddressText = address.Address;
        AddressPostalCode = address.PostalCode ?? string.Empty;
        AddressIsDefault = address.IsDefault;
        OnPropertyChanged(nameof(IsEditingAddress));
        OnPropertyChanged(nameof(AddressSaveLabel));
        RaiseCommandStates();
    }

    private async Task DeleteAddressAsync()
    {
        if (SelectedAddress is not { } selected || !AddressDeleteConfirmed || IsBusy)
        {
            return;
        }
        var addressId = selected.Id;
        await RunAsync(async () =>
        {
            // `ExecuteAuthorizedAsync` expects a result, so the delete lambda returns a throwaway
            // `true`.
            await _auth.ExecuteAuthorizedAsync(
                async (token, cancellation) =>
                {
                    await _api.DeleteAddressAsync(token, addressId, cancellation);
                    return true;
                }, _lifetime.Token);
            AddressDeleteConfirmed = false;
            // If the deleted address was loaded in the draft, the draft is dropped so a later save
            // does not try to update a deleted id.
            if (_editingAddressId == addressId)
            {
                ClearAddressDraft();
            }
            await RefreshCoreAsync();
        }, "CommerceAddressDeleted");
    }

    /// <summary>
    /// The null-forgiving operators rely on `CanSetShipping`, which requires both selections.
    /// </summary>
    private Task SetShippingAsync() =>
        MutateAsync((token, cancellation) => _api.SetShippingAsync(token, SelectedAddress!.Id,
            SelectedShipping!.Id, cancellation), "CommerceShippingSet");

    private async Task CheckoutAsync()
    {
        // The cart is captured before awaiting so the idempotency key below uses this cart's id.
        if (!CanCheckout || _snapshot?.Cart is not { } cart)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The key is derived from the cart id, so checking out the same cart twice sends the
            // same key.
            var order = await _auth.ExecuteAuthorizedAsync((token, cancellation) =>
                _api.CheckoutAsync(token, "launcher-checkout:" + cart.Id.ToString("N"), cancellation),
                _lifetime.Token);
            CheckoutConfirmed = false;
            await RefreshCoreAsync();
            // Selects the new order from the reloaded list. If it is absent, the selection becomes
            // null.
            SelectedOrder = Orders.FirstOrDefault(item => item.Id == order.Id);
        }, "CommerceOrderCreated");
    }

    private async Task CreatePaymentAsync()
    {
        if (!CanCreatePayment || SelectedOrder is null || SelectedPaymentProvider?.Provider is not { } selectedProvider)
        {
            return;
        }
        // The order id, session and provider are captured before the request so the response can
        // be checked against them afterwards.
        var orderId = SelectedOrder.Id;
        var requestSessionId = _auth.CurrentSession?.SessionId;
        await RunAsync(async () =>
        {
            var attempt = await _auth.ExecuteAuthorizedAsync((token, cancellation) =>
                _api.CreatePaymentAsync(token, orderId, selectedProvider,
                    _paymentIdempotencyKey ??= "launcher-payment:" + Guid.NewGuid().ToString("N"),
                    cancellation), _lifetime.Token);
            // Any change during the request, or a response for another order or provider, is
            // rejected. The idempotency key is kept, so a repeated attempt sends the same key.
            if (_disposed ||
                requestSessionId != _auth.CurrentSession?.SessionId ||
                SelectedOrder?.Id != orderId ||
                SelectedPaymentProvider?.Provider != selectedProvider ||
                attempt.OrderId != orderId ||
                attempt.Provider != selectedProvider)
            {
                throw new LauncherApiException("commerce_auth_state_changed");
            }
            PaymentAttempt = attempt;
            _paymentIdempotencyKey = null;
            PaymentConfirmed = false;
            // Redirect-based providers open their browser page at once. A TON quote has no
            // redirect, so it stays on screen for manual payment.
            if (CanOpenGateway)
            {
                OpenGateway();
            }
        }, selectedProvider == "ton" ? "CommerceTonQuoteReady" : "CommerceGatewayReady", refresh: false);
    }

    /// <summary>
    /// Opens the portal's invoice page for this order in the external browser. Any failure becomes
    /// "commerce_invoice_browser_failed".
    /// </summary>
    private void OpenInvoice()
    {
        if (!IsSignedIn || !RequiresInvoiceCurrencyFallback || SelectedOrder is null)
        {
            return;
        }
        try
        {
            new SystemExternalPortalLauncher().Open(
                LauncherPortalUriPolicy.CreateProduction().ResolveInvoice(SelectedOrder.Id));
            StatusMessage = _localizer["CommerceInvoiceOpened"];
        }
        catch
        {
            ErrorCode = "commerce_invoice_browser_failed";
            StatusMessage = _localizer["CommerceGatewayRejected"];
        }
    }

    private async Task VerifyPaymentAsync()
    {
        if (!CanVerifyPayment || PaymentAttempt is null)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // Replaces the attempt with the server's current state, then reloads the snapshot so
            // the order status follows.
            PaymentAttempt = await _auth.ExecuteAuthorizedAsync((token, cancellation) =>
                _api.VerifyPaymentAsync(token, PaymentAttempt.Id, cancellation), _lifetime.Token);
            await RefreshCoreAsync();
        }, "CommercePaymentChecked");
    }

    private void OpenGateway()
    {
        if (!CanOpenGateway || PaymentAttempt is null)
        {
            return;
        }
        // The browser service returns its own success flag and error code. Those are shown
        // directly, with no exception handling here.
        var result = _browser.Open(PaymentAttempt);
        ErrorCode = result.Success ? string.Empty : result.Code;
        StatusMessage = _localizer[result.Success ? "CommerceGatewayOpened" : "CommerceGatewayRejected"];
    }

    /// <summary>
    /// Dropping the attempt and the key makes the next payment request start a new attempt with a
    /// fresh key.
    /// </summary>
    private void ResetPaymentForRetry()
    {
        if (!CanRetryPayment)
        {
            return;
        }
        PaymentAttempt = null;
        _paymentIdempotencyKey = null;
        PaymentConfirmed = false;
        ErrorCode = string.Empty;
        StatusMessage = _localizer["CommercePaymentRetryReady"];
    }

    /// <summary>
    /// Shared by the TON address, TON memo and gift-code copy commands. Blank values are ignored.
    /// </summary>
    private void CopyTonValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        try
        {
            // Clipboard interaction is local, but remains in the ViewModel to
            // keep the View limited to routed events and declarative bindings.
            Clipboard.SetText(value);
            ErrorCode = string.Empty;
            StatusMessage = _localizer["CommerceCopied"];
        }
        catch
        {
            ErrorCode = "clipboard_unavailable";
            StatusMessage = _localizer["CommerceCopyFailed"];
        }
    }

    private async Task RequestRefundAsync()
    {
        // The amount is parsed once here and captured, so later edits to the text box cannot
        // change the amount sent.
        if (!CanRequestRefund || SelectedOrder is null || !TryRefundAmountMinor(out var amountMinor))
        {
            return;
        }
        var orderId = SelectedOrder.Id;
        await RunAsync(async () =>
        {
            _ = await _auth.ExecuteAuthorizedAsync(
                (token, cancellation) => _api.RequestRefundAsync(
                    token,
                    orderId,
                    amountMinor,
                    RefundDestination,
                    RefundReason.Trim(),
                    _refundIdempotencyKey ??=
                        "launcher-refund:" + Guid.NewGuid().ToString("N"),
                    cancellation),
                _lifetime.Token);
            // All refund inputs and the key reset only after success. A failure leaves them
            // intact, so resubmitting reuses the same key.
            _refundIdempotencyKey = null;
            RefundAmount = string.Empty;
            RefundReason = string.Empty;
            RefundConfirmed = false;
            await RefreshCoreAsync();
        }, "CommerceRefundRequested");
    }

    private async Task RevealGiftCodesAsync()
    {
        if (!CanRevealGiftCodes || SelectedOrder is null || SelectedGiftItem is null)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The order and gift line are read when the lambda runs, inside the busy section where
            // the selection setters cannot be driven by commands.
            var codes = await _auth.ExecuteAuthorizedAsync(
                (token, cancellation) => _api.RevealGiftCodesAsync(
                    token,
                    SelectedOrder.Id,
                    SelectedGiftItem.Model.Id,
                    cancellation),
                _lifetime.Token);
            Replace(GiftCodes, codes.Select(code => new CommerceGiftCodeItemViewModel(code)));
            SelectedGiftCode = GiftCodes.FirstOrDefault();
            // Clearing the confirmation means another reveal needs a fresh tick.
            GiftRevealConfirmed = false;
            OnPropertyChanged(nameof(HasGiftCodes));
        }, "CommerceGiftRevealed");
    }

    private void CopyGiftCode()
    {
        if (SelectedGiftCode is not null)
        {
            CopyTonValue(SelectedGiftCode.RevealedCode);
        }
    }

    /// <summary>
    /// Converts the typed refund into minor units of the order currency. It tries the current
    /// culture first, then the invariant culture.
    /// </summary>
    private bool TryRefundAmountMinor(out long amountMinor)
    {
        amountMinor = 0;
        if (SelectedOrder is null)
        {
            return false;
        }
        var text = RefundAmount.Trim();
        if (!decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out var value) &&
            !decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value))
        {
            return false;
        }
        // USD uses cents, TON uses 1e9 atomic units, and any other currency such as IRT uses whole
        // units. For example, USD "12.34" becomes 1234 and TON "0.5" becomes 500000000.
        var scale = SelectedOrder.Model.Currency switch
        {
            "USD" => 100m,
            "TON" => 1_000_000_000m,
            _ => 1m,
        };
        var rawMinor = value * scale;
        // Rejects zero or negative amounts, amounts finer than one minor unit (USD "12.345" gives
        // 1234.5), and values beyond `long` range.
        if (value <= 0 || rawMinor != decimal.Truncate(rawMinor) ||
            rawMinor > long.MaxValue)
        {
            return false;
        }
        amountMinor = (long)rawMinor;
        return true;
    }

    /// <summary>
    /// Shared wrapper for cart changes. It makes the authorized call and discards the result, runs
    /// the optional callback, then reloads the snapshot, all inside `RunAsync` with one busy
    /// section.
    /// </summary>
    private async Task MutateAsync<T>(
        Func<string, CancellationToken, Task<T>> operation,
        string successKey,
        Action? after = null)
    {
        await RunAsync(async () =>
        {
            _ = await _auth.ExecuteAuthorizedAsync(operation, _lifetime.Token);
            after?.Invoke();
            await RefreshCoreAsync();
        }, successKey);
    }

    private async Task RunAsync(Func<Task> operation, string successKey, bool refresh = true)
    {
        // Only one operation runs at a time, and a second request while busy is dropped rather
        // than queued.
        if (IsBusy || _disposed)
        {
            return;
        }
        IsBusy = true;
        ErrorCode = string.Empty;
        try
        {
            await operation();
            // The success message is set only if the whole operation, including any reload inside
            // it, finishes without throwing.
            StatusMessage = _localizer[successKey];
        }
        catch (LauncherApiException exception)
        {
            // The server's code is preferred over the client-side code when both exist.
            ErrorCode = exception.ServerCode ?? exception.Code;
            StatusMessage = _localizer["CommerceOperationFailed"];
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            ErrorCode = "commerce_operation_failed";
            StatusMessage = _localizer["CommerceOperationFailed"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Has no busy check and no session comparison, unlike `RefreshAsync`. Callers already hold the
    /// busy flag, which would make `RefreshAsync` return early.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        ApplySnapshot(await _auth.ExecuteAuthorizedAsync((accessToken, token) =>
            _api.GetSnapshotAsync(accessToken, token), _lifetime.Token));
    }

    /// <summary>
    /// Builds the guest view: only `Products` is filled, and every signed-in collection and
    /// selection is emptied. Each product item receives a callback that selects it.
    /// </summary>
    private void ApplyPublicCatalog(IReadOnlyList<CommerceProduct> products)
    {
        _snapshot = null;
        Replace(Products, products.Select(product => new CommerceProductItemViewModel(
            product, _localizer, item => SelectedProduct = item)));
        CartItems.Clear();
        Orders.Clear();
        Wallets.Clear();
        ReceiptLines.Clear();
        Refunds.Clear();
        GiftEligibleItems.Clear();
        GiftCodes.Clear();
        Addresses.Clear();
        ShippingMethods.Clear();
        PaymentProviders.Clear();
        // `IsBusy` is true during the guest load, so the `SelectedPaymentProvider` setter would
        // ignore null. The direct call makes the reset stick.
        ChangePaymentProvider(null);
        SelectedProduct = Products.FirstOrDefault();
        SelectedOrder = null;
        SelectedAddress = null;
        SelectedShipping = null;
        PaymentAttempt = null;
        RefreshProjectionProperties();
    }

    /// <summary>
    /// Clear-then-add keeps the same collection instance, so bindings stay attached while the
    /// contents change.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        target.Clear();
        foreach (var value in values)
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Raises the computed properties that have no setter of their own and depend on the snapshot
    /// or collections, then re-queries commands.
    /// </summary>
    private void RefreshProjectionProperties()
    {
        foreach (var name in new[]
        {
            nameof(HasProducts), nameof(IsCatalogEmpty), nameof(HasCart), nameof(IsCartEmpty), nameof(HasOrders),
            nameof(IsOrdersEmpty), nameof(HasWallets), nameof(IsWalletsEmpty), nameof(HasCoupon),
            nameof(CouponLabel), nameof(RequiresShipping), nameof(HasPaymentProvider),
            nameof(IsPaymentProviderUnavailable), nameof(PaymentProviderLabel),
            nameof(HasPaymentProviderChoice), nameof(CanChoosePaymentProvider),
            nameof(RequiresInvoiceCurrencyFallback),
            nameof(CartSubtotalLabel), nameof(CartTotalLabel), nameof(HasRefunds),
            nameof(HasGiftEligibleItems), nameof(HasGiftCodes), nameof(RefundCurrencyHint),
            nameof(IsTonQuoteExpired), nameof(CanRetryPayment),
        })
        {
            OnPropertyChanged(name);
        }
        RaiseCommandStates();
    }

    private void ClearSnapshot()
    {
        _snapshot = null;
        Products.Clear();
        CartItems.Clear(); Orders.Clear(); Wallets.Clear();
        Refunds.Clear(); GiftEligibleItems.Clear(); GiftCodes.Clear();
        Addresses.Clear(); ShippingMethods.Clear(); PaymentProviders.Clear();
        ChangePaymentProvider(null);
        SelectedProduct = null; SelectedOrder = null; SelectedAddress = null;
        SelectedShipping = null; PaymentAttempt = null;
        RefreshProjectionProperties();
    }

    private void ClearAddressDraft()
    {
        _editingAddressId = null;
        // Each setter raises its own change, and `AddressIsDefault` returns to its initial true
        // for the next new address.
        AddressLabel = AddressRecipient = AddressMobile = AddressProvince = AddressCity = AddressText = AddressPostalCode = string.Empty;
        AddressIsDefault = true;
        OnPropertyChanged(nameof(IsEditingAddress));
        OnPropertyChanged(nameof(AddressSaveLabel));
    }

    private void RaiseCommandStates()
    {
        // `CanChoosePaymentProvider` depends on `IsBusy` and is not a command, so it is raised
        // here with the commands.
        OnPropertyChanged(nameof(CanChoosePaymentProvider));
        RefreshCommand.RaiseCanExecuteChanged();
        AddToCartCommand.RaiseCanExecuteChanged(); ApplyCouponCommand.RaiseCanExecuteChanged();
        RemoveCouponCommand.RaiseCanExecuteChanged(); SaveAddressCommand.RaiseCanExecuteChanged();
        SetShippingCommand.RaiseCanExecuteChanged();
        EditAddressCommand.RaiseCanExecuteChanged();
        CancelAddressEditCommand.RaiseCanExecuteChanged();
        DeleteAddressCommand.RaiseCanExecuteChanged();
        CheckoutCommand.RaiseCanExecuteChanged(); CreatePaymentCommand.RaiseCanExecuteChanged();
        VerifyPaymentCommand.RaiseCanExecuteChanged(); OpenInvoiceCommand.RaiseCanExecuteChanged();
        OpenGatewayCommand.RaiseCanExecuteChanged(); RetryPaymentCommand.RaiseCanExecuteChanged();
        CopyTonAddressCommand.RaiseCanExecuteChanged(); CopyTonMemoCommand.RaiseCanExecuteChanged();
        RequestRefundCommand.RaiseCanExecuteChanged();
        RevealGiftCodesCommand.RaiseCanExecuteChanged();
        CopyGiftCodeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Session events may arrive off the UI thread. The handler marshals to the WPF dispatcher
    /// because it touches bound collections, and runs inline when there is no dispatcher or it is
    /// already on the UI thread.
    /// </summary>
    private void SessionChanged(object? sender, EventArgs eventArgs)
    {
        void Update()
        {
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(IsSignedOut));
            // Sign-out clears account data at once instead of waiting for the reload. The reload
            // is fire-and-forget, and `RefreshAsync` ignores it while busy.
            if (!IsSignedIn)
            {
                ClearSnapshot();
            }
            _ = RefreshAsync();
        }
        if (_disposed)
        {
            return;
        }
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(Update);
            return;
        }
        Update();
    }

    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Every localizer property change re-renders the cached item texts and the formatted
        // labels below, because money format and status text follow the current language.
        foreach (var item in Products.Cast<CommerceLocalizedItem>()
                     .Concat(CartItems)
                     .Concat(Orders)
                     .Concat(Wallets)
                     .Concat(ReceiptLines)
                     .Concat(Refunds)
                     .Concat(ShippingMethods)
                     .Concat(PaymentProviders))
        {
            item.RefreshLocalization();
        }
        OnPropertyChanged(nameof(PaymentProviderLabel));
        OnPropertyChanged(nameof(CartSubtotalLabel));
        OnPropertyChanged(nameof(CartTotalLabel));
        OnPropertyChanged(nameof(SelectedOrderStatus));
        OnPropertyChanged(nameof(SelectedOrderFulfillmentStatus));
        OnPropertyChanged(nameof(SelectedOrderSubtotal));
        OnPropertyChanged(nameof(SelectedOrderDiscount));
        OnPropertyChanged(nameof(SelectedOrderShipping));
        OnPropertyChanged(nameof(SelectedOrderTotal));
        OnPropertyChanged(nameof(SelectedOrderInvoice));
        OnPropertyChanged(nameof(TonExpiryLabel));
        OnPropertyChanged(nameof(PaymentStatus));
        OnPropertyChanged(nameof(TonQuoteTitle));
        OnPropertyChanged(nameof(TonAmountLabel));
        OnPropertyChanged(nameof(AddressSaveLabel));
        OnPropertyChanged(nameof(RefundCurrencyHint));
        // Server projections keep request-time locale text, so a culture
        // change drops them instead of mixing Persian and English.
        if (eventArgs.PropertyName != "CultureName")
        {
            return;
        }
        // A culture change discards everything. Signed-in users wait for
        // `RefreshAfterLocaleChangeAsync` after the server locale sync. A busy guest only gets a
        // pending notice because `RefreshAsync` would return early. An idle guest reloads at once.
        ClearSnapshot();
        if (IsSignedIn)
        {
            ErrorCode = "commerce_locale_sync_required";
            StatusMessage = _localizer["CommerceLocaleSyncPending"];
        }
        else if (IsBusy)
        {
            ErrorCode = "commerce_locale_sync_required";
            StatusMessage = _localizer["CommerceLocaleSyncPending"];
        }
        else
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>Detaches observers and cancels owned requests during process shutdown.</summary>
    public void Dispose()
    {
        // Can be called more than once. After it runs, `RefreshAsync`, `RunAsync` and the session
        // handler return immediately.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _auth.SessionChanged -= SessionChanged;
        _localizer.PropertyChanged -= LocalizationChanged;
        // Detaching the handlers first means a cancellation-driven failure cannot trigger a new
        // refresh on a disposed instance.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
