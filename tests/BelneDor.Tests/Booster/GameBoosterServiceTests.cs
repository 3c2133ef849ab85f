using System.Diagnostics;
using BelneDor.Services;

namespace BelneDor.Tests.Booster;

/// <summary>
/// Runs GameBoosterService against an in-memory fake of the system, so every setting it changes can
/// be read back afterwards.
/// </summary>
public sealed class GameBoosterServiceTests
{
    /// <summary>
    /// The scheme the fake starts on, and the one a stop or a recovery must put back.
    /// </summary>
    private static readonly Guid Balanced = new("381b4222-f694-41f0-9685-ff5bb260df2e");
    private static readonly GameBoostOptions Options = new()
    {
        RaiseGameProcessPriority = true,
        GameProcessId = 4242,
        PreventSystemSleep = true
    };

    [Fact]
    public async Task BoostStartedAndStoppedPutsEverySettingBack()
    {
        using var workspace = WorkspaceDirectory.Create();
        var system = new FakeBoostSystem();
        var snapshotPath = Path.Combine(workspace.Root, "boost.json");
        await using var service = new GameBoosterService(system, snapshotPath);

        var started = await service.StartAsync(Options);

        Assert.True(started.Success && service.IsActive);
        Assert.Equal((GameBoosterService.HighPerformanceScheme, ProcessPriorityClass.AboveNormal, true), (system.Scheme, system.Priority, system.Awake));
        // The snapshot is recorded before any setting is changed, so a boost interrupted at any
        // later step still leaves a record to recover from.
        Assert.Equal(
            ["Snapshot:Applied", "PowerPlan:Applied", "SleepPrevention:Applied", "ProcessPriority:Applied"],
            started.Actions.Select(action => $"{action.Action}:{action.State}"));

        var stopped = await service.StopAsync();

        Assert.True(stopped.Success);
        Assert.False(service.IsActive);
        Assert.Equal((Balanced, ProcessPriorityClass.Normal, false), (system.Scheme, system.Priority, system.Awake));
        Assert.All(stopped.Actions, action => Assert.Equal(GameBoostActionState.Restored, action.State));
        // A clean stop deletes the record, so the next start finds nothing to recover.
        Assert.False(File.Exists(snapshotPath));
    }

    [Fact]
    public async Task BoostLeftActiveIsRecoveredAtTheNextStartAndOnlyOnce()
    {
        using var workspace = WorkspaceDirectory.Create();
        var system = new FakeBoostSystem();
        var snapshotPath = Path.Combine(workspace.Root, "boost.json");
        // The first launcher starts a boost and ends without stopping it.
        Assert.True((await new GameBoosterService(system, snapshotPath).StartAsync(Options)).Success);
        // The fake's sleep handle is not released by the abandoned service, so the flag is cleared
        // by hand.
        system.Awake = false;
        // The user lowered the game's priority meanwhile, so only the power plan is put back.
        system.Priority = ProcessPriorityClass.BelowNormal;
        await using var next = new GameBoosterService(system, snapshotPath);

        // Recovery compares the game's current priority with the one it applied. It skips that
        // setting rather than overwrite a change made by someone else, and still restores the
        // power plan.
        var recovery = await next.RecoverPendingAsync();

        Assert.Equal((true, GameBoosterOperationCode.Success), (recovery.Success, recovery.Code));
        Assert.Equal(
            ["ProcessPriority:Skipped:priority_changed_externally", "PowerPlan:Restored:power_plan_restored"],
            recovery.Actions.Select(action => $"{action.Action}:{action.State}:{action.Code}"));
        Assert.Equal((Balanced, ProcessPriorityClass.BelowNormal), (system.Scheme, system.Priority));
        // A successful recovery removes the record, so a second call has nothing to do.
        Assert.Equal(GameBoosterOperationCode.RecoveryNotNeeded, (await next.RecoverPendingAsync()).Code);
    }

    [Fact]
    public async Task FailedRestoreKeepsTheRecordAndBlocksANewBoost()
    {
        using var workspace = WorkspaceDirectory.Create();
        var system = new FakeBoostSystem();
        await using var service = new GameBoosterService(system, Path.Combine(workspace.Root, "boost.json"));
        await service.StartAsync(Options);
        // Every later power-scheme change throws, so the plan cannot be restored.
        system.FailSchemeChanges = true;

        var stopped = await service.StopAsync();

        Assert.Equal((false, GameBoosterOperationCode.RestorePartial), (stopped.Success, stopped.Code));
        Assert.Contains(stopped.Actions, action => action is { Action: GameBoostAction.PowerPlan, State: GameBoostActionState.Failed });
        // The boost ends even though the restore failed, but the record is kept.
        Assert.False(service.IsActive);
        // The kept record is recovered before any new boost, and that recovery fails again.
        // StartAsync therefore reports RecoveryPartial instead of boosting.
        Assert.Equal(GameBoosterOperationCode.RecoveryPartial, (await service.StartAsync(Options)).Code);
    }

    private sealed class FakeBoostSystem : IGameBoostSystem
    {
        /// <summary>
        /// ReadProcess always reports this start time, so process 4242 reads as the same process on
        /// every call.
        /// </summary>
        private static readonly DateTime GameStart = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        public Guid Scheme { get; set; } = Balanced;
        public ProcessPriorityClass Priority { get; set; } = ProcessPriorityClass.Normal;
        public bool Awake { get; set; }
        public bool FailSchemeChanges { get; set; }

        public Guid? GetActivePowerScheme() => Scheme;

        public void SetActivePowerScheme(Guid scheme)
            => Scheme = FailSchemeChanges ? throw new InvalidOperationException("denied") : scheme;

        public bool IsOnExternalPower() => true;

        public IDisposable PreventSleep()
        {
            Awake = true;
            return new Release(() => Awake = false);
        }

        public (DateTime StartTimeUtc, ProcessPriorityClass Priority)? ReadProcess(int processId)
            => processId == 4242 ? (GameStart, Priority) : null;

        public void SetProcessPriority(int processId, ProcessPriorityClass priority) => Priority = priority;

        private sealed class Release(Action release) : IDisposable
        {
            public void Dispose() => release();
        }
    }
}
