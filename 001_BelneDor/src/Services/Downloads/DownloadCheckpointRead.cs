/*
 * Pairs the outcome of reading a checkpoint with the checkpoint, if one was read.
 */
namespace BelneDor.Services.Downloads;

internal sealed record DownloadCheckpointRead(
    DownloadCheckpointReadState State,
    DownloadCheckpoint? Checkpoint);
