using BelneDor.Core.Distribution;

namespace BelneDor.Services.Updates;

public enum LauncherUpdateGateDisposition
{
    Proceed,
    OptionalUpdate,
    RequiredUpdate,
    RequiredPolicyUnavailable
}

public sealed record LauncherUpdateGateResult(
    LauncherUpdateGateDisposition Disposition,
    ILauncherUpdateRelease? Release,
    string Code,
    bool CanBrowserRecover)
{
    /// <summary>
    /// RequiredUpdate and RequiredPolicyUnavailable stop the launcher; Proceed and OptionalUpdate
    /// let it continue.
    /// </summary>
    public bool BlocksLauncher =>
        Disposition is LauncherUpdateGateDisposition.RequiredUpdate or LauncherUpdateGateDisposition.RequiredPolicyUnavailable;
}
