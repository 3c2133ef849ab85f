namespace BelneDor.Services.Games;

/// <summary>
/// DayZ mod archive verification result
/// </summary>
/// <param name="IsMatch">Whether the archive matched</param>
/// <param name="FileCount">Installed file count</param>
/// <param name="SizeBytes">Installed size in bytes</param>
/// <param name="FailureCode">Verification failure code</param>
/// <param name="ArchiveIdentity">Verified archive identity</param>
internal sealed record DayZModArchiveVerification(
    bool IsMatch,
    int FileCount,
    long SizeBytes,
    string FailureCode,
    string ArchiveIdentity);
