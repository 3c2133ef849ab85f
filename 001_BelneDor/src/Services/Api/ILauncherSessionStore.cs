namespace BelneDor.Services.Api;

internal interface ILauncherSessionStore
{
    /// <summary>
    /// Serializes refresh-token rotation across launcher processes. The lease is kept open by
    /// the auth client only for the local read-refresh-persist section; remote application
    /// commands continue to use the already rotated access token.
    /// </summary>
    Task<IDisposable> AcquireRefreshLeaseAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Load may return null when no session is stored.
    /// </summary>
    LauncherAuthTokens? Load();
    /// <summary>
    /// During a refresh, Load and Save belong inside one lease, so that another process cannot
    /// rotate the token between them.
    /// </summary>
    void Save(LauncherAuthTokens session);
    void Delete();
}
