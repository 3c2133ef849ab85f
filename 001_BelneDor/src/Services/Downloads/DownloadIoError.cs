namespace BelneDor.Services.Downloads;

internal static class DownloadIoError
{
    // IOException exposes Win32 errors as HRESULTs; the native code is the low 16 bits.
    // Handle-disk-full (0x27) and already-full (0x70) are the recoverable storage exhaustion
    // cases that must preserve the existing partial and checkpoint.
    private const int ErrorHandleDiskFull = 0x27;
    private const int ErrorDiskFull = 0x70;

    public static bool IsDiskFull(IOException exception)
    {
        // Example: HResult 0x80070070 masks to 0x70, so it counts as disk full.
        var native = exception.HResult & 0xffff;
        return native is ErrorHandleDiskFull or ErrorDiskFull;
    }
}
