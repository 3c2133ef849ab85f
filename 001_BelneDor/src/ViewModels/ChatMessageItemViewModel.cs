/*
 * Wraps one chat message for display and derives localized text, receipt marks and attachment
 * flags from the current record. It also loads an attachment's media on demand through a callback
 * supplied by the caller. Apply swaps in a newer record and re-announces the derived properties.
 * InvalidateHistory blanks the message for good and stops a load that is still running from
 * storing its result. LoadMediaCommand is enabled by CanLoadMedia, and the media setters raise the
 * command's re-check whenever its inputs change.
 */
using System.Globalization;
using BelneDor.Services;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

public sealed class ChatMessageItemViewModel : ObservableObject
{
    private LauncherChatMessage _message;
    private readonly LocalizationService _localizer;
    private readonly Func<LauncherChatAttachment, Task<Uri>> _loadAttachment;
    private Uri? _localMediaUri;
    private bool _mediaLoading;
    private string _mediaStatus = string.Empty;
    /// <summary>
    /// Starts true and is set false only by InvalidateHistory, never back; once false, CanLoadMedia
    /// stays false.
    /// </summary>
    private bool _historyValid = true;

    internal ChatMessageItemViewModel(
        LauncherChatMessage message,
        LocalizationService localizer,
        Func<LauncherChatAttachment, Task<Uri>> loadAttachment)
    {
        _message = message;
        _localizer = localizer;
        _loadAttachment = loadAttachment;
        LoadMediaCommand = new AsyncRelayCommand(_ => LoadMediaAsync(), _ => CanLoadMedia);
    }

    public Guid Id => _message.Id;
    internal DateTimeOffset CreatedAt => _message.CreatedAt;
    /// <summary>
    /// System messages come first, then deleted ones, then the kind. Media kinds get a label with
    /// the caption appended: an image with body "hi" yields "Photo\nhi". Stickers give an empty
    /// string because the emoji is shown instead.
    /// </summary>
    public string Body => _message.Kind == "system" ? _localizer["ChatSystemMessage"]
        : _message.Deleted ? _localizer["ChatDeletedMessage"]
        : _message.Kind switch
        {
            "voice" => (_localizer.IsPersian ? "پیام صوتی" : "Voice message") + Caption,
            "image" => (_localizer.IsPersian ? "تصویر" : "Photo") + Caption,
            "video" => (_localizer.IsPersian ? "ویدئو" : "Video") + Caption,
            "document" => (_message.Attachments.FirstOrDefault()?.DownloadName ?? "Document") + Caption,
            "sticker" => string.Empty,
            _ => _message.Body ?? string.Empty
        };
    /// <summary>
    /// Adds a newline and the body only when the body has visible characters, so a bare photo shows
    /// just its label.
    /// </summary>
    private string Caption => string.IsNullOrWhiteSpace(_message.Body) ? string.Empty : "\n" + _message.Body;
    public string Sender => _message.Kind == "system"
        ? _localizer["ProductName"]
        : _message.SenderDisplayName ?? _message.SenderUsername ?? string.Empty;
    public bool ViewerOwns => _message.ViewerOwns;
    public IReadOnlyList<SocialBadge> SenderBadges => _message.SenderBadges ?? [];
    public bool IsSticker => _message.Kind == "sticker" && !_message.Deleted;
    public string StickerEmoji => _message.StickerEmoji ?? string.Empty;
    public bool HasAttachment => _message.Attachments.Count > 0 && !_message.Deleted;
    /// <summary>
    /// Only the first attachment is ever looked at, here and in the loader.
    /// </summary>
    public string AttachmentKind => HasAttachment ? _message.Attachments[0].Kind : string.Empty;
    public bool IsImageAttachment => AttachmentKind == "image";
    public bool IsPlayableAttachment => AttachmentKind is "voice" or "video";
    public bool IsDocumentAttachment => AttachmentKind == "document";
    internal LauncherChatAttachment? DocumentAttachment => IsDocumentAttachment ? _message.Attachments[0] : null;
    /// <summary>
    /// Bytes are divided by 1,048,576 and shown with up to two decimals: 1,572,864 bytes gives "1.5
    /// MB · Save file", with the current culture's decimal separator.
    /// </summary>
    public string DocumentSizeLabel => IsDocumentAttachment
        ? string.Format(CultureInfo.CurrentCulture, "{0:0.##} MB · {1}", _message.Attachments[0].SizeBytes / 1_048_576d,
            _localizer.IsPersian ? "ذخیره فایل" : "Save file")
        : string.Empty;
    public bool IsMediaReady => LocalMediaUri is not null;
    /// <summary>
    /// Documents are left out, so only image, voice and video attachments can be fetched through
    /// LoadMediaCommand.
    /// </summary>
    public bool CanLoadMedia => _historyValid && HasAttachment && !IsDocumentAttachment && !IsMediaReady && !MediaLoading;
    public Uri? LocalMediaUri
    {
        get => _localMediaUri;
        private set
        {
            if (SetProperty(ref _localMediaUri, value))
            {
                OnPropertyChanged(nameof(IsMediaReady));
                OnPropertyChanged(nameof(CanLoadMedia));
                LoadMediaCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool MediaLoading
    {
        get => _mediaLoading;
        private set
        {
            if (SetProperty(ref _mediaLoading, value))
            {
                OnPropertyChanged(nameof(CanLoadMedia));
                LoadMediaCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string MediaStatus
    {
        get => _mediaStatus;
        private set => SetProperty(ref _mediaStatus, value);
    }

    /// <summary>
    /// Any kind other than voice or video, documents included, takes the photo label.
    /// </summary>
    public string AttachmentLabel => HasAttachment
        ? AttachmentKind switch
        {
            "voice" => _localizer.IsPersian ? "پیام صوتی" : "Voice note",
            "video" => _localizer.IsPersian ? "ویدئو" : "Video",
            _ => _localizer.IsPersian ? "تصویر" : "Photo"
        }
        : string.Empty;

    public AsyncRelayCommand LoadMediaCommand { get; }
    /// <summary>
    /// Two ticks mark a read receipt and one tick any other status; the mark shows only on the
    /// viewer's own non-system messages.
    /// </summary>
    public string ReceiptGlyph => _message.ViewerOwns && _message.Kind != "system"
        ? _message.ReceiptStatus == "read" ? "✓✓" : "✓"
        : string.Empty;
    public bool ReceiptRead => _message.ReceiptStatus == "read";
    public string ReceiptLabel => _message.ReceiptStatus == "read"
        ? _localizer.IsPersian ? "خوانده\u200Cشده" : "Read"
        : _localizer.IsPersian ? "ارسال شد" : "Sent";
    public string TimeLabel => _message.CreatedAt.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// LocalMediaUri and MediaStatus are left as they are, so media already loaded stays shown
    /// after a record update.
    /// </summary>
    internal void Apply(LauncherChatMessage message)
    {
        _message = message;
        OnPropertyChanged(nameof(Body));
        OnPropertyChanged(nameof(Sender));
        OnPropertyChanged(nameof(SenderBadges));
        OnPropertyChanged(nameof(ViewerOwns));
        OnPropertyChanged(nameof(IsSticker));
        OnPropertyChanged(nameof(StickerEmoji));
        OnPropertyChanged(nameof(HasAttachment));
        OnPropertyChanged(nameof(AttachmentKind));
        OnPropertyChanged(nameof(IsImageAttachment));
        OnPropertyChanged(nameof(IsPlayableAttachment));
        OnPropertyChanged(nameof(IsDocumentAttachment));
        OnPropertyChanged(nameof(DocumentSizeLabel));
        OnPropertyChanged(nameof(AttachmentLabel));
        OnPropertyChanged(nameof(ReceiptGlyph));
        OnPropertyChanged(nameof(ReceiptRead));
        OnPropertyChanged(nameof(ReceiptLabel));
        OnPropertyChanged(nameof(TimeLabel));
        OnPropertyChanged(nameof(CanLoadMedia));
        LoadMediaCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The flag is cleared before Apply runs, so the CanLoadMedia notification raised there already
    /// reads false. The copy marked deleted, with no body and no attachments, makes Body show the
    /// deleted text and HasAttachment false.
    /// </summary>
    internal void InvalidateHistory()
    {
        _historyValid = false;
        LocalMediaUri = null;
        Apply(_message with { Deleted = true, Body = null, Attachments = [] });
        MediaStatus = string.Empty;
    }

    private async Task LoadMediaAsync()
    {
        // MediaLoading is set true before the await, so a second run while one is in flight
        // returns here.
        if (!CanLoadMedia)
        {
            return;
        }

        MediaLoading = true;
        MediaStatus = _localizer.IsPersian ? "در حال دریافت رسانه…" : "Loading media…";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the setters below raise
            // their change notifications.
            Uri? uri = await _loadAttachment(_message.Attachments[0]).ConfigureAwait(true);
            // The history was invalidated during the await, so the result is dropped; finally
            // still clears MediaLoading.
            if (!_historyValid)
            {
                return;
            }

            LocalMediaUri = uri;
            // A null result leaves CanLoadMedia true once loading ends, so the user can try again.
            MediaStatus = LocalMediaUri is null
                ? _localizer.IsPersian ? "رسانه در دسترس نیست." : "Media is unavailable."
                : string.Empty;
        }
        catch
        {
            // Any exception becomes a status message; the URI stays null, which again allows a
            // retry.
            MediaStatus = _localizer.IsPersian ? "دریافت رسانه ناموفق بود." : "Could not load media.";
        }
        finally
        {
            MediaLoading = false;
        }
    }
}
