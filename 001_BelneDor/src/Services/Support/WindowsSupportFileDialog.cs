/*
 * Provides the Windows dialogs and file writing behind support attachments: picking up to two
 * files to send, choosing where to save a downloaded attachment, and writing it. Titles and filter
 * labels switch to Persian whenever the current UI culture is right-to-left. SaveAtomicAsync
 * writes to a temporary file beside the destination and then moves it into place, so a partial
 * write never appears under the chosen name.
 */
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace BelneDor.Services.Support;

public sealed class WindowsSupportFileDialog : ISupportFileDialog
{
    /// <summary>
    /// This is true for any right-to-left UI culture, not only Persian.
    /// </summary>
    private static bool IsPersian => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

    private const string AttachmentPatterns = "*.jpg;*.jpeg;*.png;*.zip;*.rar;*.txt;*.log;*.json";

    private static string AttachmentFilter
    {
        // The filter takes the "label|patterns" form that the Win32 dialogs expect, with the
        // patterns also shown inside the label.
        get => $"{(IsPersian ? "پیوست\u200cهای مجاز" : "Supported attachments")} ({AttachmentPatterns})|{AttachmentPatterns}";
    }

    public Task<IReadOnlyList<string>> PickAttachmentsAsync(int maximumCount, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The range 1 to 2 matches the attachment count limit used in validation.
        if (maximumCount is < 1 or > 2) throw new ArgumentOutOfRangeException(nameof(maximumCount));
        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            CheckPathExists = true,
            DereferenceLinks = false,
            Filter = AttachmentFilter,
            Multiselect = maximumCount > 1,
            ReadOnlyChecked = true,
            ShowReadOnly = false,
            Title = IsPersian ? "انتخاب پیوست پشتیبانی PS Play" : "Choose PS Play support attachments"
        };
        // Extra selections are dropped rather than rejected. Cancelling returns an empty list, not
        // null.
        var selected = dialog.ShowDialog() == true ? dialog.FileNames.Take(maximumCount).ToArray() : [];
        return Task.FromResult<IReadOnlyList<string>>(selected);
    }

    public Task<string?> PickSavePathAsync(string suggestedName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // GetFileName strips any directory part, so a suggested name cannot steer the dialog to
        // another folder. A blank or over-120-character result falls back to the generic name.
        var safeName = Path.GetFileName(suggestedName);
        if (string.IsNullOrWhiteSpace(safeName) || safeName.Length > 120) safeName = "support-attachment.bin";
        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            CheckPathExists = true,
            FileName = safeName,
            Filter = AttachmentFilter +
                (IsPersian ? "|همهٔ فایل\u200cها (*.*)|*.*" : "|All files (*.*)|*.*"),
            OverwritePrompt = true,
            Title = IsPersian ? "ذخیرهٔ پیوست پشتیبانی PS Play" : "Save PS Play support attachment"
        };
        // Returns null when the user cancels.
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    public async Task SaveAtomicAsync(string path, byte[] contents, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The ".download" suffix is reserved for the temporary files this method creates, so a
        // destination with that suffix is refused.
        if (string.IsNullOrWhiteSpace(path) || Path.GetFileName(path).EndsWith(".download", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Invalid save path.");
        string? temporaryPath = null;
        try
        {
            ArgumentNullException.ThrowIfNull(contents);
            var destinationDirectory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Save path must include a directory.");
            // The temporary name is a dot followed by 32 hex digits and ".download". It sits in
            // the destination directory so the following move stays on the same volume.
            temporaryPath = Path.Combine(destinationDirectory, "." + Guid.NewGuid().ToString("N") + ".download");
            // CreateNew fails if the name already exists rather than overwriting it. WriteThrough
            // asks the OS to push the bytes to disk before the move.
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
                await stream.WriteAsync(contents, cancellationToken).ConfigureAwait(false);
            await WindowsSupportPath.MoveAttachmentAsync(temporaryPath, path, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs after a failed write, a cancellation, or a move that left the temporary
            // file behind. Delete errors are swallowed so the original exception is the one that
            // surfaces.
            if (temporaryPath is not null && File.Exists(temporaryPath))
            {
                try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
