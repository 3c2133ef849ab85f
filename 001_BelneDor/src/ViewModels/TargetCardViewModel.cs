/*
 * View model for one card in the list of approved applications: it wraps a discovered target,
 * tracks one TargetState, and turns that state, the category and the routing mode into localized
 * labels, a glyph and automation text. The Set methods are the only way to change state; the State
 * setter re-raises every property derived from it, and each Set method also raises ErrorMessage
 * and AutomationHelpText when it changes the error key, because those depend on that key and not
 * on State alone. Any change on the localizer re-raises all localized text.
 */
using System.ComponentModel;
using System.Windows.Media;
using BelneDor.Services;

namespace BelneDor.ViewModels;

/// <summary>
/// View of one approved application plus its current session state.
/// Localized labels are refreshed whenever the localizer changes.
/// </summary>
public sealed class TargetCardViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private TargetState _state;
    /// <summary>
    /// Localization key of the current error, not the message itself; empty means no error, so
    /// ErrorMessage resolves it again on each read and follows language changes.
    /// </summary>
    private string _errorKey = string.Empty;

    public TargetCardViewModel(
        DiscoveredTarget target,
        LocalizationService localizer,
        Func<TargetCardViewModel, Task> toggle)
    {
        Target = target;
        _localizer = localizer;
        // A target without an executable path starts as NotInstalled; SetOff returns it to
        // NotInstalled for the same reason.
        _state = target.ExecutablePath is null ? TargetState.NotInstalled : TargetState.Off;
        // The toggle delegate receives this card, so one handler can serve every card and call
        // back into its Set methods.
        ToggleCommand = new AsyncRelayCommand(_ => toggle(this));
        // Any property change on the localizer is treated as a language change; the handler only
        // re-raises notifications and does not cache any text.
        _localizer.PropertyChanged += (_, _) => RefreshLocalization();
    }

    /// <summary>
    /// Gets the underlying discovered target implementation.
    /// </summary>
    public DiscoveredTarget Target { get; }

    public string Id => Target.Definition.Id;
    public string DisplayName => _localizer[Target.Definition.NameKey];
    public string Monogram => Target.Definition.Monogram;
    public ImageSource? Icon => Target.Icon;
    public bool HasIcon => Icon is not null;
    public bool IsInstalled => Target.ExecutablePath is not null;
    public string? ExecutablePath => Target.ExecutablePath;
    public TargetCategory Category => Target.Definition.Category;
    public TargetRoutingMode RoutingMode => Target.Definition.RoutingMode;
    public AsyncRelayCommand ToggleCommand { get; }

    public TargetState State
    {
        get => _state;
        private set
        {
            // No notifications when the value is unchanged, so calling the same Set method twice
            // does not make the UI refresh twice.
            if (!SetProperty(ref _state, value))
            {
                return;
            }

            OnPropertyChanged(nameof(StateLabel));
            OnPropertyChanged(nameof(StateGlyph));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(AutomationName));
            OnPropertyChanged(nameof(AutomationHelpText));
        }
    }

    public string StateLabel => State switch
    {
        TargetState.Active => _localizer["StateActive"],
        TargetState.Starting => _localizer["StateStarting"],
        TargetState.Stopping => _localizer["StateStopping"],
        TargetState.Error => _localizer["StateError"],
        TargetState.NotInstalled => _localizer["StateNotInstalled"],
        _ => _localizer["StateOff"]
    };

    // Keeps the stateful toggle announceable without depending on color.
    public string StateGlyph => State switch
    {
        TargetState.Active => "✓",
        TargetState.Error => "!",
        TargetState.NotInstalled => "?",
        TargetState.Starting or TargetState.Stopping => "•",
        _ => "○"
    };

    public string CategoryLabel => Category switch
    {
        TargetCategory.Launcher => _localizer["CategoryLauncher"],
        TargetCategory.Game => _localizer["CategoryGame"],
        _ => _localizer["CategoryWindowsApp"]
    };

    public string RoutingModeLabel => RoutingMode switch
    {
        TargetRoutingMode.NativeProxy => _localizer["ModeNativeProxy"],
        TargetRoutingMode.Tun => _localizer["ModeTun"],
        _ => _localizer["ModeLaunchProxy"]
    };

    public bool IsBusy => State is TargetState.Starting or TargetState.Stopping;
    /// <summary>
    /// Error state alone is not enough: SetError with an empty key gives HasError false, and
    /// AutomationHelpText then falls back to the category and mode text.
    /// </summary>
    public bool HasError => State == TargetState.Error && ErrorMessage.Length > 0;
    public bool IsActive => State == TargetState.Active;

    public string ErrorMessage => _errorKey.Length == 0 ? string.Empty : _localizer[_errorKey];

    public string AutomationName => $"{DisplayName}, {StateLabel}, {RoutingModeLabel}";

    public string AutomationHelpText => HasError ? ErrorMessage : $"{CategoryLabel}. {RoutingModeLabel}.";

    public void SetStarting()
    {
        _errorKey = string.Empty;
        State = TargetState.Starting;
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(AutomationHelpText));
    }

    public void SetActive()
    {
        _errorKey = string.Empty;
        State = TargetState.Active;
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(AutomationHelpText));
    }

    /// <summary>
    /// The error key is left as it is here, but HasError stays false because State is no longer
    /// Error.
    /// </summary>
    public void SetStopping() => State = TargetState.Stopping;

    public void SetOff()
    {
        _errorKey = string.Empty;
        // Resetting goes to NotInstalled rather than Off when the target has no executable path.
        State = IsInstalled ? TargetState.Off : TargetState.NotInstalled;
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(AutomationHelpText));
    }

    public void SetError(string errorKey)
    {
        _errorKey = errorKey;
        // The key is stored before the state changes, so the notifications raised by the State
        // setter already read the new message.
        State = TargetState.Error;
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(AutomationName));
        OnPropertyChanged(nameof(AutomationHelpText));
    }

    private void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(RoutingModeLabel));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(AutomationName));
        OnPropertyChanged(nameof(AutomationHelpText));
    }
}
