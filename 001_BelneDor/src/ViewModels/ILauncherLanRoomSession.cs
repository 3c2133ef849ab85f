namespace BelneDor.ViewModels;

/// <summary>
/// The signed-in account as the LAN rooms see it: every call runs under one account and its
/// result is dropped when the account changes meanwhile.
/// </summary>
internal interface ILauncherLanRoomSession
{
    bool IsSignedIn { get; }
    string? AccountKey { get; }
    event EventHandler? SessionChanged;
    Task<T> ExecuteAsync<T>(Func<string, CancellationToken, Task<T>> operation, CancellationToken token);
}
