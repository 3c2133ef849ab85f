using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using BelneDor.Services.Updates;

namespace BelneDor.Services;

/// <summary>Runtime bilingual service for Persian and English UI strings.</summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    private readonly ResourceManager _resources = new("BelneDor.Resources.Strings", typeof(LocalizationService).Assembly);
    /// <summary>
    /// Persian is the culture until SetCulture is called.
    /// </summary>
    private CultureInfo _culture = CultureInfo.GetCultureInfo("fa-IR");

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key]
        => key == "PreviewBadge"
            ? "PS PLAY " + LauncherBuildInfo.Current().DisplayVersion
            : _resources.GetString(key, _culture) ?? key;

    public string CultureName => _culture.Name;
    public bool IsPersian => _culture.TextInfo.IsRightToLeft;
    public FlowDirection FlowDirection => IsPersian ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public TextAlignment BrandTextAlignment => IsPersian ? TextAlignment.Right : TextAlignment.Left;
    public HorizontalAlignment StartAlignment => IsPersian ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public string ToggleLabel => IsPersian ? "EN" : "فا";

    public void SetCulture(string cultureName)
    {
        // Any name other than "en-US" (case-insensitive), including null, selects fa-IR.
        string supported = string.Equals(cultureName, "en-US", StringComparison.OrdinalIgnoreCase) ? "en-US" : "fa-IR";
        _culture = CultureInfo.GetCultureInfo(supported);
        CultureInfo.CurrentCulture = _culture;
        CultureInfo.CurrentUICulture = _culture;
        // Process-wide defaults are set too, so threads started later use the same culture.
        CultureInfo.DefaultThreadCurrentCulture = _culture;
        CultureInfo.DefaultThreadCurrentUICulture = _culture;

        if (Application.Current is { } app)
        {
            void apply() => app.Resources["AppFont"] = new System.Windows.Media.FontFamily(
                IsPersian ? "pack://application:,,,/PSPlay;component/Assets/Fonts/#Peyda" : "Segoe UI");
            // From a background thread the font change is only queued. It may land after the
            // notifications below.
            if (app.Dispatcher.CheckAccess()) apply();
            else app.Dispatcher.BeginInvoke(new Action(apply));
        }

        // "Item[]" refreshes every indexer binding. The tray service relabels on this name.
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(CultureName));
        OnPropertyChanged(nameof(IsPersian));
        OnPropertyChanged(nameof(FlowDirection));
        OnPropertyChanged(nameof(BrandTextAlignment));
        OnPropertyChanged(nameof(StartAlignment));
        OnPropertyChanged(nameof(ToggleLabel));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
