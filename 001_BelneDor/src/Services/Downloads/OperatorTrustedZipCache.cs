/*
 * Frees disk space by deleting the cached "payload.zip" and "payload.exe" downloads for one
 * artifact, along with each file's ".resume.json" sidecar. The sum of the payload sizes is
 * returned as the bytes freed.
 */
using System.IO;

namespace BelneDor.Services.Downloads;

internal static class OperatorTrustedZipCache
{
    public static long RemoveCompleted(string cacheRoot,Guid artifactId)=>
        RemoveCompletedFile(cacheRoot,artifactId,"payload.zip")+RemoveCompletedFile(cacheRoot,artifactId,"payload.exe");

    private static long RemoveCompletedFile(string cacheRoot,Guid artifactId,string fileName)
    {
        // The empty GUID never maps to a cache folder, so nothing is removed for it.
        if(artifactId==Guid.Empty)return 0;
        try
        {
            var root=LibraryPathPolicy.ValidateRoot(cacheRoot);
            var directory=LibraryPathPolicy.ResolveWithinRoot(root,artifactId.ToString("N"),false,false);
            var completed=LibraryPathPolicy.ResolveWithinRoot(directory,fileName,false,false);
            LibraryPathPolicy.RejectExistingReparsePoints(completed);
            if(!File.Exists(completed))
                return 0;
            var bytes=new FileInfo(completed).Length;
            PackageFileSafety.DeleteRegularFile(completed);
            var resume=completed+".resume.json";
            LibraryPathPolicy.RejectExistingReparsePoints(resume);
            PackageFileSafety.DeleteRegularFile(resume);
            return bytes;
        }
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            return 0;
        }
    }
}
