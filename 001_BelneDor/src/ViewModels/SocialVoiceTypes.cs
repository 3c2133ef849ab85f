using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

/// <summary>A microphone or output the embedded voice page reported.</summary>
public sealed record VoiceDeviceOption(string Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A choice shown under its localized label.</summary>
public sealed record SocialLocalizedOption<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

public sealed class VoiceTicketIssuedEventArgs : EventArgs
{
    public VoiceTicketIssuedEventArgs(VoiceLauncherTicket ticket) => Ticket = ticket;

    public VoiceLauncherTicket Ticket { get; }
}

public sealed class VoiceSettingsChangedEventArgs : EventArgs
{
    public VoiceSettingsChangedEventArgs(VoiceClientSettings settings) => Settings = settings;

    public VoiceClientSettings Settings { get; }
}

public sealed class ChatOpenRequestedEventArgs : EventArgs
{
    public ChatOpenRequestedEventArgs(Guid? memberPublicId) => MemberPublicId = memberPublicId;

    /// <summary>The member to open a direct chat with; null opens the chat hub alone.</summary>
    public Guid? MemberPublicId { get; }
}

public sealed class ManagedGameInviteAcceptedEventArgs : EventArgs
{
    public ManagedGameInviteAcceptedEventArgs(ManagedGameServerInviteAction action) => Action = action;

    public ManagedGameServerInviteAction Action { get; }
}
