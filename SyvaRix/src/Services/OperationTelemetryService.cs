/*
 * Record validates an event, writes it to the session log, queues it and arms a one-shot timer.
 * The timer callback starts FlushAsync, which takes up to 12 events per attempt under a 4-second
 * timeout. A failed batch is queued again and retried after two minutes, and a successful one
 * triggers another pass after one second while events remain. _sync guards the queue and
 * _disposed, and _uploading lets only one flush run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyvaRix.Models;
using SyvaRix.Session;
using Timer = System.Threading.Timer;

namespace SyvaRix.Services;

/// <summary>
/// Buffers diagnostic events for one process and uploads them off the enhancement path.
/// Timeout, queue pressure and upload failure do not affect the running enhancement.
/// </summary>
internal sealed class OperationTelemetryService : IDisposable
{
    /// <summary>
    /// Once 64 events are waiting, each new one drops the event at the front of the queue.
    /// </summary>
    private const int QueueCapacity = 64;
    private const int UploadBatchSize = 12;
    private readonly object _sync = new();
    private readonly Queue<OperationDiagnosticEvent> _pending = new();
    private readonly Func<IReadOnlyList<OperationDiagnosticEvent>, CancellationToken, Task<bool>> _upload;
    /// <summary>
    /// The timer is created disarmed. Each Schedule replaces its due time, so a normal event
    /// recorded after a failure pushes the flush from 1 s back to 5 s.
    /// </summary>
    private readonly Timer _timer;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, outside the lock.
    /// </summary>
    private int _uploading;
    private bool _disposed;

    public OperationTelemetryService(
        Func<IReadOnlyList<OperationDiagnosticEvent>, CancellationToken, Task<bool>> upload)
    {
        _upload = upload ?? throw new ArgumentNullException(nameof(upload));
        _timer = new Timer(FlushTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Record(OperationDiagnosticEvent? operation)
    {
        if (operation is null)
        {
            return;
        }

        // Normalization runs before the check, and events that still lack an operation or outcome
        // are neither logged nor queued.
        operation.Normalize();
        if (string.IsNullOrWhiteSpace(operation.Operation) ||
            string.IsNullOrWhiteSpace(operation.Outcome))
        {
            return;
        }

        SessionDiagnostics.Write(
            $"operationDiagnostic operation={operation.Operation} outcome={operation.Outcome} " +
            $"code={operation.FailureCode} durationMs={operation.DurationMs} selected={operation.SelectedObjects} " +
            $"updated={operation.UpdatedObjects} created={operation.CreatedObjects} failed={operation.FailedObjects} " +
            $"hostVersion={operation.HostVersion} bridge={operation.BridgeMode}");

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            if (_pending.Count >= QueueCapacity)
            {
                _pending.Dequeue();
            }

            _pending.Enqueue(operation);
        }

        // The match is exact and case-sensitive, so only "failure" and "partial" get the shorter
        // delay.
        var urgent = operation.Outcome is "failure" or "partial";
        Schedule(urgent ? 1000 : 5000);
    }

    private void Schedule(int dueTimeMs)
    {
        try
        {
            // A timer disposed by Dispose throws here, and that race is ignored.
            _timer.Change(Math.Max(0, dueTimeMs), Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void FlushTimerCallback(object? _)
    {
        // The task is discarded; FlushAsync catches upload exceptions itself.
        _ = FlushAsync();
    }

    private async Task FlushAsync()
    {
        // If a flush is already running, this tick returns without rescheduling; the running flush
        // reschedules at its end if events remain.
        if (Interlocked.CompareExchange(ref _uploading, 1, 0) != 0)
        {
            return;
        }

        List<OperationDiagnosticEvent> batch;
        lock (_sync)
        {
            if (_disposed || _pending.Count == 0)
            {
                Interlocked.Exchange(ref _uploading, 0);
                return;
            }

            // The batch is taken under the lock and the lock is released before awaiting, so
            // Record can keep queuing during the upload.
            batch = new List<OperationDiagnosticEvent>(Math.Min(UploadBatchSize, _pending.Count));
            while (batch.Count < UploadBatchSize && _pending.Count > 0)
            {
                batch.Add(_pending.Dequeue());
            }
        }

        var uploaded = false;
        try
        {
            // The token is cancelled after four seconds. A false result, a cancellation or any
            // exception all count as a failed upload.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            uploaded = await _upload(batch, cancellation.Token).ConfigureAwait(false);
        }
        catch
        {
            uploaded = false;
        }
        finally
        {
            if (!uploaded)
            {
                // Keep only the newest bounded evidence.
                lock (_sync)
                {
                    if (!_disposed)
                    {
                        // The failed events go to the back, behind any recorded during the upload,
                        // and when the queue is full each insert drops the event at the front.
                        foreach (var operation in batch)
                        {
                            if (_pending.Count >= QueueCapacity)
                            {
                                _pending.Dequeue();
                            }

                            _pending.Enqueue(operation);
                        }
                    }
                }
            }

            // The flag is cleared before the reschedule check, so the next timer tick can start a
            // new flush.
            Interlocked.Exchange(ref _uploading, 0);
        }

        lock (_sync)
        {
            if (!_disposed && _pending.Count > 0)
            {
                // A failed upload is retried later, not in a tight background loop.
                Schedule(uploaded ? 1000 : 120_000);
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // After this flag is set, no event is queued or put back. Pending events are dropped
            // without upload, and an upload still running finishes without its result being kept.
            _disposed = true;
        }

        _timer.Dispose();
    }
}
