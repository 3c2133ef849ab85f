using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

/// <summary>
/// Remembers the launcher session that an account synchronization last reported ready. The
/// launcher opens only for that same session: signing out, another sign-in or Reset closes it
/// until the next ready observation.
/// </summary>
internal sealed class LauncherAccessGate
{
    private Guid? _readySession;

    public bool CanUse(bool isSignedIn, LauncherAuthTokens? account) =>
        isSignedIn && account is not null && _readySession == account.SessionId;

    /// <summary>
    /// A ready observation opens the gate for this session. One that is not ready keeps an open
    /// gate only while the session is still the one it was opened for.
    /// </summary>
    public void Observe(bool isSignedIn, LauncherAuthTokens? account, bool ready)
    {
        if (!isSignedIn || account is null)
        {
            _readySession = null;
        }
        else if (ready)
        {
            _readySession = account.SessionId;
        }
        else if (_readySession != account.SessionId)
        {
            _readySession = null;
        }
    }

    public void Reset() => _readySession = null;
}
