/*
 * Runs room operations through the launcher auth service, only while the account that was signed
 * in at call time is still current. ExecuteAsync captures AccountKey, then checks it before and
 * after the operation. SessionChanged handlers attach directly to the auth service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed record LanGameChoice(string Slug, string Name, bool Installed)
{
    /// <summary>
    /// Installed games get a trailing bullet, e.g. "Chess" becomes "Chess  •".
    /// </summary>
    public string Label => Installed ? Name + "  •" : Name;
}

internal sealed class LauncherLanRoomSession : ILauncherLanRoomSession
{
    private readonly LauncherAuthService _auth;

    public LauncherLanRoomSession(LauncherAuthService auth)
    {
        _auth = auth;
    }

    public bool IsSignedIn => _auth.IsSignedIn;
    /// <summary>
    /// Prefers the identity's public id, falling back to the session id.
    /// </summary>
    public string? AccountKey => _auth.CurrentSession?.Identity?.PublicId
        ?? _auth.CurrentSession?.SessionId.ToString("D");
    public event EventHandler? SessionChanged
    {
        add => _auth.SessionChanged += value;
        remove => _auth.SessionChanged -= value;
    }

    public Task<T> ExecuteAsync<T>(
        Func<string, CancellationToken, Task<T>> operation,
        CancellationToken token)
    {
        var expectedAccount = AccountKey;
        return _auth.ExecuteAuthorizedAsync<T>(async (access, ct) =>
        {
            // A null key means nobody was signed in at call time; a different key means the
            // account switched before the operation ran.
            if (expectedAccount is null || AccountKey != expectedAccount)
                throw new LauncherApiException("auth_required", default, null, null, null);
            var result = await operation(access, ct).ConfigureAwait(false);
            // Checked again because the account can change while the operation is awaited; its
            // result is then discarded.
            if (AccountKey != expectedAccount)
                throw new LauncherApiException("auth_required", default, null, null, null);

            return result;
        }, token);
    }
}
