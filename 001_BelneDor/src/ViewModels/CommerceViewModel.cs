/*
 * Wraps commerce catalog models as bindable items that pick Persian or English text from the
 * shared localizer on every read. Each item builds its child detail and variant items once from
 * its model and computes labels and purchase flags on demand. Because nothing is cached, a
 * language switch only needs RefreshLocalization, which a product passes on to its details and
 * variants before refreshing the grouped variant view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using BelneDor.Services;
using BelneDor.Services.Commerce;

namespace BelneDor.ViewModels;

public abstract class CommerceLocalizedItem : ObservableObject
{
    protected CommerceLocalizedItem(LocalizationService localizer) => Localizer = localizer;

    protected LocalizationService Localizer { get; }

    /// <summary>
    /// Implementations raise change notifications for every language-dependent property so bindings
    /// re-read them.
    /// </summary>
    internal abstract void RefreshLocalization();
}

public sealed class CommerceCatalogDetailItemViewModel : CommerceLocalizedItem
{
    internal CommerceCatalogDetailItemViewModel(CommerceCatalogDetail model, LocalizationService localizer) : base(localizer) => Model = model;

    private CommerceCatalogDetail Model { get; }

    public string Key => Model.Key;
    public string Label => Localizer.IsPersian ? Model.LabelFa : Model.LabelEn;
    public string Value => Localizer.IsPersian ? Model.ValueFa : Model.ValueEn;

    internal override void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Value));
    }
}

public sealed class CommerceVariantItemViewModel : CommerceLocalizedItem
{
    internal CommerceVariantItemViewModel(CommerceVariant model, LocalizationService localizer) : base(localizer)
    {
        Model = model;
        Details = new ObservableCollection<CommerceCatalogDetailItemViewModel>(
            model.Catalog.Details.Select(detail => new CommerceCatalogDetailItemViewModel(detail, localizer)));
    }

    internal CommerceVariant Model { get; }
    public long Id => Model.Id;
    /// <summary>
    /// A variant counts as available only when its catalog entry is available and published and it
    /// carries exactly one price.
    /// </summary>
    public bool IsAvailable => Model.Catalog.Available && Model.Catalog.Published && Model.Prices.Count == 1;
    public string PriceLabel => CommerceMoney.Format(Model.Prices.FirstOrDefault(), Localizer.IsPersian);
    public string AvailabilityLabel => (Localizer.IsPersian ? Model.Catalog.AvailabilityMessageFa : Model.Catalog.AvailabilityMessageEn) ?? string.Empty;
    /// <summary>
    /// Uses the localized value of the detail keyed "region" and falls back to a generic localized
    /// label when there is none; this value groups gift-card variants.
    /// </summary>
    public string RegionLabel => Details.FirstOrDefault(detail => detail.Key == "region")?.Value
        ?? Localizer["CommerceGiftRegionOther"];
    /// <summary>
    /// Joins non-blank detail values with a middle dot; blank values are skipped so no empty
    /// separators appear.
    /// </summary>
    public string MetadataLabel => string.Join(" · ", Details
        .Select(detail => detail.Value)
        .Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Builds the name, then metadata, then the price only if there is exactly one, then the
    /// availability message only when unavailable. For example, a name, a region detail and one
    /// price give "Name · Region · Price".
    /// </summary>
    public string DisplayName
    {
        get
        {
            var parts = new List<string> { Localizer.IsPersian ? Model.NameFa : Model.NameEn };
            if (MetadataLabel.Length > 0) parts.Add(MetadataLabel);
            if (Model.Prices.Count == 1) parts.Add(PriceLabel);
            if (!IsAvailable && AvailabilityLabel.Length > 0) parts.Add(AvailabilityLabel);
            return string.Join(" · ", parts);
        }
    }

    public ObservableCollection<CommerceCatalogDetailItemViewModel> Details { get; }

    internal override void RefreshLocalization()
    {
        foreach (var detail in Details) detail.RefreshLocalization();
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(PriceLabel));
        OnPropertyChanged(nameof(AvailabilityLabel));
        OnPropertyChanged(nameof(RegionLabel));
        OnPropertyChanged(nameof(MetadataLabel));
    }
}

public sealed class CommerceProductItemViewModel : CommerceLocalizedItem
{
    internal CommerceProductItemViewModel(CommerceProduct model, LocalizationService localizer, Action<CommerceProductItemViewModel> select) : base(localizer)
    {
        Model = model;
        Variants = new ObservableCollection<CommerceVariantItemViewModel>(model.Variants
            .Select(variant => new CommerceVariantItemViewModel(variant, localizer)));
        // The default view is shared by every binding to Variants; for gift cards it is grouped by
        // RegionLabel.
        VariantsView = CollectionViewSource.GetDefaultView(Variants);
        if (model.Catalog.Family == "gift_card")
            VariantsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CommerceVariantItemViewModel.RegionLabel)));
        Details = new ObservableCollection<CommerceCatalogDetailItemViewModel>(
            model.Catalog.Details.Select(detail => new CommerceCatalogDetailItemViewModel(detail, localizer)));
        SelectCommand = new RelayCommand(_ => select(this));
    }

    internal CommerceProduct Model { get; }
    public long Id => Model.Id;
    public Uri? ImageUri => Model.ImageUri;
    public bool HasImage => ImageUri is not null;
    public string FamilyLabel => Localizer[Model.Catalog.Family switch
    {
        "gift_card" => "CommerceFamilyGiftCard",
        "network_plan" => "CommerceFamilyNetworkPlan",
        "game_server" => "CommerceFamilyGameServer",
        "game_service" => "CommerceFamilyGameService",
        _ => "CommerceFamilyProduct",
    }];
    public string DisplayName => Localizer.IsPersian ? Model.NameFa : Model.NameEn;
    public string Description => (Localizer.IsPersian ? Model.DescriptionFa : Model.DescriptionEn) ?? string.Empty;
    /// <summary>
    /// Uses the product's first price, otherwise the first price of the first published variant;
    /// the value passed to Format may be null when neither exists.
    /// </summary>
    public string PriceLabel => CommerceMoney.Format(
        Model.Prices.FirstOrDefault() ?? Model.Variants.FirstOrDefault(variant => variant.Catalog.Published)?.Prices.FirstOrDefault(),
        Localizer.IsPersian);
    public string MetadataLabel => string.Join(" · ", Details
        .Select(detail => detail.Value)
        .Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Empty while available; otherwise the localized catalog message, or a generic unavailable
    /// text if that message is missing.
    /// </summary>
    public string AvailabilityLabel => Model.Catalog.Available
        ? string.Empty
        : (Localizer.IsPersian ? Model.Catalog.AvailabilityMessageFa : Model.Catalog.AvailabilityMessageEn)
            ?? Localizer["CommerceProductUnavailable"];
    public bool IsUnavailable => !Model.Catalog.Available;
    public bool HasNoGiftOptions => Model.Catalog.Family == "gift_card" && Variants.Count == 0;
    public string VariantLabel => Localizer[Model.Catalog.Family == "gift_card" ? "CommerceGiftHierarchy" : "CommerceVariant"];
    /// <summary>
    /// Requires the server flag, availability and not already owned. With variants, at least one
    /// must be published with exactly one price; without variants, the product itself needs exactly
    /// one price.
    /// </summary>
    public bool CanPurchase => Model.CanPurchase && Model.Catalog.Available && !AlreadyOwned &&
        (Model.Variants.Count > 0
            ? Model.Variants.Any(variant => variant.Catalog.Published && variant.Prices.Count == 1)
            : Model.Prices.Count == 1);
    public bool AlreadyOwned => Model.PurchasePolicy?.AlreadyOwned == true;
    /// <summary>
    /// Owned items are usable only when the purchase policy points at this one path.
    /// </summary>
    public bool CanUseOwned => AlreadyOwned && Model.PurchasePolicy?.UsePath == "/games/openfront/play";
    /// <summary>
    /// When the policy supplies a QuantityLocked value, that value decides. Otherwise quantity is
    /// locked only when MaximumQuantity is 1, so a maximum of 5 allows choosing.
    /// </summary>
    public bool CanChooseQuantity => !(Model.PurchasePolicy?.QuantityLocked ?? Model.MaximumQuantity == 1);
    public bool HasVariants => Variants.Count > 0;
    public ObservableCollection<CommerceVariantItemViewModel> Variants { get; }
    public ICollectionView VariantsView { get; }
    public ObservableCollection<CommerceCatalogDetailItemViewModel> Details { get; }
    public RelayCommand SelectCommand { get; }

    internal override void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(PriceLabel));
        OnPropertyChanged(nameof(FamilyLabel));
        OnPropertyChanged(nameof(MetadataLabel));
        OnPropertyChanged(nameof(AvailabilityLabel));
        OnPropertyChanged(nameof(VariantLabel));
        foreach (var detail in Details) detail.RefreshLocalization();
        foreach (var variant in Variants) variant.RefreshLocalization();
        // Refresh re-evaluates grouping, because RegionLabel, the group key for gift cards,
        // changes with language.
        VariantsView.Refresh();
    }
}
