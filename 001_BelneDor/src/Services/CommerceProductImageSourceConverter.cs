/*
 * Turns a bound absolute Uri into an image for WPF bindings. The URI must pass
 * CommerceProductImagePolicy.Resolve, and the converter parameter picks a pixel width; both go to
 * a shared GameArtworkImageSourceConverter. A rejected value returns
 * DependencyProperty.UnsetValue, so the binding falls back.
 */
using System.Globalization;
using System.Windows.Data;
using BelneDor.Services.Commerce;

namespace BelneDor.Services;

public sealed class CommerceProductImageSourceConverter : IValueConverter
{
    private static readonly GameArtworkImageSourceConverter Artwork = new();

    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (value is not Uri { IsAbsoluteUri: true } uri)
        {
            return System.Windows.DependencyProperty.UnsetValue;
        }

        var allowedUri = CommerceProductImagePolicy.Resolve(uri.AbsoluteUri);
        if (allowedUri is null)
        {
            return System.Windows.DependencyProperty.UnsetValue;
        }

        // A missing or non-numeric parameter gives 320, and numbers are clamped, so "1000" becomes
        // 640 and "8" becomes 32.
        var requestedPixelWidth = int.TryParse(
            System.Convert.ToString(parameter, CultureInfo.InvariantCulture),
            out var width)
            ? Math.Clamp(width, 32, 640)
            : 320;
        return Artwork.ConvertValidated(allowedUri, requestedPixelWidth);
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();
}
