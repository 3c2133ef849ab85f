/*
 * Backs the in-game overlay with four commands. One hides the overlay, and the others open a
 * launcher section through delegates that the host supplies. Localization and social voice state
 * are read through the shared launcher view model, so the overlay and the launcher show the same
 * state.
 */
using BelneDor.Services;

namespace BelneDor.ViewModels;

/// <summary>
/// Holds only the game-overlay's own navigation state. Localization and the
/// social state come from the shared <see cref="MainViewModel"/>.
/// </summary>
internal sealed class GameOverlayViewModel
{
    private readonly MainViewModel _launcher;
    private readonly Action _hideOverlay;
    private readonly Action<ShellSection> _openLauncher;

    public GameOverlayViewModel(
        MainViewModel launcher,
        Action hideOverlay,
        Action<ShellSection> openLauncher)
    {
        // Each dependency is checked here, so a missing delegate fails at construction instead of
        // when a command first runs.
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _hideOverlay = hideOverlay ?? throw new ArgumentNullException(nameof(hideOverlay));
        _openLauncher = openLauncher ?? throw new ArgumentNullException(nameof(openLauncher));

        CloseCommand = new RelayCommand(_ => _hideOverlay());
        OpenSocialCommand = new RelayCommand(_ => _openLauncher(ShellSection.Voice));
        OpenProfileCommand = new RelayCommand(_ => _openLauncher(ShellSection.Account));
        OpenCommunityCommand = new RelayCommand(_ => OpenCommunity());
    }

    public LocalizationService L => _launcher.L;

    public SocialVoiceViewModel Social => _launcher.Voice;

    public RelayCommand CloseCommand { get; }

    public RelayCommand OpenSocialCommand { get; }

    public RelayCommand OpenProfileCommand { get; }

    public RelayCommand OpenCommunityCommand { get; }

    /// <summary>
    /// Opens the Voice section, the same section that OpenSocialCommand opens.
    /// </summary>
    private void OpenCommunity() => _openLauncher(ShellSection.Voice);
}
