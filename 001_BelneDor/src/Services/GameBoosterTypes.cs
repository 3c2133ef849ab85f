namespace BelneDor.Services;

/// <summary>Independent optimization action represented by a receipt.</summary>
public enum GameBoostAction {
    PowerPlan,
    SleepPrevention,
    ProcessPriority,
    Snapshot,
    Restore
}

public enum TargetRoutingMode {
    LaunchProxy,
    NativeProxy,
    Tun,
}

/// <summary>The state of one action in a session receipt.</summary>
public enum GameBoostActionState {
    /// <summary>
    /// Pending is 0, so an unset action state reads as Pending.
    /// </summary>
    Pending,
    Applied,
    AlreadyOptimal,
    Skipped,
    Restored,
    Failed
}
