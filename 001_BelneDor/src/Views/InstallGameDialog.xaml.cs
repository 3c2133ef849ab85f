/*
 * Modal dialog that asks where to install a game, showing its title, artwork, download size and
 * the free space on the chosen drive. Choose builds the dialog and its model. The model normalizes
 * each chosen folder through GamePackageStorage, reads the drive's free space and sets a localized
 * error. Start closes the dialog with a true result only once Validate accepts the destination,
 * and Choose then returns it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using BelneDor.Services;
using BelneDor.Services.Downloads;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class InstallGameDialog : Window
{
    private readonly InstallGameDialogModel _model;

    public InstallGameDialog(LocalizationService localizer, string title,
        Uri artwork, string defaultDirectory, long? downloadBytes)
    {
        _model = new InstallGameDialogModel(localizer, title, artwork, defaultDirectory, downloadBytes);
        InitializeComponent();
        DataContext = _model;
    }

    public static string? Choose(LocalizationService localizer, string title,
        Uri artwork, string defaultDirectory, long? downloadBytes)
    {
        // Without a running application no dialog can be shown, so the default directory is
        // accepted as is.
        if (Application.Current is null)
            return defaultDirectory;

        var dialog = new InstallGameDialog(localizer, title, artwork, defaultDirectory, downloadBytes);
        if (Application.Current.MainWindow is { IsVisible: true } owner)
            dialog.Owner = owner;

        // Null means the dialog was cancelled or closed.
        return dialog.ShowDialog() == true ? dialog._model.Destination : null;
    }

    private void ChangeLocationClick(object sender, RoutedEventArgs e)
    {
        // The picker starts in the current destination only if that folder already exists.
        var dialog = new OpenFolderDialog
        {
            Title = _model.L["InstallDialogLocation"],
            InitialDirectory = Directory.Exists(_model.Destination) ? _model.Destination : string.Empty,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
            _model.ChangeDestination(dialog.FolderName);
    }

    private void StartClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal dialog; on failure Validate has already published
        // the error.
        if (_model.Validate())
            DialogResult = true;
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}

internal sealed class InstallGameDialogModel : ObservableObject
{
    private readonly long? _downloadBytes;
    /// <summary>
    /// Null when free space is unknown, which both skips the space check and shows the unknown
    /// label.
    /// </summary>
    private long? _availableBytes;

    public LocalizationService L { get; }
    public string GameTitle { get; }
    public Uri Artwork { get; }
    public string Destination { get; private set; } = string.Empty;
    public string Error { get; private set; } = string.Empty;
    public string DownloadSizeLabel => Format(_downloadBytes);
    public string FreeSpaceLabel => _availableBytes.HasValue
        ? Format(_availableBytes)
        : L["InstallDialogSpaceUnknown"];
    public string SpaceHint => L["InstallDialogSpaceHint"];

    public InstallGameDialogModel(LocalizationService localizer, string title,
        Uri artwork, string path, long? downloadBytes)
    {
        L = localizer;
        GameTitle = title;
        Artwork = artwork;
        _downloadBytes = downloadBytes;
        ChangeDestination(path);
    }

    public void ChangeDestination(string path)
    {
        // The raw path is stored first so it still shows if normalization throws. The error and
        // free space are reset for the new path.
        Destination = path;
        Error = string.Empty;
        _availableBytes = null;
        try
        {
            Destination = GamePackageStorage.NormalizeInstallRoot(path);
            var root = Path.GetPathRoot(Destination);
            if (!string.IsNullOrEmpty(root))
                _availableBytes = new DriveInfo(root).AvailableFreeSpace;
        }
        catch (DownloadEngineException)
        {
            Error = L["InstallDialogInvalidPath"];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Drive availability is optional.
        }

        OnPropertyChanged(nameof(Destination));
        OnPropertyChanged(nameof(FreeSpaceLabel));
        OnPropertyChanged(nameof(Error));
    }

    public bool Validate()
    {
        try
        {
            // Normalizing again rejects a raw path that ChangeDestination kept after its own
            // normalization failed.
            Destination = GamePackageStorage.NormalizeInstallRoot(Destination);
        }
        catch (Exception ex) when (ex is DownloadEngineException or IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Error = L["InstallDialogInvalidPath"];
            OnPropertyChanged(nameof(Error));
            return false;
        }

        // The path must be fully qualified. The space check runs only when the download size is
        // positive and the free space is known: 5 GB to download on a drive with 3 GB free fails,
        // while an unknown size passes.
        if (!Path.IsPathFullyQualified(Destination))
            Error = L["InstallDialogInvalidPath"];
        else if (_downloadBytes is > 0 && _availableBytes.HasValue && _availableBytes < _downloadBytes)
            Error = L["InstallDialogNoSpace"];
        else
            return true;

        OnPropertyChanged(nameof(Error));
        return false;
    }

    private string Format(long? bytes)
    {
        if (!bytes.HasValue || bytes.Value < 0)
            return L["InstallDialogUnknown"];
        // Bytes are divided by 2^30 and shown with up to two decimals, so 1,610,612,736 becomes
        // 1.5 GB. The U+2066 and U+2069 isolate marks keep the number left-to-right inside
        // right-to-left text.
        return $"\u2066{bytes.Value / 1_073_741_824d:0.##} GB\u2069";
    }
}
