using BelneDor.Services.Downloads;

namespace BelneDor.Tests.Services;

public sealed class LibraryPathPolicyTests
{
    [Fact]
    public void RelativePathResolvesInsideTheRoot()
    {
        using var workspace = WorkspaceDirectory.Create();

        // The trailing slash is dropped from the result.
        var path = LibraryPathPolicy.ResolveWithinRoot(workspace.Root, ".psplay-staging/game/");

        Assert.Equal(Path.Combine(workspace.Root, ".psplay-staging", "game"), path);
    }

    [Theory]
    [InlineData("../outside")]
    [InlineData("games/../../outside")]
    [InlineData("/etc/passwd")]
    [InlineData("")]
    [InlineData(".")]
    [InlineData("games/..")]
    [InlineData("../{root}2/file")]
    public void PathsOutsideTheRootOrTheRootItselfAreRefused(string relative)
    {
        using var workspace = WorkspaceDirectory.Create();
        relative = relative.Replace("{root}", Path.GetFileName(workspace.Root));

        var error = Assert.Throws<DownloadEngineException>(() => LibraryPathPolicy.ResolveWithinRoot(workspace.Root, relative));

        Assert.Equal("path_outside_root", error.Code);
    }

    [Fact]
    public void LinkInsideTheRootIsRefused()
    {
        using var workspace = WorkspaceDirectory.Create();
        // The link target is inside the workspace too, so the refusal comes from the link itself.
        Directory.CreateSymbolicLink(Path.Combine(workspace.Root, "link"), workspace.Path("elsewhere"));

        var error = Assert.Throws<DownloadEngineException>(() => LibraryPathPolicy.ResolveWithinRoot(workspace.Root, "link/game.exe"));

        Assert.Equal("reparse_point_rejected", error.Code);
    }
}
