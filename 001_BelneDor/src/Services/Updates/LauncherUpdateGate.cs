using BelneDor.Core.Distribution;

namespace BelneDor.Services.Updates;

public enum LauncherUpdateGateDisposition
{
    Ready,
    Available,
    Required,
    Unsupported
}

public sealed record LauncherUpdateGateResult(
    LauncherUpdateGateDisposition Disposition,
    ILauncherUpdateRelease? Release,
    string Code,
    bool PreviewWarning)
{
    /// <summary>
    /// Required and Unsupported stop the launcher; Ready and Available let it continue.
    /// </summary>
    public bool BlocksLauncher =>
        Disposition is LauncherUpdateGateDisposition.Required or LauncherUpdateGateDisposition.Unsupported;
}
