namespace BelneDor.Tests;

/// <summary>A temporary folder for one test, removed with everything in it on dispose.</summary>
/// <remarks><see cref="Path"/> creates the named folder inside it.</remarks>
internal sealed class WorkspaceDirectory : IDisposable
{
    private WorkspaceDirectory(string root) => Root = root;

    public string Root { get; }

    public static WorkspaceDirectory Create()
    {
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnedor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return new WorkspaceDirectory(root);
    }

    public string Path(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Root, relative)).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
