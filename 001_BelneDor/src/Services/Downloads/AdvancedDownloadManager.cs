/*
 * Queues download actions by priority and runs them on a fixed pool of worker tasks, while
 * tracking each item's state for display and control. Enqueue wraps a caller's delegate in a typed
 * work item, stores it in _work and the priority queue, and releases the semaphore so one worker
 * wakes. A worker then waits for the global pause gate, takes the best item that is still Queued
 * under _sync, and runs it with an execution context that carries pause gates, bandwidth limits
 * and a telemetry callback. Afterwards it records the final state and only then completes the
 * caller's task. State changes happen under _sync, and QueueChanged is raised outside the lock
 * after them.
 */
using System.Collections.Concurrent;

namespace BelneDor.Services.Downloads;

public sealed class AdvancedDownloadManager : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// A worker sets this around each execution, and AsyncLocal flows it into the action's awaited
    /// calls. That lets Enqueue and WaitForCurrentOperationAsync tell that they run inside an
    /// attempt of this manager.
    /// </summary>
    private static readonly AsyncLocal<(AdvancedDownloadManager Manager, DownloadExecutionContext Context)?> Ambient = new();
    private readonly IDownloadClock _clock;
    private readonly IDownloadSchedule _schedule;
    private readonly object _sync = new();
    /// <summary>
    /// PriorityQueue dequeues the smallest key, so EnqueueLocked negates the priority: priority 2
    /// with sequence 5 gives (-2, 5) and leaves before priority 1 with sequence 1 at (-1, 1).
    /// Entries can go stale when their item leaves Queued, and workers skip those.
    /// </summary>
    private readonly PriorityQueue<DownloadWorkItem, (int Priority, long Sequence)> _queue = new();
    private readonly Dictionary<Guid, DownloadWorkItem> _work = [];
    /// <summary>
    /// Holds one permit per enqueue or re-enqueue. Pausing a queued item removes its entry but
    /// keeps the permit, so the count can exceed usable entries, and a worker that finds nothing
    /// simply loops.
    /// </summary>
    private readonly SemaphoreSlim _queued = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly AsyncDownloadPauseGate _pauseGate = new();
    private readonly DownloadBandwidthLimiter _globalLimiter;
    private readonly Task[] _workers;
    /// <summary>
    /// Gives FIFO order among equal priorities. Retry and Resume take a fresh value, which puts the
    /// item behind items of the same priority already waiting.
    /// </summary>
    private long _sequence;
    private bool _disposed;

    public AdvancedDownloadManager(DownloadEngineOptions? options = null, IDownloadClock? clock = null, IDownloadSchedule? schedule = null)
    {
        Options = options ?? new DownloadEngineOptions();
        Options.Validate();
        _clock = clock ?? SystemDownloadClock.Instance;
        _schedule = schedule ?? AlwaysDownloadSchedule.Instance;
        _globalLimiter = new DownloadBandwidthLimiter(Options.GlobalBytesPerSecond);
        // The worker count is the concurrency limit, because each worker runs one item at a time.
        // The workers start here and run until _shutdown is cancelled.
        _workers = Enumerable.Range(0, Options.MaximumConcurrentDownloads).Select(_ => Task.Run(WorkerAsync)).ToArray();
    }

    public event EventHandler? QueueChanged;

    public DownloadEngineOptions Options { get; }
    public bool IsPaused => _pauseGate.IsPaused;
    public long? GlobalBytesPerSecond => _globalLimiter.BytesPerSecond;

    public void SetGlobalBytesPerSecond(long? bytesPerSecond)
    {
        ThrowIfDisposed();
        // Null passes this check and goes to the limiter unchanged. Zero and negative values are
        // rejected.
        if (bytesPerSecond is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
        }

        // The event is raised only when the limiter reports that the value changed.
        if (!_globalLimiter.SetBytesPerSecond(bytesPerSecond))
        {
            return;
        }

        RaiseQueueChanged();
    }

    public IReadOnlyList<DownloadQueueSnapshot> GetSnapshot()
    {
        lock (_sync)
        {
            // Positions are 1-based over Queued items in dispatch order. Items not waiting in the
            // queue get 0 from GetValueOrDefault.
            var positions = QueuedItemsLocked().Select((item, index) => (item.WorkId, Position: index + 1)).ToDictionary(item => item.WorkId, item => item.Position);
            // Groups items by state as Running, Paused, Queued, Failed, Cancelled, then Completed
            // and others, with higher priority first and then older sequence.
            return _work.Values
                .OrderBy(item => SortState(item.State))
                .ThenByDescending(item => item.Priority)
                .ThenBy(item => item.Sequence)
                .Select(item => item.Snapshot(positions.GetValueOrDefault(item.WorkId)))
                .ToArray();
        }
    }

    public DownloadQueueTotals GetTotals()
    {
        lock (_sync)
        {
            // Speed and byte sums include only Running and Paused items, so finished items do not
            // affect the ETA.
            var active = _work.Values.Where(item => item.State is DownloadQueueState.Running or DownloadQueueState.Paused).ToArray();
            var speed = active.Sum(item => item.Telemetry?.CurrentBytesPerSecond ?? 0);
            var transferred = active.Sum(item => item.Telemetry?.BytesTransferred ?? 0);
            var total = active.Sum(item => item.Telemetry?.TotalBytes ?? 0);
            // There is no ETA when speed is zero or nothing remains, and it is capped at 30 days.
            // Example: total 1000, transferred 400, speed 200 gives 600 / 200 = 3 seconds.
            var eta = speed <= 0 || total <= transferred
                ? (TimeSpan?)null
                : TimeSpan.FromSeconds(Math.Min(TimeSpan.FromDays(30).TotalSeconds, (total - transferred) / speed));
            return new DownloadQueueTotals(_work.Values.Count(item => item.State == DownloadQueueState.Queued), _work.Values.Count(item => item.State == DownloadQueueState.Running), _work.Values.Count(item => item.State == DownloadQueueState.Paused), speed, transferred, total, eta);
        }
    }

    public void PauseAll()
    {
        ThrowIfDisposed();
        // The global gate stops workers from dequeuing at WaitAsync. Running items are only
        // relabelled Paused here, and their contexts receive the same gate.
        if (!_pauseGate.Pause())
        {
            return;
        }

        lock (_sync)
        {
            foreach (var item in _work.Values.Where(item => item.State == DownloadQueueState.Running))
            {
                item.State = DownloadQueueState.Paused;
            }
        }
        RaiseQueueChanged();
    }

    public void ResumeAll()
    {
        ThrowIfDisposed();
        if (!_pauseGate.Resume())
        {
            return;
        }

        lock (_sync)
        {
            // Only started items whose own gate is open go back to Running. Individually paused
            // items and queued-paused items (HasStarted false) stay Paused.
            foreach (var item in _work.Values.Where(item => item.State == DownloadQueueState.Paused && item.HasStarted && !item.ItemPauseGate.IsPaused))
            {
                item.State = DownloadQueueState.Running;
            }
        }
        RaiseQueueChanged();
    }

    public bool Pause(Guid workId)
    {
        ThrowIfDisposed();
        var paused = false;
        lock (_sync)
        {
            if (!_work.TryGetValue(workId, out var item))
            {
                return false;
            }

            // Queued items leave the queue, while running items close their own gate. Paused or
            // terminal items return false and raise no event.
            paused = item.State switch
            {
                DownloadQueueState.Queued => PauseQueuedLocked(item),
                DownloadQueueState.Running => PauseRunningLocked(item),
                _ => false
            };
        }
        if (paused)
        {
            RaiseQueueChanged();
        }
        return paused;
    }

    public bool Resume(Guid workId)
    {
        ThrowIfDisposed();
        bool resumed;
        lock (_sync)
        {
            if (!_work.TryGetValue(workId, out var item) || item.State != DownloadQueueState.Paused)
            {
                return false;
            }

            // A queued-paused item is not in the queue, so it re-enters with a new sequence, and
            // the release wakes a worker for it.
            if (item.WasQueuedBeforePause)
            {
                item.WasQueuedBeforePause = false;
                item.State = DownloadQueueState.Queued;
                item.Sequence = Interlocked.Increment(ref _sequence);
                EnqueueLocked(item);
                _queued.Release();
                resumed = true;
            }
            else
            {
                resumed = item.ItemPauseGate.Resume();
                if (resumed)
                {
                    // While the global pause holds, the item stays labelled Paused even though its
                    // own gate is open.
                    item.State = IsPaused ? DownloadQueueState.Paused : DownloadQueueState.Running;
                }
            }
        }
        if (resumed)
        {
            RaiseQueueChanged();
        }
        return resumed;
    }

    public bool Cancel(Guid workId)
    {
        ThrowIfDisposed();
        DownloadWorkItem item;
        lock (_sync)
        {
            if (!_work.TryGetValue(workId, out item!) || IsTerminal(item.State))
            {
                return false;
            }

            // A queued item must leave the priority queue so no worker can start it.
            // RemoveFromQueueLocked also drops any stale entries.
            if (item.State == DownloadQueueState.Queued || item.WasQueuedBeforePause)
            {
                RemoveFromQueueLocked(item.WorkId);
            }
            item.WasQueuedBeforePause = false;
            item.State = DownloadQueueState.Cancelled;
            item.UserMessageKey = "DownloadCancelled";
            item.FailureCode = "download_cancelled";
        }
        // This runs outside the lock. It cancels the attempt token that a running action observes
        // and completes the caller's task as cancelled.
        item.CancelAttempt();
        RaiseQueueChanged();
        return true;
    }

    public bool Retry(Guid workId)
    {
        ThrowIfDisposed();
        lock (_sync)
        {
            if (!_work.TryGetValue(workId, out var item) || !item.CanRetry)
            {
                return false;
            }

            // The order matters: the old token sources are disposed before new ones exist, the
            // item gate reopens, and a fresh completion source replaces the finished one.
            // DownloadOperation reads Completion through a lambda, so it sees the new task.
            item.ResetForRetry(_shutdown.Token);
            item.Sequence = Interlocked.Increment(ref _sequence);
            item.State = DownloadQueueState.Queued;
            item.UserMessageKey = null;
            item.FailureCode = null;
            item.Telemetry = null;
            item.HasStarted = false;
            item.WasQueuedBeforePause = false;
            EnqueueLocked(item);
            _queued.Release();
        }
        RaiseQueueChanged();
        return true;
    }

    public bool Dismiss(Guid workId)
    {
        ThrowIfDisposed();
        DownloadWorkItem item;
        lock (_sync)
        {
            // An item still executing is kept even when cancelled, because its worker still reads
            // it in the finally block.
            if (!_work.TryGetValue(workId, out item!) || !IsTerminal(item.State) || item.IsExecuting)
            {
                return false;
            }
            _work.Remove(workId);
        }
        // Disposal unregisters the external token callback and releases the token sources. It
        // happens after removal, so no worker or callback finds the item.
        item.Dispose();
        RaiseQueueChanged();
        return true;
    }

    public bool ChangePriority(Guid workId, DownloadPriority priority)
    {
        ThrowIfDisposed();
        lock (_sync)
        {
            // Only waiting items can change priority: Queued items, or Paused items that were
            // queued. A running item, paused or not, is refused.
            if (!_work.TryGetValue(workId, out var item) || item.State is not (DownloadQueueState.Queued or DownloadQueueState.Paused) || (item.State == DownloadQueueState.Paused && !item.WasQueuedBeforePause))
            {
                return false;
            }
            item.Priority = priority;
            if (item.State == DownloadQueueState.Queued)
            {
                // PriorityQueue keys are fixed at enqueue, so the queue is rebuilt with the new
                // priority. A queued-paused item keeps the value until Resume enqueues it again.
                RebuildQueueLocked();
            }
        }
        RaiseQueueChanged();
        return true;
    }

    internal DownloadOperation<T> Enqueue<T>(Guid artifactId, string fileName, DownloadRequestOptions requestOptions, Func<DownloadExecutionContext, CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(action);
        // The artifact id must be non-empty and the file name must not be blank, or an
        // ArgumentException is thrown.
        if (artifactId == Guid.Empty || string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("A queue item requires a stable artifact and file identity.");
        }
        requestOptions.Validate();

        // When called from inside an action this manager is running, the nested action runs inline
        // on the outer context instead of waiting for a worker. Waiting could stall if every
        // worker were busy with the outer actions.
        if (Ambient.Value is var active && active is not null && ReferenceEquals(active.Value.Manager, this))
        {
            var nested = action(active.Value.Context, cancellationToken);
            // The empty id marks an untracked operation that Pause, Cancel and the other id-based
            // calls cannot find.
            return new DownloadOperation<T>(Guid.Empty, () => nested);
        }

        var item = new DownloadWorkItem<T>(Guid.NewGuid(), artifactId, fileName, requestOptions.Priority, Interlocked.Increment(ref _sequence), requestOptions, action, cancellationToken, _shutdown.Token);
        lock (_sync)
        {
            // Checked again under the lock because Dispose may have run since the first check.
            // Once disposed, nothing more is added to _work.
            ThrowIfDisposed();
            _work.Add(item.WorkId, item);
            EnqueueLocked(item);
            _queued.Release();
        }

        if (cancellationToken.CanBeCanceled)
        {
            // If the token is already cancelled, Register runs this callback at once on this
            // thread. The lock is not held here, so CancelFromExternalToken can take it.
            var registration = cancellationToken.Register(static state =>
            {
                var (manager, workId) = ((AdvancedDownloadManager Manager, Guid WorkId))state!;
                manager.CancelFromExternalToken(workId);
            }, (this, item.WorkId));
            bool registerRegistration;
            lock (_sync)
            {
                // The item may already be gone, through dismissal or disposal, before the
                // registration exists. In that case the registration is disposed here instead of
                // being stored on an item that will not dispose it.
                registerRegistration = !_disposed && _work.ContainsKey(item.WorkId);
                if (registerRegistration)
                {
                    item.SetExternalCancellationRegistration(registration);
                }
            }
            if (!registerRegistration)
            {
                registration.Dispose();
            }
        }
        RaiseQueueChanged();
        return new DownloadOperation<T>(item.WorkId, () => item.Completion);
    }

    /// <summary>
    /// Returns the Completion task of the first attempt. A later Retry replaces it with a new task
    /// that this Task does not follow.
    /// </summary>
    internal Task<T> ExecuteAsync<T>(Guid artifactId, string fileName, DownloadRequestOptions requestOptions, Func<DownloadExecutionContext, CancellationToken, Task<T>> action, CancellationToken cancellationToken) => Enqueue(artifactId, fileName, requestOptions, action, cancellationToken).Completion;

    private async Task WorkerAsync()
    {
        while (true)
        {
            try
            {
                // Each pass consumes one permit and then waits for the global gate to open.
                // Cancelling _shutdown ends the loop during either wait.
                await _queued.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                await _pauseGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }

            DownloadWorkItem? item = null;
            var changed = false;
            lock (_sync)
            {
                // Discards entries whose item is no longer Queued. Items whose token is already
                // cancelled are finished as Cancelled without running, until the first runnable
                // item is found.
                while (_queue.TryDequeue(out var queued, out _))
                {
                    if (queued.State != DownloadQueueState.Queued)
                    {
                        continue;
                    }
                    if (queued.CancellationToken.IsCancellationRequested)
                    {
                        queued.State = DownloadQueueState.Cancelled;
                        queued.UserMessageKey = "DownloadCancelled";
                        queued.FailureCode = "download_cancelled";
                        queued.CancelAttempt();
                        changed = true;
                        continue;
                    }
                    item = queued;
                    break;
                }
                if (item is not null)
                {
                    item.HasStarted = true;
                    item.IsExecuting = true;
                    // The global pause may have begun after the gate opened, so the state follows
                    // IsPaused rather than always being Running.
                    item.State = IsPaused ? DownloadQueueState.Paused : DownloadQueueState.Running;
                }
            }
            if (item is null)
            {
                if (changed)
                {
                    RaiseQueueChanged();
                }
                continue;
            }
            RaiseQueueChanged();

            // Per-item bytes-per-second limits apply alongside the shared global limiter.
            // Telemetry reports go through UpdateTelemetry for this item.
            var context = new DownloadExecutionContext(_clock, _schedule, _pauseGate, item.ItemPauseGate, _globalLimiter, item.Options.MaximumBytesPerSecond, telemetry => UpdateTelemetry(item, telemetry));
            try
            {
                Ambient.Value = (this, context);
                await item.ExecuteAsync(context).ConfigureAwait(false);
                lock (_sync)
                {
                    // A Cancel during execution keeps its Cancelled state even if the action
                    // returns normally.
                    if (item.State != DownloadQueueState.Cancelled && !item.CancellationToken.IsCancellationRequested)
                    {
                        item.State = DownloadQueueState.Completed;
                        item.UserMessageKey = "DownloadCompleted";
                        item.FailureCode = null;
                    }
                }
            }
            catch (OperationCanceledException) when (item.CancellationToken.IsCancellationRequested)
            {
                lock (_sync)
                {
                    item.State = DownloadQueueState.Cancelled;
                    item.UserMessageKey = _shutdown.IsCancellationRequested ? "DownloadInterrupted" : "DownloadCancelled";
                    item.FailureCode = _shutdown.IsCancellationRequested ? "download_interrupted" : "download_cancelled";
                }
            }
            catch (DownloadEngineException exception)
            {
                lock (_sync)
                {
                    if (item.State != DownloadQueueState.Cancelled && !item.CancellationToken.IsCancellationRequested)
                    {
                        item.State = DownloadQueueState.Failed;
                        item.UserMessageKey = "DownloadFailed";
                        item.FailureCode = ActionableFailureCode(exception);
                    }
                }
            }
            catch (BelneDor.Services.Games.GameLibraryException exception)
            {
                lock (_sync)
                {
                    if (item.State != DownloadQueueState.Cancelled && !item.CancellationToken.IsCancellationRequested)
                    {
                        item.State = DownloadQueueState.Failed;
                        item.UserMessageKey = "DownloadFailed";
                        // The code is kept only when it is 1 to 96 characters of lowercase
                        // letters, digits or underscore. For example, "disk_full" stays, and "Disk
                        // Full" becomes "download_unexpected_failure".
                        item.FailureCode = exception.Code is { Length: >= 1 and <= 96 } code && code.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') ? code : "download_unexpected_failure";
                    }
                }
            }
            catch
            {
                lock (_sync)
                {
                    if (item.State != DownloadQueueState.Cancelled && !item.CancellationToken.IsCancellationRequested)
                    {
                        item.State = DownloadQueueState.Failed;
                        item.UserMessageKey = "DownloadFailed";
                        item.FailureCode = "download_unexpected_failure";
                    }
                }
            }
            finally
            {
                // Clearing Ambient keeps later work on this worker from being treated as nested.
                // The caller's task is completed under the lock, after the state is final, so
                // awaiting code sees the final state.
                Ambient.Value = null;
                lock (_sync)
                {
                    item.IsExecuting = false;
                    item.PublishAttemptCompletion();
                }
                RaiseQueueChanged();
            }
        }
    }

    private bool PauseQueuedLocked(DownloadWorkItem item)
    {
        // The item's state is still Queued at this point, so filtering by WorkId is what removes
        // it. The semaphore permit stays unused.
        RemoveFromQueueLocked(item.WorkId);
        item.WasQueuedBeforePause = true;
        item.State = DownloadQueueState.Paused;
        item.UserMessageKey = "DownloadPaused";
        return true;
    }

    /// <summary>
    /// This is the token callback, run on whatever thread cancels the caller's token. It mirrors
    /// Cancel, but it does nothing once disposed and it does not throw.
    /// </summary>
    private void CancelFromExternalToken(Guid workId)
    {
        DownloadWorkItem? item = null;
        lock (_sync)
        {
            if (_disposed || !_work.TryGetValue(workId, out var work) || IsTerminal(work.State))
            {
                return;
            }
            if (work.State == DownloadQueueState.Queued || work.WasQueuedBeforePause)
            {
                RemoveFromQueueLocked(work.WorkId);
            }
            work.WasQueuedBeforePause = false;
            work.State = DownloadQueueState.Cancelled;
            work.UserMessageKey = "DownloadCancelled";
            work.FailureCode = "download_cancelled";
            item = work;
        }
        if (item is not null)
        {
            item.CancelAttempt();
            RaiseQueueChanged();
        }
    }

    private static bool PauseRunningLocked(DownloadWorkItem item)
    {
        // Returns false when the item gate was already closed, so a second Pause raises no event.
        if (!item.ItemPauseGate.Pause())
        {
            return false;
        }
        item.State = DownloadQueueState.Paused;
        item.UserMessageKey = "DownloadPaused";
        return true;
    }

    private void UpdateTelemetry(DownloadWorkItem item, DownloadTransferTelemetry telemetry)
    {
        lock (_sync)
        {
            // Reports for a dismissed item are dropped.
            if (!_work.ContainsKey(item.WorkId))
            {
                return;
            }
            var now = _clock.UtcNow;
            var stageChanged = item.Telemetry?.Stage != telemetry.Stage;
            item.Telemetry = telemetry;
            // Telemetry is always stored, but the event is raised at most once per second for each
            // item, unless the stage changes or BytesTransferred reaches TotalBytes. Example:
            // reports every 0.2 seconds in the same stage yield one event per second.
            if (!stageChanged && now - item.LastPresentationAt < TimeSpan.FromSeconds(1) && telemetry.BytesTransferred < telemetry.TotalBytes)
            {
                return;
            }
            item.LastPresentationAt = now;
        }
        RaiseQueueChanged();
    }
    /// <summary>
    /// UnorderedItems has no defined order, so this re-sorts by the same rule the queue keys
    /// encode.
    /// </summary>
    private DownloadWorkItem[] QueuedItemsLocked() => _queue.UnorderedItems.Select(item => item.Element).Where(item => item.State == DownloadQueueState.Queued).OrderByDescending(item => item.Priority).ThenBy(item => item.Sequence).ToArray();
    private void EnqueueLocked(DownloadWorkItem item) => _queue.Enqueue(item, (-(int)item.Priority, item.Sequence));

    /// <summary>
    /// PriorityQueue cannot remove a chosen element, so the queue is rebuilt without it. Stale
    /// non-Queued entries are dropped at the same time.
    /// </summary>
    private void RemoveFromQueueLocked(Guid workId)
    {
        var retained = _queue.UnorderedItems
            .Select(item => item.Element)
            .Where(item => item.WorkId != workId && item.State == DownloadQueueState.Queued)
            .ToArray();
        _queue.Clear();
        foreach (var item in retained)
        {
            EnqueueLocked(item);
        }
    }

    private void RebuildQueueLocked()
    {
        var retained = _queue.UnorderedItems
            .Select(item => item.Element)
            .Where(item => item.State == DownloadQueueState.Queued)
            .ToArray();
        _queue.Clear();
        foreach (var item in retained)
        {
            EnqueueLocked(item);
        }
    }

    private void RaiseQueueChanged()
    {
        // Handlers are invoked one by one on the calling thread, outside _sync, so an exception in
        // one handler does not stop the others.
        foreach (var handler in (QueueChanged?.GetInvocationList() ?? []).Cast<EventHandler>())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch
            {
                // User interface observers cannot affect the download lifecycle.
            }
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    private static int SortState(DownloadQueueState state) => state switch { DownloadQueueState.Running => 0, DownloadQueueState.Paused => 1, DownloadQueueState.Queued => 2, DownloadQueueState.Failed => 3, DownloadQueueState.Cancelled => 4, _ => 5 };
    private static bool IsTerminal(DownloadQueueState state) => state is DownloadQueueState.Completed or DownloadQueueState.Failed or DownloadQueueState.Cancelled;

    /// <summary>
    /// Inside an attempt run by any manager, this waits until the current context may run. Outside
    /// one, it completes at once.
    /// </summary>
    internal static Task WaitForCurrentOperationAsync(CancellationToken token)
        => Ambient.Value is { } active
            ? active.Context.WaitUntilRunnableAsync(token)
            : Task.CompletedTask;

    private static string ActionableFailureCode(DownloadEngineException exception)
    {
        var current = exception.Code;
        var inner = exception.InnerException;
        var remainingDepth = 8;
        // Walks up to eight inner exceptions, and the deepest engine or security code wins.
        // Example: engine "a" wrapping an IOException wrapping security "b" yields "b".
        while (inner is not null && remainingDepth-- > 0)
        {
            if (inner is DownloadEngineException engineException)
            {
                current = engineException.Code;
            }
            else if (inner is DownloadSecurityException securityException)
            {
                current = securityException.Code;
            }
            inner = inner.InnerException;
        }
        return current;
    }

    public void Dispose()
    {
        // Blocks the calling thread until the asynchronous shutdown finishes.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        DownloadWorkItem[] workItems;
        lock (_sync)
        {
            // Setting the flag under the lock makes disposal run once and stops Enqueue from
            // adding items afterward.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            workItems = _work.Values.ToArray();
            _queue.Clear();
        }

        try
        {
            // Cancelling _shutdown wakes idle workers and cancels every item's linked attempt
            // token.
            _shutdown.Cancel();
        }
        catch
        {
            // Shutdown cancellation is best effort.
        }
        // Opens the global and per-item gates so that no worker or action stays held by a pause
        // during shutdown. Unfinished items then have their tasks completed as cancelled.
        _pauseGate.Resume();
        foreach (var item in workItems)
        {
            item.ItemPauseGate.Resume();
            if (!IsTerminal(item.State))
            {
                item.CancelForShutdown();
            }
        }

        try
        {
            // Waits for every worker to leave its loop before the items and the shared primitives
            // are disposed.
            await Task.WhenAll(_workers).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        finally
        {
            // _work is read again because workers may have changed items while finishing.
            // Disposing each item unregisters its external token callback.
            lock (_sync)
            {
                workItems = _work.Values.ToArray();
                _work.Clear();
            }
            foreach (var item in workItems)
            {
                item.Dispose();
            }
            _queued.Dispose();
            _shutdown.Dispose();
        }
    }

    /// <summary>
    /// The non-generic base lets the dictionary and the queue hold items of any result type. It
    /// owns the per-attempt cancellation sources and the state shown in snapshots.
    /// </summary>
    private abstract class DownloadWorkItem : IDisposable
    {
        private CancellationTokenSource? _attemptCancellation;
        /// <summary>
        /// Combines the external token, this attempt's token and the shutdown token, so any one of
        /// them cancels the running action.
        /// </summary>
        private CancellationTokenSource? _linkedCancellation;
        private CancellationTokenRegistration _externalCancellationRegistration;

        protected DownloadWorkItem(Guid workId, Guid artifactId, string fileName, DownloadPriority priority, long sequence, DownloadRequestOptions options, CancellationToken externalCancellation, CancellationToken shutdown)
        {
            WorkId = workId;
            ArtifactId = artifactId;
            FileName = fileName;
            Priority = priority;
            Sequence = sequence;
            Options = options;
            ExternalCancellation = externalCancellation;
            CreateAttempt(shutdown);
        }

        public AsyncDownloadPauseGate ItemPauseGate { get; } = new();
        public Guid WorkId { get; }
        public Guid ArtifactId { get; }
        public string FileName { get; }
        public DownloadPriority Priority { get; set; }
        public long Sequence { get; set; }
        public DownloadRequestOptions Options { get; }
        public CancellationToken ExternalCancellation { get; }
        /// <summary>
        /// With no linked source, after disposal, this returns an already-cancelled token, so any
        /// check treats the item as cancelled.
        /// </summary>
        public CancellationToken CancellationToken => _linkedCancellation?.Token ?? new CancellationToken(true);
        public DownloadQueueState State { get; set; }
        public DownloadTransferTelemetry? Telemetry { get; set; }
        public DateTimeOffset LastPresentationAt { get; set; }
        public string? UserMessageKey { get; set; }
        public string? FailureCode { get; set; }
        public bool HasStarted { get; set; }
        public bool IsExecuting { get; set; }
        public bool WasQueuedBeforePause { get; set; }
        /// <summary>
        /// An item can be retried only after it failed or was cancelled and its worker has
        /// finished, and never after its caller's own token was cancelled.
        /// </summary>
        public bool CanRetry => State is DownloadQueueState.Failed or DownloadQueueState.Cancelled && !IsExecuting && !ExternalCancellation.IsCancellationRequested;

        public abstract Task ExecuteAsync(DownloadExecutionContext context);
        public abstract void PublishAttemptCompletion();
        protected abstract void ResetCompletion();
        protected abstract void CancelCompletion(CancellationToken cancellationToken);

        public void CancelAttempt()
        {
            try
            {
                // Errors from Cancel, such as one thrown by a registered callback, are ignored so
                // the caller's task is still completed as cancelled.
                _attemptCancellation?.Cancel();
            }
            catch
            {
            }
            CancelCompletion(CancellationToken);
        }

        public void CancelForShutdown() => CancelAttempt();

        public void SetExternalCancellationRegistration(CancellationTokenRegistration registration) => _externalCancellationRegistration = registration;

        public void ResetForRetry(CancellationToken shutdown)
        {
            DisposeAttempt();
            ItemPauseGate.Resume();
            ResetCompletion();
            CreateAttempt(shutdown);
        }

        public DownloadQueueSnapshot Snapshot(int queuePosition) => new(WorkId, ArtifactId, FileName, Priority, State, queuePosition, Telemetry, UserMessageKey, FailureCode, CanRetry);

        private void CreateAttempt(CancellationToken shutdown)
        {
            _attemptCancellation = new CancellationTokenSource();
            _linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(ExternalCancellation, _attemptCancellation.Token, shutdown);
        }

        private void DisposeAttempt()
        {
            _linkedCancellation?.Dispose();
            _linkedCancellation = null;
            _attemptCancellation?.Dispose();
            _attemptCancellation = null;
        }

        public void Dispose()
        {
            _externalCancellationRegistration.Dispose();
            DisposeAttempt();
        }
    }

    /// <summary>
    /// Holds the action and its typed result. The result is published to a TaskCompletionSource
    /// only after the worker has recorded the final state.
    /// </summary>
    private sealed class DownloadWorkItem<T> : AdvancedDownloadManager.DownloadWorkItem
    {
        private readonly Func<DownloadExecutionContext, CancellationToken, Task<T>> _action;
        /// <summary>
        /// A retry replaces this source. RunContinuationsAsynchronously keeps awaiting code from
        /// running inline while the worker holds _sync.
        /// </summary>
        private TaskCompletionSource<T> _completion = NewCompletion();
        private Action? _publishCompletion;
        public DownloadWorkItem(Guid workId, Guid artifactId, string fileName, DownloadPriority priority, long sequence, DownloadRequestOptions options, Func<DownloadExecutionContext, CancellationToken, Task<T>> action, CancellationToken externalCancellation, CancellationToken shutdown) : base(workId, artifactId, fileName, priority, sequence, options, externalCancellation, shutdown) => _action = action;
        public Task<T> Completion => _completion.Task;
        public override async Task ExecuteAsync(DownloadExecutionContext context)
        {
            // The source is captured so that a later retry swapping _completion cannot redirect
            // this attempt's outcome.
            var completion = _completion;
            try
            {
                await context.WaitUntilRunnableAsync(CancellationToken).ConfigureAwait(false);
                var result = await _action(context, CancellationToken).ConfigureAwait(false);
                // A result that arrives after cancellation is reported as cancellation, not
                // success.
                CancellationToken.ThrowIfCancellationRequested();
                // The outcome is only recorded here. PublishAttemptCompletion applies it later,
                // from the worker's finally block.
                _publishCompletion = () => completion.TrySetResult(result);
            }
            catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
            {
                var cancelled = CancellationToken;
                _publishCompletion = () => completion.TrySetCanceled(cancelled);
                throw;
            }
            catch (Exception exception)
            {
                _publishCompletion = () => completion.TrySetException(exception);
                throw;
            }
        }
        public override void PublishAttemptCompletion()
        {
            // Clearing the field first means each recorded outcome is applied at most once.
            var publish = _publishCompletion;
            _publishCompletion = null;
            publish?.Invoke();
        }
        protected override void ResetCompletion()
        {
            _publishCompletion = null;
            _completion = NewCompletion();
        }

        /// <summary>
        /// The finished-task check in TrySetCanceled makes this harmless when the task already
        /// completed.
        /// </summary>
        protected override void CancelCompletion(CancellationToken cancellationToken) => _completion.TrySetCanceled(cancellationToken);
        private static TaskCompletionSource<T> NewCompletion() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
