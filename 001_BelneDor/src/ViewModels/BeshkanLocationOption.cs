/*
 * Describes one choice in a location picker. A null service stands for the automatic option;
 * otherwise the option wraps that service and shows its name with protocol words removed. Only
 * Label depends on language, so RefreshLanguage raises just that property.
 */
using System.Text.RegularExpressions;
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class BeshkanLocationOption : ObservableObject
{
    private LocalizationService _localizer;

    public BeshkanLocationOption(BeshkanService? service, LocalizationService localizer)
    {
        _localizer = localizer;
        Service = service;
    }

    public BeshkanService? Service { get; }
    public bool IsAutomatic => Service is null;
    public string CountryCode => Service?.CountryCode ?? string.Empty;
    public string Label => IsAutomatic
        ? _localizer.IsPersian ? "انتخاب خودکار · بهترین پینگ" : "Automatic · best latency"
        : CleanLocationName(Service!.Name);

    private static string CleanLocationName(string name)
    {
        // Matches a Persian "without TLS" phrase or whole protocol words, ignoring case.
        const string words = "بدون\\s*TLS|\\b(?:no[- ]?tls|unencrypted|vless|wireguard|https?|tcp|udp|tls)\\b";
        var withoutProtocolWords = Regex.Replace(name, words, "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Collapses leftover whitespace, then trims separators from both ends; e.g. "Germany -
        // VLESS (TCP)" becomes "Germany -  ()", then "Germany - ()", then "Germany".
        return Regex.Replace(withoutProtocolWords, "\\s+", " ").Trim([' ', '-', '·', '|', '(', ')']);
    }

    internal void RefreshLanguage() => OnPropertyChanged(nameof(Label));
}
