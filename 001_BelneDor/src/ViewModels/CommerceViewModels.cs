/*
 * Wraps commerce data (cart lines, orders, receipt lines, wallet and ledger entries, refunds, gift
 * codes, addresses, shipping methods and payment providers) in bindable view models, and formats
 * money given in minor units. Most classes derive from CommerceLocalizedItem, and their labels are
 * recomputed from Localizer.IsPersian on every read. Their RefreshLocalization raises
 * PropertyChanged for those labels, so bindings re-read them after a language switch. Cart and
 * order rows get callbacks from their owner and wrap them in commands that pass the row itself
 * back.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BelneDor.Services;
using BelneDor.Services.Commerce;

namespace BelneDor.ViewModels;


/// <summary>
/// Editable cart line. The quantity the user picks is kept apart from Model.Quantity and only
/// reaches the owner when UpdateCommand runs the supplied update callback with this row.
/// </summary>
public sealed class CommerceCartItemViewModel : CommerceLocalizedItem
{
    /// <summary>
    /// Pending quantity, seeded from the model. Setting Quantity changes only this field, never the
    /// model.
    /// </summary>
    private int _quantity;
    private bool _removeConfirmed;

    internal CommerceCartItemViewModel(CommerceCartItem model, string currency,
        LocalizationService localizer, Func<CommerceCartItemViewModel, Task> update,
        Func<CommerceCartItemViewModel, Task> remove) : base(localizer)
    {
        Model = model;
        Currency = currency;
        _quantity = model.Quantity;
        // Update is enabled only when the quantity is unlocked and lies in 1..maximum. The maximum
        // falls back to 1000 when the policy expression yields null, for example when there is no
        // policy. With a policy maximum of 5, Quantity 6 disables the command.
        UpdateCommand = new AsyncRelayCommand(_ => update(this),
            _ => CanChooseQuantity && Quantity is >= 1
                && Quantity <= (Model.PurchasePolicy?.MaximumQuantity ?? 1000));
        RemoveCommand = new AsyncRelayCommand(_ => remove(this));
    }

    internal CommerceCartItem Model { get; }
    internal string Currency { get; }
    public long Id => Model.Id;
    public Uri? ImageUri => Model.ImageUri;
    public bool HasImage => ImageUri is not null;
    public string DisplayName => Localizer.IsPersian ? Model.NameFa : Model.NameEn;
    /// <summary>
    /// Shows "—" when the line has no unit amount, and likewise for the total below.
    /// </summary>
    public string UnitPriceLabel => Model.UnitAmountMinor is { } value
        ? CommerceMoney.Format(Currency, value, Localizer.IsPersian) : "—";
    public string TotalLabel => Model.TotalAmountMinor is { } value
        ? CommerceMoney.Format(Currency, value, Localizer.IsPersian) : "—";
    public bool PriceAvailable => Model.PriceAvailable;
    /// <summary>
    /// True unless a policy exists and says QuantityLocked is true, so a null policy or a null lock
    /// both allow choosing.
    /// </summary>
    public bool CanChooseQuantity => Model.PurchasePolicy?.QuantityLocked != true;

    public int Quantity
    {
        get => _quantity;
        set
        {
            // A locked line forces any assigned value to 1: setting 3 stores 1. SetProperty
            // reports a change only when the stored value differs, so the command is re-queried
            // only then.
            if (SetProperty(ref _quantity, CanChooseQuantity ? value : 1))
                UpdateCommand.RaiseCanExecuteChanged();
        }
    }

    public bool RemoveConfirmed
    {
        get => _removeConfirmed;
        set
        {
            if (SetProperty(ref _removeConfirmed, value))
                RemoveCommand.RaiseCanExecuteChanged();
        }
    }

    public AsyncRelayCommand UpdateCommand { get; }
    public AsyncRelayCommand RemoveCommand { get; }

    /// <summary>
    /// Only the language-dependent labels are raised here; id, image and quantity do not change
    /// with language.
    /// </summary>
    internal override void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(UnitPriceLabel));
        OnPropertyChanged(nameof(TotalLabel));
    }
}

/// <summary>Order history row.</summary>
public sealed class CommerceOrderItemViewModel : CommerceLocalizedItem
{
    internal CommerceOrderItemViewModel(CommerceOrder model, LocalizationService localizer,
        Action<CommerceOrderItemViewModel> select) : base(localizer)
    {
        Model = model;
        SelectCommand = new RelayCommand(_ => select(this));
    }

    internal CommerceOrder Model { get; }
    public Guid Id => Model.Id;
    /// <summary>
    /// The "D" form is 36 characters with hyphens, and the first 13 keep the first two groups. For
    /// example, "1b4e28ba-2fa1-…" becomes "1b4e28ba-2fa1…".
    /// </summary>
    public string ShortId => Model.Id.ToString("D")[..13] + "…";
    /// <summary>
    /// Builds a resource key from the "order" prefix and the raw status, then looks it up through
    /// the localizer. The refund row does the same with "refund".
    /// </summary>
    public string Status => Localizer[CommerceUiDisplay.StatusResourceKey("order", Model.Status)];
    public string TotalLabel => CommerceMoney.Format(Model.Currency, Model.TotalMinor,
        Localizer.IsPersian);
    public string DateLabel => CommerceUiDisplay.FormatDate(Model.CreatedAt, Localizer.IsPersian);
    public RelayCommand SelectCommand { get; }

    internal override void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(TotalLabel));
        OnPropertyChanged(nameof(DateLabel));
    }
}

/// <summary>One purchased item of an order.</summary>
public sealed class CommerceReceiptLineViewModel : CommerceLocalizedItem
{
    internal CommerceReceiptLineViewModel(CommerceOrderItem model, string currency,
        LocalizationService localizer) : base(localizer)
    {
        Model = model;
        Currency = currency;
    }

    internal CommerceOrderItem Model { get; }
    internal string Currency { get; }
    public string Name => Model.Name;
    public Uri? ImageUri => Model.ImageUri;
    public bool HasImage => ImageUri is not null;
    /// <summary>
    /// Uses the current culture rather than the localizer, so RefreshLocalization does not raise
    /// it.
    /// </summary>
    public string QuantityLabel => Model.Quantity.ToString(CultureInfo.CurrentCulture) + " ×";
    public string TotalLabel => CommerceMoney.Format(Currency, Model.TotalAmountMinor, Localizer.IsPersian);

    internal override void RefreshLocalization() => OnPropertyChanged(nameof(TotalLabel));
}

/// <summary>Wallet balance and its ledger history.</summary>
public sealed class CommerceWalletItemViewModel : CommerceLocalizedItem
{
    internal CommerceWalletItemViewModel(CommerceWallet model, LocalizationService localizer)
        : base(localizer)
    {
        Model = model;
        // Entries are built once, from the model's entries at construction time, and each one gets
        // the wallet's currency. Later changes to model.Entries are not mirrored here.
        Entries = new ObservableCollection<CommerceWalletEntryItemViewModel>(model.Entries.Select(
            entry => new CommerceWalletEntryItemViewModel(entry, model.Currency, localizer)));
    }

    internal CommerceWallet Model { get; }
    public string Currency => Model.Currency;
    public string BalanceLabel => CommerceMoney.Format(Model.Currency, Model.BalanceMinor,
        Localizer.IsPersian);
    public ObservableCollection<CommerceWalletEntryItemViewModel> Entries { get; }
    public bool HasEntries => Entries.Count > 0;

    internal override void RefreshLocalization()
    {
        OnPropertyChanged(nameof(BalanceLabel));
        // Refresh cascades, so every ledger row also re-raises its labels.
        foreach (var entry in Entries) entry.RefreshLocalization();
    }
}

/// <summary>Signed debit or credit in the wallet ledger.</summary>
public sealed class CommerceWalletEntryItemViewModel : CommerceLocalizedItem
{
    internal CommerceWalletEntryItemViewModel(CommerceWalletLedgerEntry model, string currency,
        LocalizationService localizer) : base(localizer)
    {
        Model = model;
        Currency = currency;
    }

    internal CommerceWalletLedgerEntry Model { get; }
    internal string Currency { get; }
    public string TransactionId => Model.TransactionId;
    /// <summary>
    /// Zero and positive amounts get an explicit "+", while negatives take their sign from Format.
    /// For TON, 1500000000 gives "+1.5 TON" and -1500000000 gives "-1.5 TON".
    /// </summary>
    public string AmountLabel => (Model.AmountSigned >= 0 ? "+" : string.Empty)
        + CommerceMoney.Format(Currency, Model.AmountSigned, Localizer.IsPersian);
    public string DateLabel => CommerceUiDisplay.FormatDate(Model.CreatedAt, Localizer.IsPersian);

    internal override void RefreshLocalization()
    {
        OnPropertyChanged(nameof(AmountLabel));
        OnPropertyChanged(nameof(DateLabel));
    }
}

/// <summary>Refund row with its status and destination.</summary>
public sealed class CommerceRefundItemViewModel : CommerceLocalizedItem
{
    internal CommerceRefundItemViewModel(CommerceRefund model, LocalizationService localizer)
        : base(localizer) { Model = model; }

    internal CommerceRefund Model { get; }
    public string Status => Localizer[CommerceUiDisplay.StatusResourceKey("refund", Model.Status)];
    /// <summary>
    /// Only the exact value "wallet" maps to the wallet text; any other destination shows the
    /// original-payment text.
    /// </summary>
    public string Destination => Localizer[Model.Destination == "wallet"
        ? "CommerceRefundWallet" : "CommerceRefundOriginal"];
    public string AmountLabel => CommerceMoney.Format(Model.Currency, Model.AmountMinor,
        Localizer.IsPersian);
    public string DateLabel => CommerceUiDisplay.FormatDate(Model.CreatedAt, Localizer.IsPersian);

    internal override void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Destination));
        OnPropertyChanged(nameof(AmountLabel));
        OnPropertyChanged(nameof(DateLabel));
    }
}

/// <summary>Gift code with its masked and revealed forms.</summary>
public sealed class CommerceGiftCodeItemViewModel
{
    /// <summary>
    /// Holds no localizer, since both code forms are shown as they are. Callers choose between
    /// MaskedCode and RevealedCode.
    /// </summary>
    internal CommerceGiftCodeItemViewModel(CommerceGiftCode model) { Model = model; }
    internal CommerceGiftCode Model { get; }
    public string MaskedCode => Model.MaskedCode;
    public string RevealedCode => Model.Code;
}

public sealed class CommerceAddressItemViewModel
{
    internal CommerceAddressItemViewModel(CommerceAddress model) { Model = model; }
    internal CommerceAddress Model { get; }
    public long Id => Model.Id;
    /// <summary>
    /// Joins label and city with a middle dot, for example "Home · Tehran".
    /// </summary>
    public string DisplayName => Model.Label + " · " + Model.City;
}

public sealed class CommerceShippingItemViewModel : CommerceLocalizedItem
{
    internal CommerceShippingItemViewModel(CommerceShippingMethod model, LocalizationService localizer)
        : base(localizer) { Model = model; }

    internal CommerceShippingMethod Model { get; }
    public long Id => Model.Id;
    /// <summary>
    /// The localized name and the formatted price are joined, so both change with the language and
    /// are raised together.
    /// </summary>
    public string DisplayName => (Localizer.IsPersian ? Model.NameFa : Model.NameEn)
        + " · " + CommerceMoney.Format(Model.Currency, Model.AmountMinor, Localizer.IsPersian);
    internal override void RefreshLocalization() => OnPropertyChanged(nameof(DisplayName));
}

public sealed class CommercePaymentProviderItemViewModel : CommerceLocalizedItem
{
    internal CommercePaymentProviderItemViewModel(CommercePaymentProviderOption model,
        LocalizationService localizer) : base(localizer) { Model = model; }

    internal CommercePaymentProviderOption Model { get; }
    public string Provider => Model.Provider;
    /// <summary>
    /// Only "zibal" and "zarinpal" get localized names. Any other provider shows
    /// SettlementAssetDisplay, then SettlementAsset, and finally the literal "TON" when both are
    /// null.
    /// </summary>
    public string DisplayName => Provider switch
    {
        "zibal" => Localizer["CommerceProviderZibal"],
        "zarinpal" => Localizer["CommerceProviderZarinpal"],
        _ => Model.SettlementAssetDisplay ?? Model.SettlementAsset ?? "TON"
    };
    internal override void RefreshLocalization() => OnPropertyChanged(nameof(DisplayName));
}

/// <summary>Formats money amounts given in minor units.</summary>
public static class CommerceMoney
{
    /// <summary>
    /// A null price shows the same "—" placeholder used elsewhere for missing amounts.
    /// </summary>
    public static string Format(CommercePrice? price, bool persian) =>
        price is null ? "—" : Format(price.Currency, price.AmountMinor, persian);

    /// <summary>
    /// The case is chosen by currency code. IRT and unknown codes are whole numbers grouped with
    /// "N0" in the current culture. USD divides cents by 100, so 1999 becomes "$19.99". TON formats
    /// the sign separately, because FormatAtomic accepts digits only and the "-" is trimmed first.
    /// </summary>
    public static string Format(string currency, long amountMinor, bool persian) => currency switch
    {
        "IRT" => amountMinor.ToString("N0") + " " + (persian ? "تومان" : "Toman"),
        "USD" => "$" + ((decimal)amountMinor / 100).ToString("N2"),
        "TON" => (amountMinor < 0 ? "-" : string.Empty)
            + FormatAtomic(amountMinor.ToString(CultureInfo.InvariantCulture).TrimStart('-')) + " TON",
        _ => amountMinor.ToString("N0") + " " + currency
    };

    /// <summary>
    /// Turns a non-negative atomic count into a decimal with up to 9 fractional digits. Empty
    /// input, or any character outside '0'..'9' including a sign, yields "—".
    /// </summary>
    public static string FormatAtomic(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Any(character => character is < '0' or > '9'))
            return "—";
        // Padding to 10 guarantees the 9 fraction digits plus at least one whole digit. For
        // example, "42" becomes "0000000042".
        var padded = value.PadLeft(10, '0');
        // Splits off everything before the last 9 digits and drops leading zeros. For "0000000042"
        // this leaves an empty string.
        var whole = padded[..^9].TrimStart('0');
        // Trailing zeros are dropped: "500000000" becomes "5", and "000000042" stays "000000042".
        var fraction = padded[^9..].TrimEnd('0');
        // An all-zero whole part becomes "0", so "42" ends as "0.000000042".
        if (whole.Length == 0) whole = "0";
        // With no fraction left, only the whole part is returned: "3000000000" gives "3", while
        // "1500000000" gives "1.5".
        return fraction.Length == 0 ? whole : whole + "." + fraction;
    }
}
