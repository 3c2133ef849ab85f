using BelneDor.Services.Api;

namespace BelneDor.Tests;

/// <summary>A session store already holding a signed-in session that needs no refresh.</summary>
internal sealed class SignedInStore : ILauncherSessionStore
{
    /// <summary>
    /// The tokens expire an hour ahead, so any code using this store sees a live session and has no
    /// reason to refresh.
    /// </summary>
    private LauncherAuthTokens? _session = new("psp_at_" + new string('a', 32), "psp_rt_" + new string('b', 32),
        DateTimeOffset.UtcNow.AddHours(1), Guid.NewGuid(), false,
        new LauncherIdentity(1, Guid.NewGuid().ToString("D"), "player", "Player", "en", 0, false));

    /// <summary>
    /// Throwing here makes any unexpected refresh attempt fail the test loudly.
    /// </summary>
    public Task<IDisposable> AcquireRefreshLeaseAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("no refresh is expected");
    public LauncherAuthTokens? Load() => _session;
    public void Save(LauncherAuthTokens session) => _session = session;
    public void Delete() => _session = null;
}
