/*
 * Wraps a game comment for display, exposing author, handle and body, and formatting the creation
 * time by the Persian flag.
 */
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class ManagedGameCommentItemViewModel
{
    private readonly LauncherGameComment _comment;
    private readonly bool _isPersian;

    internal ManagedGameCommentItemViewModel(
        LauncherGameComment comment,
        bool isPersian)
    {
        _comment = comment;
        _isPersian = isPersian;
    }

    public string Author => _comment.Author.DisplayName;

    public string Username => "@" + _comment.Author.Username;

    public string Body => _comment.Body;

    /// <summary>
    /// Converts to local time first; Persian uses an all-numeric date, English an abbreviated month
    /// name.
    /// </summary>
    public string CreatedAt => _isPersian
        ? _comment.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm")
        : _comment.CreatedAt.ToLocalTime().ToString("MMM d, yyyy · HH:mm");
}
