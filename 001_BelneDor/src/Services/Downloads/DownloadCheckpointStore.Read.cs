namespace BelneDor.Services.Downloads;

internal sealed partial class DownloadCheckpointStore
{
    /// <summary>
    /// Missing when no checkpoint file exists; Corrupt when it cannot be read, is oversized or
    /// does not describe exactly this artifact file.
    /// </summary>
    public DownloadCheckpointRead Read(
        string path,
        Guid artifactId,
        string signedPayloadSha256,
        string fileName,
        string fileSha256,
        long sizeBytes)
    {
        if (!File.Exists(path))
        {
            return new DownloadCheckpointRead(DownloadCheckpointReadState.Missing, null);
        }

        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            if (new FileInfo(path).Length is < 2 or > MaximumCheckpointBytes)
            {
                return new DownloadCheckpointRead(DownloadCheckpointReadState.Corrupt, null);
            }

            var checkpoint = System.Text.Json.JsonSerializer.Deserialize<DownloadCheckpoint>(File.ReadAllBytes(path), JsonOptions);
            return IsValid(checkpoint, artifactId, signedPayloadSha256, fileName, fileSha256, sizeBytes)
                ? new DownloadCheckpointRead(DownloadCheckpointReadState.Valid, checkpoint)
                : new DownloadCheckpointRead(DownloadCheckpointReadState.Corrupt, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
            return new DownloadCheckpointRead(DownloadCheckpointReadState.Corrupt, null);
        }
    }

    /// <summary>
    /// A resume needs something to send as If-Range: a strong entity tag ("..." and not W/"...")
    /// or, without one, a Last-Modified date.
    /// </summary>
    private static bool HasValidValidator(DownloadCheckpoint checkpoint) =>
        checkpoint.StrongEntityTag is { Length: >= 2 and <= 256 } tag && tag[0] == '"' && tag[^1] == '"'
        || checkpoint.StrongEntityTag is { Length: 0 } && checkpoint.LastModified is not null;
}
