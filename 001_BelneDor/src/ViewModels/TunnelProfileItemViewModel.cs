/*
 * Shows one managed tunnel profile with fixed localized text in place of the profile's own name
 * and protocol, exposing only the model's Name as the endpoint and mapping its capability to
 * status and detail keys. Unmanaged profiles are rejected at construction, so IsManaged is
 * constant. A handler on the localizer re-raises every localized property, and deletion is handed
 * to the delegate passed in, which receives this item.
 */
using BelneDor.Core.Models;
using BelneDor.Services;

namespace BelneDor.ViewModels;

public sealed class TunnelProfileItemViewModel : ObservableObject
{
    public TunnelProfileItemViewModel(
        TunnelProfile model,
        LocalizationService localizer,
        Func<TunnelProfileItemViewModel, Task> delete)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsManaged)
        {
            // Only managed profiles may be wrapped; the item is never created for any other
            // profile.
            throw new ArgumentException("Personal tunnel profiles are not part of the PS Play UI.", nameof(model));
        }

        Model = model;
        Localizer = localizer;
        DeleteCommand = new AsyncRelayCommand(_ => delete(this));
        localizer.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Protocol));
            OnPropertyChanged(nameof(Endpoint));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusDetail));
        };
    }

    internal TunnelProfile Model { get; }

    /// <summary>
    /// Gets the localization service used for the displayed strings.
    /// </summary>
    public LocalizationService Localizer { get; }
    public bool IsManaged => true;

    /// <summary>
    /// Every managed profile shows the same localized name; the model's own Name is shown only as
    /// the endpoint.
    /// </summary>
    public string Name => Localizer["ManagedTunnelDisplayName"];

    // The concrete protocol name can reveal an operator's tunnel provider.
    public string Protocol => Localizer["ManagedTunnelRedactedProtocol"];

    public string Endpoint => Model.Name;

    /// <summary>
    /// Ready and Invalid have their own keys; every other capability value uses the broker keys.
    /// </summary>
    public string Status => Localizer[Model.Capability switch
    {
        ProtocolCapabilityState.Ready => "TunnelReady",
        ProtocolCapabilityState.Invalid => "TunnelInvalid",
        _ => "TunnelNeedsBroker"
    }];

    public string StatusDetail => Localizer[Model.Capability switch
    {
        ProtocolCapabilityState.Ready => "TunnelReadyDetail",
        ProtocolCapabilityState.Invalid => "TunnelInvalidDetail",
        _ => "TunnelNeedsBrokerDetail"
    }];

    public bool NeedsBroker => Model.Capability == ProtocolCapabilityState.RequiresElevatedBroker;
    public AsyncRelayCommand DeleteCommand { get; }
}
