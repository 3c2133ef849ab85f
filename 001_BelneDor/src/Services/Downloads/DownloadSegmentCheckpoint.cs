/*
 * Records one byte segment's inclusive range, completed count and chunk hash.
 */
namespace BelneDor.Services.Downloads;

internal sealed record DownloadSegmentCheckpoint(
    long Start,
    long End,
    long Completed,
    string ChunkSha256)
{
    /// <summary>
    /// Inclusive range: Start 0 and End 99 give 100.
    /// </summary>
    public long Length => checked(End - Start + 1);
    public bool IsComplete => Completed == Length;
}
