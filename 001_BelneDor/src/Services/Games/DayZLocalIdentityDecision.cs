using BelneDor.Core;
using BelneDor.Core.Security;
using BelneDor.Services.Downloads;
using Microsoft.Win32;

namespace BelneDor.Services.Games;

/// <summary>
/// Decision on whether the local Steam identity check blocks an operation.
/// </summary>
internal readonly record struct DayZLocalIdentityDecision(DayZLocalIdentityDisposition Disposition)
{
    /// <summary>
    /// Only the two claim dispositions block. Every other disposition lets the operation proceed.
    /// </summary>
    internal bool MustBlock => Disposition is DayZLocalIdentityDisposition.MismatchingClaim or
        DayZLocalIdentityDisposition.AlternateClaim;
    /// <summary>
    /// Non-null exactly when MustBlock is true.
    /// </summary>
    internal string? ErrorCode => Disposition switch
    {
        DayZLocalIdentityDisposition.MismatchingClaim => "dayz_local_steam_identity_mismatch",
        DayZLocalIdentityDisposition.AlternateClaim => "dayz_local_steam_identity_alternate",
        _ => null,
    };
}
