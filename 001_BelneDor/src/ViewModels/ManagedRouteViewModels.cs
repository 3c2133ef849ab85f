/*
 * Wraps route data for display in three bindable items: a suggested region, a managed route
 * destination, and a route option offered for it. None of them caches text. Each read builds its
 * string from the wrapped data and the LocalizationService, choosing between Persian and English
 * fields or looking up a resource key. After the language changes, the owner must call
 * RefreshLocalization on each item so bound views raise PropertyChanged and read the strings
 * again.
 */
using System.Globalization;
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

/// <summary>
/// Keeps both name variants itself instead of a model. Status shows the same "not active yet" text
/// for every region.
/// </summary>
public sealed class PlannedRouteRegionItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private readonly string _nameFa;
    private readonly string _nameEn;

    internal PlannedRouteRegionItemViewModel(
        LocalizationService localizer,
        string countryCode,
        string flag,
        string nameFa,
        string nameEn)
    {
        _localizer = localizer;
        CountryCode = countryCode;
        Flag = flag;
        _nameFa = nameFa;
        _nameEn = nameEn;
    }

    public string CountryCode { get; }

    public string Flag { get; }

    public string Name => _localizer.IsPersian ? _nameFa : _nameEn;

    public string Status => _localizer.IsPersian
        ? "پیشنهادی · هنوز فعال نیست"
        : "Suggested · not active yet";

    /// <summary>
    /// CountryCode and Flag do not depend on language, so they are not notified here.
    /// </summary>
    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Status));
    }
}

public sealed class ManagedRouteDestinationItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;

    internal ManagedRouteDestinationItemViewModel(
        LauncherManagedRouteDestination model,
        LocalizationService localizer)
    {
        Model = model;
        _localizer = localizer;
    }

    internal LauncherManagedRouteDestination Model { get; }

    public Guid Id => Model.Id;

    public string GameSlug => Model.GameSlug;

    /// <summary>
    /// An "available" state without a ServiceInstanceId still counts as locked, so both checks are
    /// needed.
    /// </summary>
    public bool IsAvailable => Model.Access.State == "available" && Model.Access.ServiceInstanceId.HasValue;

    public string Name => _localizer.IsPersian ? Model.NameFa : Model.NameEn;

    /// <summary>
    /// Only "game" and "app" have their own keys. Any other value, including null, falls to the
    /// service key.
    /// </summary>
    public string Kind => _localizer[Model.Kind switch
    {
        "game" => "ManagedRouteKindGame",
        "app" => "ManagedRouteKindApp",
        _ => "ManagedRouteKindService"
    }];

    public string Access => _localizer[IsAvailable
        ? "ManagedRouteAccessAvailable"
        : "ManagedRouteAccessLocked"];

    /// <summary>
    /// Built from three localized parts, so it must be notified along with them, which
    /// RefreshLocalization does.
    /// </summary>
    public string DisplayLabel => $"{Name} · {Kind} · {Access}";

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(Access));
        OnPropertyChanged(nameof(DisplayLabel));
    }
}

public sealed class ManagedRouteOptionItemViewModel : ObservableObject
{
    private readonly LauncherManagedRouteOption _model;
    private readonly LocalizationService _localizer;

    internal ManagedRouteOptionItemViewModel(
        LauncherManagedRouteOption model,
        LocalizationService localizer)
    {
        _model = model;
        _localizer = localizer;
    }

    public Guid Id => _model.Id;

    internal LauncherManagedRouteOption Model => _model;

    /// <summary>
    /// A "ready" option without metrics cannot be selected, even if the server marked it as
    /// recommended.
    /// </summary>
    public bool CanSelect => _model.State == "ready" && _model.Metrics is not null;

    public bool IsRecommended => _model.Recommended;

    public bool HasMetrics => _model.Metrics is not null;

    public string ServerName => _localizer.IsPersian
        ? _model.Server.NameFa
        : _model.Server.NameEn;

    /// <summary>
    /// A null zone in the chosen language becomes empty, and HasZone then reports false.
    /// </summary>
    public string Zone => (_localizer.IsPersian
        ? _model.Server.ZoneFa
        : _model.Server.ZoneEn) ?? string.Empty;

    public bool HasZone => Zone.Length > 0;

    /// <summary>
    /// Any mode other than "managed_tunnel", including unknown values, shows the Direct label.
    /// </summary>
    public string Mode => _model.Server.Mode switch
    {
        "managed_tunnel" => _localizer.IsPersian
            ? "تونل مدیریت\u200Cشده"
            : "Managed tunnel",
        _ => _localizer.IsPersian ? "مستقیم" : "Direct"
    };

    /// <summary>
    /// Empty for direct mode. Otherwise known protocol ids map to display names and unknown ones
    /// are dropped. For example, ["wireguard","ipsec","http"] gives "WireGuard · HTTP". A null list
    /// gives an empty string.
    /// </summary>
    public string Protocols => _model.Server.Mode == "direct"
        ? string.Empty
        : string.Join(" · ", (_model.Server.Protocols ?? [])
            .Select(protocol => protocol switch
            {
                "openvpn" => "OpenVPN",
                "wireguard" => "WireGuard",
                "vless" => "VLESS",
                "http" => "HTTP",
                _ => string.Empty
            })
            .Where(value => value.Length > 0));

    public bool HasProtocols => Protocols.Length > 0;

    public string Location
    {
        get
        {
            LauncherManagedRouteLocation? location = _model.Server.Location;
            if (location is null)
            {
                return string.Empty;
            }

            string name = _localizer.IsPersian ? location.NameFa : location.NameEn;
            // A null localized name falls back to RegionCode. The join below drops blank parts, so
            // a missing flag leaves just the name, and no name and no flag gives an empty string.
            string locationName = name ?? location.RegionCode ?? string.Empty;

            return string.Join(' ', new[] { location.CountryFlag ?? string.Empty, locationName }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
        }
    }

    public bool HasLocation => Location.Length > 0;

    public string RecommendedLabel => _localizer["ManagedRouteRecommended"];

    public string StateLabel => _model.State switch
    {
        "ready" => _localizer["ManagedRouteStateReady"],
        "low_confidence" => _localizer["ManagedRouteStateLowConfidence"],
        "capacity_full" => _localizer["ManagedRouteStateCapacityFull"],
        "capacity_unknown" => _localizer["ManagedRouteStateCapacityUnknown"],
        _ => _localizer["ManagedRouteStateUnavailable"]
    };

    /// <summary>
    /// "0.#" keeps at most one decimal: 12.5 gives "12.5 ms" and 42.0 gives "42 ms". The decimal
    /// separator follows the current culture.
    /// </summary>
    public string Latency => _model.Metrics is null
        ? "—"
        : _model.Metrics.LatencyMilliseconds.ToString("0.#", CultureInfo.CurrentCulture) + " ms";

    public string Jitter => _model.Metrics is null
        ? "—"
        : _model.Metrics.JitterMilliseconds.ToString("0.#", CultureInfo.CurrentCulture) + " ms";

    /// <summary>
    /// Loss keeps up to two decimals, so 0.5 becomes "0.5%".
    /// </summary>
    public string Loss => _model.Metrics is null
        ? "—"
        : _model.Metrics.LossPercent.ToString("0.##", CultureInfo.CurrentCulture) + "%";

    public string Quality => _model.Metrics?.Quality.ToString(CultureInfo.CurrentCulture) ?? "—";

    public string Confidence => _model.Confidence.ToString(CultureInfo.CurrentCulture) + "%";

    /// <summary>
    /// The localized format string gets the seconds as its first argument. A null freshness shows
    /// the no-measurement text instead.
    /// </summary>
    public string Freshness => _model.FreshnessSeconds is { } seconds
        ? string.Format(
            CultureInfo.CurrentCulture,
            _localizer["ManagedRouteFreshnessFormat"],
            seconds)
        : _localizer["ManagedRouteNoMeasurement"];

    /// <summary>
    /// The reason code is turned into text by the shared helper on
    /// ManagedRouteRecommendationViewModel, so options and recommendations word it the same way.
    /// </summary>
    public string Reason => ManagedRouteRecommendationViewModel.ReasonText(
        _localizer,
        _model.Reason);

    /// <summary>
    /// Each read rebuilds Reason just to test its length.
    /// </summary>
    public bool HasReason => Reason.Length > 0;

    /// <summary>
    /// Notifies every language-dependent string and each Has flag derived from one, since a flag
    /// can change when the other language's field is empty. Id, CanSelect, IsRecommended and
    /// HasMetrics do not depend on language and are left out.
    /// </summary>
    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(ServerName));
        OnPropertyChanged(nameof(Zone));
        OnPropertyChanged(nameof(HasZone));
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(Protocols));
        OnPropertyChanged(nameof(HasProtocols));
        OnPropertyChanged(nameof(Location));
        OnPropertyChanged(nameof(HasLocation));
        OnPropertyChanged(nameof(RecommendedLabel));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(Latency));
        OnPropertyChanged(nameof(Jitter));
        OnPropertyChanged(nameof(Loss));
        OnPropertyChanged(nameof(Quality));
        OnPropertyChanged(nameof(Confidence));
        OnPropertyChanged(nameof(Freshness));
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(HasReason));
    }
}
