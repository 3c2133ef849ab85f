using System.Windows;
using BelneDor.ViewModels;

namespace BelneDor.Views;

/// <summary>
/// Owns the chat hub window. A chat request from the attached voice view model opens the window
/// over its chat view model (created on first use, then only shown again, since closing it hides
/// it) and opens the requested chat; shutdown detaches and really closes the window.
/// </summary>
internal static class CommunityHub
{
    private static SocialVoiceViewModel? _voice;
    private static ChatHubWindow? _window;

    internal static void Attach(SocialVoiceViewModel voice)
    {
        if (ReferenceEquals(_voice, voice)) return;
        // A window opened over another voice view model's chat closes with it.
        Detach();
        _voice = voice;
        voice.ChatOpenRequested += ChatOpenRequested;
    }

    internal static Task ShutdownAsync()
    {
        Detach();
        return Task.CompletedTask;
    }

    private static async void ChatOpenRequested(object? sender, ChatOpenRequestedEventArgs e)
    {
        if (sender is not SocialVoiceViewModel voice || !ReferenceEquals(voice, _voice)) return;
        _window ??= new ChatHubWindow(voice.Chat);
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
        await voice.Chat.OpenAsync(e.MemberPublicId);
    }

    private static void Detach()
    {
        if (_voice is not null) _voice.ChatOpenRequested -= ChatOpenRequested;
        _voice = null;
        ChatHubWindow? window = _window;
        _window = null;
        window?.CloseForShutdown();
    }
}
