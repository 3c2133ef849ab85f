/*
 * Switches the application between light and dark resource dictionaries. It replaces the first
 * merged dictionary whose source contains the themes folder, or inserts a new one, and exposes the
 * active theme name plus values derived from it for data binding. Any input other than "Light" is
 * treated as "Dark", and every applied theme raises change notifications for all three dependent
 * properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace BelneDor.Services;

public sealed class ThemeService : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assumed starting theme; only Apply changes it.
    /// </summary>
    private string _current = "Dark";
    public string Current => _current;

    public void Apply(string theme)
    {
        var normalized = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";

        var app = Application.Current;
        var dictionaries = app.Resources;

        var themeIndex = -1;
        var existingSource = string.Empty;
        for (var i = 0; i < dictionaries.MergedDictionaries.Count; i++)
        {
            var source = dictionaries.MergedDictionaries[i].Source?.OriginalString ?? string.Empty;
            if (source.Contains("Resources/Themes/", StringComparison.OrdinalIgnoreCase))
            {
                themeIndex = i;
                existingSource = source;
                break;
            }
        }

        // If the found dictionary is already the requested theme, it is not reloaded, but
        // notifications are still raised. When no theme dictionary exists, existingSource is empty
        // and never matches.
        if (existingSource.EndsWith("/" + normalized + ".xaml", StringComparison.OrdinalIgnoreCase))
        {
            SetCurrent(normalized);
            return;
        }

        var newDict = new ResourceDictionary
        {
            Source = new Uri($"/PSPlay;component/Resources/Themes/{normalized}.xaml", UriKind.Relative)
        };

        if (themeIndex >= 0)
        {
            dictionaries.MergedDictionaries[themeIndex] = newDict;
        }
        else
        {
            // With no theme dictionary present, the new one goes in at index 1, which requires at
            // least one merged dictionary to exist already.
            dictionaries.MergedDictionaries.Insert(1, newDict);
        }

        SetCurrent(normalized);
    }

    public bool IsDark => string.Equals(_current, "Dark", StringComparison.Ordinal);

    public string ToggleGlyph => IsDark ? "\uE706" : "\uE708";

    private void SetCurrent(string normalized)
    {
        _current = normalized;
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(IsDark));
        OnPropertyChanged(nameof(ToggleGlyph));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
