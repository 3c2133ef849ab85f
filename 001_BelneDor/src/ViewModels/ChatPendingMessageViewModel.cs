/*
 * Holds an outgoing chat request that is waiting for the user to retry or discard it, and the
 * owner supplies both actions as callbacks that receive this instance. While Busy is true, both
 * commands report that they cannot execute, and each change to Busy makes them re-query. Status
 * begins as the localized retry hint, and the owner can update it later.
 */
using System;
using System.Threading.Tasks;
using BelneDor.Services;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

public sealed class ChatPendingMessageViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private string _status;
    private bool _busy;

    internal ChatOutgoingRequest Request { get; }

    internal ChatPendingMessageViewModel(
        ChatOutgoingRequest request,
        LocalizationService localizer,
        Func<ChatPendingMessageViewModel, Task> retry,
        Action<ChatPendingMessageViewModel> discard)
    {
        Request = request;
        _localizer = localizer;
        _status = localizer["ChatPendingRetryHint"];
        RetryCommand = new AsyncRelayCommand(_ => retry(this), _ => !Busy);
        DiscardCommand = new RelayCommand(_ => discard(this), _ => !Busy);
    }

    public string Preview
    {
        get
        {
            // The file name comes first, then the localized placeholder for stickers, and
            // otherwise the text body; for example, a sticker with no file name shows the
            // placeholder.
            return Request.FileName ?? (Request.Kind == "sticker" ? _localizer["ChatStickerPending"] : Request.Body);
        }
    }

    public string Status
    {
        get { return _status; }
        internal set { SetProperty(ref _status, value); }
    }

    public bool Busy
    {
        get { return _busy; }
        internal set
        {
            if (SetProperty(ref _busy, value))
            {
                RetryCommand.RaiseCanExecuteChanged();
                DiscardCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string RetryLabel => _localizer["ChatRetry"];

    public string DiscardLabel => _localizer["ChatDiscard"];

    public AsyncRelayCommand RetryCommand { get; }

    public RelayCommand DiscardCommand { get; }
}
