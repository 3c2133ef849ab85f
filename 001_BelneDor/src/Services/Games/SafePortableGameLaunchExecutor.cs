using BelneDor.Core.Games;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

public sealed class SafePortableGameLaunchExecutor
{
    private readonly IGameProcessStarter _processStarter;
    private readonly ISteamRuntimePrerequisite _steam;
    private readonly GameRunningProcessTracker _running;

    public SafePortableGameLaunchExecutor(
        IGameProcessStarter? processStarter = null,
        ISteamRuntimePrerequisite? steam = null,
        GameRunningProcessTracker? running = null)
    {
        // The defaults match SafeGameLaunchExecutor, so both executors reserve against the same
        // shared tracker unless one is injected.
        _processStarter = processStarter ?? new GameProcessStarter();
        _steam = steam ?? new WindowsSteamRuntimePrerequisite();
        _running = running ?? GameRunningProcessTracker.Shared;
    }
}
