using System.Windows;

namespace BelneDor.Services;

/// <summary>Computes the editor preview's exact deterministic JPEG source rectangle.</summary>
internal static class ProfileImageCropPolicy
{
    internal static Int32Rect Crop(int width, int height, bool cover, double zoom, double horizontal, double vertical)
    {
        // Sides must be 1 to 8192 with at most 40 million pixels. Zoom and offsets must be finite.
        if (width is < 1 or > 8192 || height is < 1 or > 8192 || (long)width * height > 40_000_000L ||
            double.IsNaN(zoom) || double.IsInfinity(zoom) || double.IsNaN(horizontal) || double.IsInfinity(horizontal) ||
            double.IsNaN(vertical) || double.IsInfinity(vertical))
            throw new ArgumentException("Invalid profile image crop.");
        // Covers use a 64:18 ratio and avatars are square. For example, 1920x1080 cover at zoom 1
        // gives 1920x540, and zoom 2 gives 960x270.
        double aspect = cover ? 64.0 / 18.0 : 1.0;
        // Zoom is clamped to 1–3, and width to 1..width, so the crop never exceeds the image.
        int cropWidth = Math.Clamp((int)Math.Floor(Math.Min(width, height * aspect) / Math.Clamp(zoom, 1.0, 3.0)), 1, width);
        int cropHeight = Math.Clamp((int)Math.Floor(cropWidth / aspect), 1, height);
        // Offsets are clamped to 0–1 across the free space. Vertical 0.5 on 1080 with a 540 crop
        // gives y = 270.
        int x = (int)Math.Round((width - cropWidth) * Math.Clamp(horizontal, 0.0, 1.0));
        int y = (int)Math.Round((height - cropHeight) * Math.Clamp(vertical, 0.0, 1.0));
        return new Int32Rect(x, y, cropWidth, cropHeight);
    }
}
