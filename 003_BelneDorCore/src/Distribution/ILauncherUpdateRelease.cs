namespace BelneDor.Core.Distribution;

/// <summary>A launcher release that the update window offers, signed or direct/community.</summary>
public interface ILauncherUpdateRelease
{
    string Version { get; }
    long InstallerSizeBytes { get; }
    bool IsDirectCommunityRelease { get; }
}
