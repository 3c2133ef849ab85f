/*
 * Tracks one startup at a time: TryBegin claims it, RequestRestart during a startup records a
 * follow-up, and Complete ends it and reports whether to start again.
 */
namespace BelneDor.Services;

internal sealed class CommunityStartupGate
{
    private bool _restart;

    public bool IsStarting { get; private set; }

    public bool TryBegin()
    {
        if (IsStarting)
        {
            return false;
        }

        IsStarting = true;
        return true;
    }

    public void RequestRestart()
    {
        if (IsStarting)
        {
            _restart = true;
        }
    }

    public bool Complete()
    {
        IsStarting = false;
        var restart = _restart;
        _restart = false;
        return restart;
    }
}
