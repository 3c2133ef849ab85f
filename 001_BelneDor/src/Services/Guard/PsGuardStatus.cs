namespace BelneDor.Services.Guard;

/// <summary>
/// Sanitised protection state. No path, signed URL, policy source, or key detail is exposed.
/// </summary>
public sealed record PsGuardStatus(
    PsGuardStage Stage,
    string? GameSlug = null,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    long CompletedBytes = 0,
    long TotalBytes = 0,
    PsGuardCoverage Coverage = PsGuardCoverage.None,
    string? ErrorCode = null,
    bool IsLaunchOperation = false,
    Guid OperationId = default)
{
    /// <summary>
    /// Progress is by bytes and clamped to 0–100. A zero total gives 0, and 50 of 200 bytes gives
    /// 25.
    /// </summary>
    public double Percent =>
        TotalBytes <= 0 ? 0d : Math.Clamp(100d * CompletedBytes / TotalBytes, 0d, 100d);
}
