using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>Converts ordered per-mod snapshots into one monotonic batch progress.</summary>
internal sealed class DayZBatchQueueProgress : IProgress<DayZModOperationProgress>
{
    private readonly DownloadExecutionContext context;
    private readonly IProgress<DayZModOperationProgress>? downstream;
    private double _progress;
    private long _received, _total;
    private int _completed, _parts;
    private bool _started;

    public DayZBatchQueueProgress(DownloadExecutionContext context,
        IProgress<DayZModOperationProgress>? downstream)
    {
        this.context = context;
        this.downstream = downstream;
    }

    public void Report(DayZModOperationProgress value)
    {
        // The raw snapshot goes downstream before the batch counters change.
        downstream?.Report(value);
        if (value.Stage == DayZModOperationStage.Completed)
        {
            // Completed pins the bar full: parts done, 100%, and received equal to total.
            _parts = Math.Max(_parts, value.TotalMods);
            _completed = _parts;
            _progress = 100.0;
            _received = _total = Math.Max(_total, Math.Max(_received, value.TotalBytes));
        }
        else if (value.Stage is DayZModOperationStage.Inspecting or
            DayZModOperationStage.Downloading or DayZModOperationStage.Installing or
            DayZModOperationStage.Verifying)
        {
            _started = true;
            // Takes the latest mod count rather than the largest, so a batch can grow or shrink
            // between snapshots.
            _parts = Math.Max(0, value.TotalMods);
            _completed = Math.Clamp(value.CompletedMods, 0, _parts);
            if (_parts > 0)
                _progress = Math.Max(_progress, Math.Min(99.0, 100.0 * _completed / _parts));
            if (value.Stage == DayZModOperationStage.Downloading)
            {
                // Byte counts only grow and only change during Downloading.
                _received = Math.Max(_received, value.BytesTransferred);
                _total = Math.Max(_total, value.TotalBytes);
            }
        }

        PackageTransferStage stage = value.Stage switch
        {
            DayZModOperationStage.Inspecting when !_started => PackageTransferStage.Preparing,
            DayZModOperationStage.Downloading => PackageTransferStage.Downloading,
            DayZModOperationStage.Installing => PackageTransferStage.Extracting,
            DayZModOperationStage.Verifying => PackageTransferStage.Verifying,
            DayZModOperationStage.Activating => PackageTransferStage.Activating,
            DayZModOperationStage.Inspecting => PackageTransferStage.Verifying,
            DayZModOperationStage.Completed => PackageTransferStage.Completed,
            _ => PackageTransferStage.Preparing,
        };
        // Stages outside the listed ones still report, using the counters unchanged.
        context.ReportBatch(stage, _received, _total, _progress, _completed, _parts);
    }
}
