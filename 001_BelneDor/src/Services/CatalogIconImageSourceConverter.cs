using System.Globalization;
using System.Windows.Data;

namespace BelneDor.Services;

/// <summary>Uses managed local media for absolute file URIs and public artwork for everything else.</summary>
public sealed class CatalogIconImageSourceConverter : IValueConverter
{
    private readonly ManagedMediaImageSourceConverter _managedMedia = new();
    private readonly GameArtworkImageSourceConverter _publicArtwork = new();

    /// <summary>
    /// Only absolute file URIs use managed local media. Strings, relative URIs and web URIs go to
    /// the public artwork converter.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Uri uri && uri.IsAbsoluteUri && uri.IsFile
            ? _managedMedia.Convert(value, targetType, parameter, culture)
            : _publicArtwork.Convert(value, targetType, parameter, culture);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
