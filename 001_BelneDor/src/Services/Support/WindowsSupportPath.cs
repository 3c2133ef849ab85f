namespace BelneDor.Services.Support;

internal static class WindowsSupportPath
{
    /// <summary>
    /// Moves the finished temporary file over the destination the user chose in the save dialog,
    /// which has already asked before overwriting.
    /// </summary>
    public static Task MoveAttachmentAsync(string temporaryPath, string destinationPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        File.Move(temporaryPath, destinationPath, overwrite: true);
        return Task.CompletedTask;
    }
}
