/*
 * Result codes for optimization-session operations, separating partial restores and recoveries
 * from full success or failure.
 */
namespace BelneDor.Services;

/// <summary>Explicit outcome of one optimization-session operation.</summary>
public enum GameBoosterOperationCode {
    Success,
    AlreadyActive,
    NotActive,
    InvalidOptions,
    Cancelled,
    NoActionApplied,
    RestorePartial,
    RecoveryNotNeeded,
    RecoveryPartial,
    UnexpectedError
}
