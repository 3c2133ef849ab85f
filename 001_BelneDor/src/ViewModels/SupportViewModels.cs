/*
 * Wraps support tickets, messages, attachments and enum choices in bindable view models for the
 * UI. Localized text is looked up through the LocalizationService each time a label is read, so
 * after a language switch the visible text changes only once RefreshLocalization raises change
 * notices for those properties. Attachment downloads go back through a delegate supplied by the
 * owner. Ticket items are kept and refreshed in place through Update instead of being rebuilt.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BelneDor.Services;
using BelneDor.Services.Commerce;
using BelneDor.Services.Support;

namespace BelneDor.ViewModels;

/// <summary>
/// Pairs an enum value with a localization key so a picker can show translated text; the label is
/// not cached and is resolved anew on every read.
/// </summary>
public sealed class SupportChoiceViewModel<T> : ObservableObject
    where T : struct, Enum
{
    private readonly LocalizationService _localizer;
    private readonly string _labelKey;

    internal SupportChoiceViewModel(T value, string labelKey, LocalizationService localizer)
    {
        Value = value;
        _labelKey = labelKey;
        _localizer = localizer;
    }

    public T Value { get; }

    public string Label => _localizer[_labelKey];

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Label));
    }
}

public sealed class SupportAttachmentDraftViewModel : ObservableObject
{
    internal SupportAttachmentDraftViewModel(SupportAttachmentSelection model)
    {
        Model = model;
    }

    internal SupportAttachmentSelection Model { get; }

    public string Name => Model.FileName;

    /// <summary>
    /// The d suffix forces floating-point division: 1,572,864 bytes / 1024 / 1024 = 1.5, shown as
    /// "1.5 MB" with the current culture's separator. Files under about 5 KB round to "0 MB".
    /// </summary>
    public string SizeLabel => $"{Model.SizeBytes / 1024d / 1024d:0.##} MB";
}

public sealed class SupportAttachmentItemViewModel : ObservableObject
{
    private readonly Func<SupportAttachmentItemViewModel, Task> _download;

    internal SupportAttachmentItemViewModel(SupportAttachment model, Func<SupportAttachmentItemViewModel, Task> download)
    {
        Model = model;
        _download = download;
        // Passes this item to the owner's delegate so the owner knows which attachment to fetch.
        DownloadCommand = new AsyncRelayCommand(_ => _download(this));
    }

    internal SupportAttachment Model { get; }

    public string Name => Model.Name;

    public string SizeLabel => $"{Model.SizeBytes / 1024d / 1024d:0.##} MB";

    public AsyncRelayCommand DownloadCommand { get; }
}

public sealed class SupportMessageItemViewModel : ObservableObject
{
    private readonly SupportMessage _model;
    private readonly LocalizationService _localizer;

    internal SupportMessageItemViewModel(
        SupportMessage model,
        LocalizationService localizer,
        Func<SupportAttachmentItemViewModel, Task> download)
    {
        _model = model;
        _localizer = localizer;
        Id = model.Id;
        Body = model.Body;
        // Every attachment item shares the same download delegate. The collection is filled once
        // here, so later changes to model.Attachments are not picked up.
        Attachments = new ObservableCollection<SupportAttachmentItemViewModel>(
            model.Attachments.Select(attachment => new SupportAttachmentItemViewModel(attachment, download)));
    }

    public long Id { get; }

    /// <summary>
    /// A null, empty or whitespace author name falls back to the localized operator label.
    /// </summary>
    public string Author => string.IsNullOrWhiteSpace(_model.AuthorName)
        ? _localizer["SupportOperator"]
        : _model.AuthorName;

    public string Body { get; }

    public string CreatedAt => CommerceUiDisplay.FormatDate(_model.CreatedAt, _localizer.IsPersian, false);

    public ObservableCollection<SupportAttachmentItemViewModel> Attachments { get; }

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Author));
        OnPropertyChanged(nameof(CreatedAt));
    }
}

public sealed class SupportTicketItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;

    internal SupportTicketItemViewModel(SupportTicket model, LocalizationService localizer)
    {
        Model = model;
        _localizer = localizer;
    }

    internal SupportTicket Model { get; private set; }

    public Guid Id => Model.Id;

    public string Subject => Model.Subject;

    public bool CanReply => Model.CanReply;

    /// <summary>
    /// Matches status strings exactly and case-sensitively; any other value, null included, shows
    /// the unknown-status label.
    /// </summary>
    public string Status => Model.Status switch
    {
        "open" => _localizer["SupportStatusOpen"],
        "waiting_support" => _localizer["SupportStatusWaitingSupport"],
        "waiting_customer" => _localizer["SupportStatusWaitingCustomer"],
        "resolved" => _localizer["SupportStatusResolved"],
        "closed" => _localizer["SupportStatusClosed"],
        _ => _localizer["SupportStatusUnknown"]
    };

    /// <summary>
    /// Categories that match no case, null included, go to the technical department, as the
    /// explicit technical categories do.
    /// </summary>
    public string Department => Model.Category switch
    {
        "technical" or "network" or "download" => _localizer["SupportDepartmentTechnical"],
        "general" or "account" or "sales" => _localizer["SupportDepartmentSales"],
        "finance" or "billing" => _localizer["SupportDepartmentFinance"],
        _ => _localizer["SupportDepartmentTechnical"]
    };

    public string LastActivity => CommerceUiDisplay.FormatDate(Model.LastActivityAt, _localizer.IsPersian, false);

    /// <summary>
    /// A missing count shows a dash rather than zero.
    /// </summary>
    public string MessagesLabel => Model.MessagesCount?.ToString(CultureInfo.CurrentCulture) ?? "—";

    /// <summary>
    /// Swaps the model in place so existing bindings to this item stay attached while the listed
    /// properties refresh.
    /// </summary>
    internal void Update(SupportTicket model)
    {
        Model = model;
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(CanReply));
        OnPropertyChanged(nameof(LastActivity));
        OnPropertyChanged(nameof(MessagesLabel));
    }

    /// <summary>
    /// Subject is raw model text and is not localized, so it is not re-raised here.
    /// </summary>
    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Department));
        OnPropertyChanged(nameof(LastActivity));
    }
}
