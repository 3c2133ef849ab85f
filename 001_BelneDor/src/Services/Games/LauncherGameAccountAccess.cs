using BelneDor.Services.Api;

namespace BelneDor.Services.Games;

/// <summary>
/// Binds game installs and launches to the signed-in account: an operation begins only with a
/// session the server still accepts, and it fails as soon as that account is signed out or
/// replaced.
/// </summary>
public sealed class LauncherGameAccountAccess(LauncherAuthService auth)
{
    /// <summary>Returns a check that stays true only while the account captured now is signed in.</summary>
    public Func<bool> CaptureSessionCheck()
    {
        var captured = auth.CaptureAccount();
        return () => captured.Account is not null && auth.IsSignedIn && auth.CaptureAccount().Generation == captured.Generation;
    }

    public async Task<GameAccountOperation> BeginAsync(CancellationToken cancellationToken = default)
    {
        var sameAccount = CaptureSessionCheck();
        if (!sameAccount()) throw new GameLibraryException("game_account_required");
        var generation = auth.CaptureAccount().Generation;
        try
        {
            // Refreshes an expiring session first, so the operation starts with a token the
            // server accepts.
            await auth.ExecuteAuthorizedAsync((_, _) => Task.FromResult(true), cancellationToken).ConfigureAwait(false);
        }
        catch (LauncherApiException exception)
        {
            throw new GameLibraryException(exception.Code == "auth_required"
                ? "game_account_invalid" : "game_account_check_failed", exception);
        }
        if (!sameAccount()) throw new GameLibraryException("game_account_required");
        return new GameAccountOperation(auth, generation, sameAccount, cancellationToken);
    }
}

/// <summary>
/// One account-bound operation. Its token is cancelled when the account changes or the operation
/// ends.
/// </summary>
public sealed class GameAccountOperation : IDisposable
{
    private readonly LauncherAuthService _auth;
    private readonly Func<bool> _sameAccount;
    private readonly CancellationTokenSource _cancellation;

    internal GameAccountOperation(LauncherAuthService auth, long generation, Func<bool> sameAccount,
        CancellationToken cancellationToken)
    {
        _auth = auth;
        _sameAccount = sameAccount;
        AccountGeneration = generation;
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _auth.SessionChanged += SessionChanged;
        if (!_sameAccount()) _cancellation.Cancel();
    }

    public long AccountGeneration { get; }

    public CancellationToken Token => _cancellation.Token;

    /// <summary>
    /// A Steam identity verified for this operation by the server; none is known to the launcher
    /// yet, so both stay empty.
    /// </summary>
    internal string? FreshVerifiedSteamIdentity { get; init; }

    internal string? FreshVerifiedSteamIdentityHash { get; init; }

    public void ThrowIfSessionChanged()
    {
        if (!_sameAccount()) throw new GameLibraryException("game_account_required");
    }

    private void SessionChanged(object? sender, EventArgs args)
    {
        if (_sameAccount()) return;
        try { _cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _auth.SessionChanged -= SessionChanged;
        _cancellation.Dispose();
    }
}
