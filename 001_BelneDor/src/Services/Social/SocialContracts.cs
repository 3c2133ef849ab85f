namespace BelneDor.Services.Social;

public interface IAuthorizedLauncherSession
{
    event EventHandler? SessionChanged;

    bool IsSignedIn { get; }

    Guid? SessionId { get; }

    Guid? UserPublicId { get; }

    /// <summary>
    /// The operation receives a string plus the caller's cancellation token and returns its own
    /// result.
    /// </summary>
    Task<T> ExecuteAsync<T>(
        Func<string, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken);
}

public interface ICommunityLinkLauncher
{
    /// <summary>
    /// The bool result tells callers whether the link was opened.
    /// </summary>
    bool Open(string type, Uri uri);
}
