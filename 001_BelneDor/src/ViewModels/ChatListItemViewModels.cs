/*
 * Two view models that wrap chat member and conversation records for binding. They expose the
 * record's fields as read-only properties and turn a click into a callback that receives the
 * item's identifier. The member item keeps its record for life. The conversation item can take a
 * newer record through Update, which then raises change notifications for the properties that show
 * it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelneDor.Services;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

public sealed class ChatMemberItemViewModel
{
    private readonly LauncherChatMember _member;
    private readonly LocalizationService _localizer;

    internal ChatMemberItemViewModel(
        LauncherChatMember member,
        LocalizationService localizer,
        Func<Guid, Task> openDirect)
    {
        _member = member;
        _localizer = localizer;
        // The callback gets this member's PublicId. CanMessage is read each time the command asks
        // whether it can run, so the button follows the record's flag.
        OpenDirectCommand = new AsyncRelayCommand(
            _ => openDirect(PublicId),
            _ => CanMessage);
    }

    public Guid PublicId => _member.PublicId;
    public string Username => _member.Username;
    public string DisplayName => _member.DisplayName;
    /// <summary>
    /// A null badge list on the record becomes an empty list, so bindings never see null.
    /// </summary>
    public IReadOnlyList<SocialBadge> Badges => _member.Badges ?? [];
    public Uri? AvatarUri => _member.AvatarUri;
    public bool IsOnline => _member.IsOnline;
    public bool LauncherOnline => _member.LauncherOnline;
    public bool CanMessage => _member.CanMessage;

    public string PresenceLabel => SocialPresenceDisplay.Label(
        _localizer, _member.Presence, _member.PresenceHidden, _member.CurrentGameSlug, _member.CurrentGameName);

    public AsyncRelayCommand OpenDirectCommand { get; }
}
public sealed class ChatConversationItemViewModel : ObservableObject
{
    internal ChatConversationItemViewModel(
        LauncherChatConversation conversation,
        Func<Guid, Task> openConversation)
    {
        Conversation = conversation;
        OpenCommand = new AsyncRelayCommand(_ => openConversation(Id));
    }

    internal LauncherChatConversation Conversation { get; private set; }

    public Guid Id => Conversation.Id;
    public string Name => Conversation.Name;
    /// <summary>
    /// A deleted last message shows an ellipsis before its kind is checked. Stickers fall back to a
    /// game-controller emoji and documents to the first attachment's name. With no last message,
    /// Kind is null and the default arm gives an empty string.
    /// </summary>
    public string Preview => Conversation.LastMessage?.Deleted == true
        ? "…"
        : Conversation.LastMessage?.Kind switch
        {
            "voice" => "🎙 Voice",
            "image" => "📷 Photo",
            "video" => "🎬 Video",
            "sticker" => Conversation.LastMessage.StickerEmoji ?? "🎮",
            "document" => Conversation.LastMessage.Attachments.FirstOrDefault()?.DownloadName ?? "Document",
            _ => Conversation.LastMessage?.Body ?? string.Empty
        };
    public bool IsDirect => Conversation.Kind == "direct";
    public int UnreadCount => Conversation.UnreadCount;
    public bool HasUnread => UnreadCount > 0;
    public AsyncRelayCommand OpenCommand { get; }

    /// <summary>
    /// Only Name, Preview, UnreadCount and HasUnread are announced, so a bound list refreshes those
    /// four fields in place when a newer conversation record arrives.
    /// </summary>
    internal void Update(LauncherChatConversation conversation)
    {
        Conversation = conversation;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(UnreadCount));
        OnPropertyChanged(nameof(HasUnread));
    }
}
