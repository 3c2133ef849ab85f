/*
 * Checks a JPEG or PNG on disk, decodes a size-bounded copy, lets the user crop it in a modal
 * dialog and writes the crop as a new PNG in a temp folder. ChooseAndPrepare applies the same byte
 * limit to input and output, rejects other formats by decoder type and caps decoding at 1600
 * pixels on the longer side. The dialog recomputes the crop through ProfileImageCropPolicy on
 * every slider change, and the last crop is the one scaled and saved. Cover mode differs in byte
 * limit, output bounds and preview width.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelneDor.Services;
using BelneDor.Services.Downloads;

namespace BelneDor.Views;

/// <summary>New profile images are always cropped locally to the selected aspect ratio and encoded as
/// a bounded PNG; only the validated final file is returned.</summary>
public partial class ProfileImageCropDialog : Window
{
    private readonly BitmapSource _source;
    private readonly bool _cover;
    private CroppedBitmap? _crop;
    public LocalizationService L { get; }
    /// <summary>
    /// The localized hint is chosen by mode.
    /// </summary>
    public string Hint => L[_cover ? "ProfileCropCoverHint" : "ProfileCropAvatarHint"];

    internal ProfileImageCropDialog(LocalizationService localizer, BitmapSource source, bool cover)
    {
        L = localizer; _source = source; _cover = cover;
        InitializeComponent();
        DataContext = this;
        FlowDirection = L.FlowDirection;
        // The avatar preview frame is narrowed to 200; cover keeps its XAML width.
        if (!cover) PreviewFrame.Width = 200;
        UpdatePreview();
    }

    internal static string? ChooseAndPrepare(LocalizationService localizer, string sourcePath, string kind)
    {
        // Only the exact string "cover" selects cover mode; any other kind is treated as an
        // avatar.
        bool cover = kind == "cover";
        var info = new FileInfo(sourcePath);
        // The limit is 8 MiB for covers and 5 MiB for avatars, and it is checked again on the
        // encoded output.
        long maxBytes = cover ? 8L * 1024 * 1024 : 5L * 1024 * 1024;
        if (!info.Exists || info.Length < 1 || info.Length > maxBytes)
            throw new InvalidDataException("profile_image_size_invalid");
        LibraryPathPolicy.RejectExistingReparsePoints(info.FullName);
        var decoded = new BitmapImage();
        using (var input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.None);
            if (decoder is not JpegBitmapDecoder and not PngBitmapDecoder)
                throw new InvalidDataException("profile_image_type_invalid");
            var frame = decoder.Frames[0];
            // Runs the crop policy with zoom 1 and centred offsets on the header dimensions; the
            // returned rectangle is not used.
            ProfileImageCropPolicy.Crop(frame.PixelWidth, frame.PixelHeight, cover, 1, .5, .5);
            // The decoder has read from the stream, so it is rewound before the full decode.
            input.Position = 0;
            decoded.BeginInit();
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            // Only one decode dimension is set, so WPF keeps the aspect ratio; for example,
            // 4000x3000 decodes at 1600x1200, and 1200x2000 at 960x1600.
            if (frame.PixelWidth >= frame.PixelHeight)
                decoded.DecodePixelWidth = Math.Min(1600, frame.PixelWidth);
            else
                decoded.DecodePixelHeight = Math.Min(1600, frame.PixelHeight);
            decoded.StreamSource = input;
            // OnLoad caching loads the pixels during EndInit, so the stream can close when the
            // using block ends; Freeze makes the bitmap read-only.
            decoded.EndInit();
            decoded.Freeze();
        }
        // Crop from the already bounded preview source; re-opening the file here lets an
        // attacker replace a small decoded image with an arbitrarily large decompression bomb.
        var dialog = new ProfileImageCropDialog(localizer, decoded, cover)
        { Owner = System.Windows.Application.Current?.MainWindow };
        // Cancelling the dialog, or closing it without a crop, returns null and writes nothing.
        if (dialog.ShowDialog() != true || dialog._crop == null) return null;
        string directory = Path.Combine(Path.GetTempPath(), "PSPlay-ProfileUploads");
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        Directory.CreateDirectory(directory);
        string output = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".png");
        // Each axis is capped and scaled separately; for example, a 2000x562 cover crop becomes
        // 1280x360, while a 400x400 avatar crop stays at scale 1.
        int width = Math.Min(cover ? 1280 : 512, dialog._crop.PixelWidth);
        int height = Math.Min(cover ? 360 : 512, dialog._crop.PixelHeight);
        var scaled = new TransformedBitmap(dialog._crop,
            new ScaleTransform(width / (double)dialog._crop.PixelWidth, height / (double)dialog._crop.PixelHeight));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        // Stays false until the size check passes, so the finally block deletes a partial or
        // oversized file.
        bool complete = false;
        try
        {
            // CreateNew fails instead of overwriting if the GUID name already exists.
            using (var final = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoder.Save(final);
                final.Flush(true);
            }
            if (new FileInfo(output).Length > maxBytes) throw new InvalidDataException("profile_image_size_invalid");
            complete = true;
            return output;
        }
        finally
        {
            if (!complete && File.Exists(output)) File.Delete(output);
        }
    }

    /// <summary>
    /// Every change to the zoom or position sliders rebuilds the crop.
    /// </summary>
    private void CropChanged(object s, RoutedPropertyChangedEventArgs<double> args) => UpdatePreview();

    /// <summary>
    /// _crop always holds the latest rectangle, and ChooseAndPrepare saves it after the dialog
    /// closes.
    /// </summary>
    private void UpdatePreview()
    {
        if (PreviewImage == null || ZoomSlider == null || HorizontalSlider == null || VerticalSlider == null)
            return; // XAML can raise Value changes while building the preview.
        var rect = ProfileImageCropPolicy.Crop(_source.PixelWidth, _source.PixelHeight, _cover,
        ZoomSlider.Value, HorizontalSlider.Value, VerticalSlider.Value);
        _crop = new CroppedBitmap(_source, rect);
        _crop.Freeze();
        PreviewImage.Source = _crop;
    }

    private void HeaderMouseLeftButtonDown(object s, MouseButtonEventArgs args)
    {
        if (args.ChangedButton == MouseButton.Left) DragMove();
    }

    private void CancelClick(object s, RoutedEventArgs args) => DialogResult = false;
    private void SaveClick(object s, RoutedEventArgs args) => DialogResult = true;
}
