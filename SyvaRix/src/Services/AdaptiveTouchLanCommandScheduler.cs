/*
 * Runs LAN touch commands one at a time on a single background worker that reads a bounded
 * channel. Ordered commands and flush markers each travel as their own channel item and complete
 * the caller's task. Continuous updates live in a pending map keyed by command name, with at most
 * one signal per name in the channel, so later updates replace or add to the pending value until
 * the worker takes it. Relative deltas are split into bounded chunks, and update failures are
 * absorbed so that only ordered callers see errors.
 */
using System.Threading.Channels;

namespace SyvaRix.Services;

internal sealed class AdaptiveTouchLanCommandScheduler : IAsyncDisposable
{
    private const int DispatchCapacity = 64;
    /// <summary>
    /// Residue below which the chunking loop stops, so floating-point leftovers from repeated
    /// subtraction do not cause an extra near-zero execution.
    /// </summary>
    private const double DeltaEpsilon = 0.0000001;

    /// <summary>
    /// Value and Value2 of these commands are deltas: EnqueueUpdate sums them instead of replacing
    /// them, and ExecuteUpdateAsync splits them using RelativeLimits.
    /// </summary>
    private static readonly HashSet<string> RelativeDeltaCommands = new(StringComparer.Ordinal)
    {
        "inputPointerMove",
        "ringBy",
        "zoomBy"
    };

    private readonly Channel<DispatchItem> _dispatch;
    private readonly Func<AdaptiveTouchLanCommand, Task<string>> _executeAsync;
    private readonly Func<AdaptiveTouchLanCommand, string, Task>? _updateCompletedAsync;
    private readonly Task _worker;
    private readonly object _sync = new();
    /// <summary>
    /// Newest update per command name that has not run yet; the worker removes the entry when it
    /// reaches that name's signal.
    /// </summary>
    private readonly Dictionary<string, AdaptiveTouchLanCommand> _pendingUpdates = new(StringComparer.Ordinal);
    /// <summary>
    /// Names that currently have an UpdateDispatchItem in the channel, which keeps it to one signal
    /// per name.
    /// </summary>
    private readonly HashSet<string> _queuedUpdateKeys = new(StringComparer.Ordinal);
    private bool _accepting = true;
    /// <summary>
    /// Highest number of distinct pending names seen so far.
    /// </summary>
    private int _maximumObservedPendingUpdates;

    public AdaptiveTouchLanCommandScheduler(
        Func<AdaptiveTouchLanCommand, Task<string>> executeAsync,
        Func<AdaptiveTouchLanCommand, string, Task>? updateCompletedAsync = null)
    {
        _executeAsync = executeAsync;
        _updateCompletedAsync = updateCompletedAsync;
        // Only RunAsync reads, so there is a single reader. Ordered and flush writers wait while
        // 64 items are queued, but EnqueueUpdate uses TryWrite and cannot wait.
        _dispatch = Channel.CreateBounded<DispatchItem>(new BoundedChannelOptions(DispatchCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        _worker = RunAsync();
    }

    internal int PendingUpdateCount
    {
        get
        {
            lock (_sync)
            {
                return _pendingUpdates.Count;
            }
        }
    }

    internal int MaximumObservedPendingUpdates
    {
        get
        {
            lock (_sync)
            {
                return _maximumObservedPendingUpdates;
            }
        }
    }

    internal static bool IsCoalescibleUpdateCommand(string command)
    {
        return AdaptiveTouchKeyboardService.IsContinuousUpdateCommand(command)
            || RelativeDeltaCommands.Contains(command)
            || string.Equals(command, "zoomBy", StringComparison.Ordinal);
    }

    public void EnqueueUpdate(AdaptiveTouchLanCommand command)
    {
        if (!IsCoalescibleUpdateCommand(command.Command))
        {
            throw new ArgumentException("Command is not a coalescible update.", nameof(command));
        }

        lock (_sync)
        {
            if (!_accepting)
            {
                return;
            }

            // Example: a pending ringBy with Value 3 plus a new ringBy with Value 5 becomes one
            // ringBy with Value 8 and the newest command's other properties. An absolute update
            // simply replaces the older one.
            if (_pendingUpdates.TryGetValue(command.Command, out var existing)
                && RelativeDeltaCommands.Contains(command.Command))
            {
                _pendingUpdates[command.Command] = command with
                {
                    Value = existing.Value + command.Value,
                    Value2 = existing.Value2 + command.Value2
                };
            }
            else
            {
                _pendingUpdates[command.Command] = command;
            }

            _maximumObservedPendingUpdates = Math.Max(_maximumObservedPendingUpdates, _pendingUpdates.Count);
            // A signal is written only for the first enqueue of a name since the worker last took
            // it. Later enqueues change only the map, so the update runs at that signal's channel
            // position with the newest value. If the full channel rejects the write, the update is
            // dropped and the call throws.
            if (_queuedUpdateKeys.Add(command.Command) && !_dispatch.Writer.TryWrite(new UpdateDispatchItem(command.Command)))
            {
                _queuedUpdateKeys.Remove(command.Command);
                _pendingUpdates.Remove(command.Command);
                throw new InvalidOperationException("Adaptive touch update dispatcher capacity invariant was exceeded.");
            }
        }
    }

    public async Task<string> ExecuteOrderedAsync(
        AdaptiveTouchLanCommand command,
        CancellationToken cancellationToken = default)
    {
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            if (!_accepting)
            {
                throw new ObjectDisposedException(nameof(AdaptiveTouchLanCommandScheduler));
            }
        }

        // The acceptance check is not held across this await, so a disposal in between surfaces as
        // the channel's closed-writer exception. Cancelling abandons only the wait; once written,
        // the command still runs in order.
        await _dispatch.Writer.WriteAsync(new OrderedDispatchItem(command, completion), cancellationToken)
            .ConfigureAwait(false);
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits until previously eligible continuous updates have reached the downstream service.
    /// This is stronger than <see cref="PendingUpdateCount"/> == 0: the item already selected by the worker
    /// has left the pending map but may still be the transport request currently being observed.
    /// </summary>
    internal async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        var completion = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            if (!_accepting)
            {
                throw new ObjectDisposedException(nameof(AdaptiveTouchLanCommandScheduler));
            }
        }

        // The worker handles items one at a time, so when it reaches this marker, every item
        // written earlier has finished, including an update that was already executing.
        await _dispatch.Writer
            .WriteAsync(new FlushDispatchItem(completion), cancellationToken)
            .ConfigureAwait(false);
        await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        Exception? fatal = null;
        try
        {
            await foreach (var item in _dispatch.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                if (item is UpdateDispatchItem updateSignal)
                {
                    AdaptiveTouchLanCommand? command;
                    lock (_sync)
                    {
                        // The queued flag is cleared before the value is taken, so an
                        // EnqueueUpdate that arrives during execution writes a fresh signal. A
                        // missing entry means disposal cleared the map, and the signal is skipped.
                        _queuedUpdateKeys.Remove(updateSignal.Command);
                        command = _pendingUpdates.Remove(updateSignal.Command, out var pending)
                            ? pending
                            : null;
                    }
                    if (command is null)
                    {
                        continue;
                    }

                    await ExecuteUpdateAsync(command).ConfigureAwait(false);
                    continue;
                }

                if (item is OrderedDispatchItem ordered)
                {
                    try
                    {
                        // Exceptions go to this caller's task and do not stop the worker.
                        var result = await _executeAsync(ordered.Command).ConfigureAwait(false);
                        ordered.Completion.TrySetResult(result);
                    }
                    catch (Exception ex)
                    {
                        ordered.Completion.TrySetException(ex);
                    }
                    continue;
                }

                if (item is FlushDispatchItem flush)
                {
                    flush.Completion.TrySetResult(string.Empty);
                }
            }
        }
        catch (Exception ex)
        {
            // Handlers catch their own errors, so a fault that reaches here ends the worker for
            // good.
            fatal = ex;
            throw;
        }
        finally
        {
            lock (_sync)
            {
                // However the loop ends, later enqueues are ignored and ordered or flush calls
                // throw ObjectDisposedException.
                _accepting = false;
                _pendingUpdates.Clear();
                _queuedUpdateKeys.Clear();
            }

            _dispatch.Writer.TryComplete(fatal);
            if (fatal is not null)
            {
                var failure = new InvalidOperationException(
                    "Adaptive touch command dispatcher stopped unexpectedly.",
                    fatal);
                // Items still in the channel will never be read after a fault, so their callers
                // are failed instead of left waiting.
                while (_dispatch.Reader.TryRead(out var item))
                {
                    FailDispatchItem(item, failure);
                }
            }
        }
    }

    /// <summary>
    /// Absolute updates run once. Relative deltas are capped, then sent in chunks no larger than
    /// the per-call limit. Example: inputPointerMove with Value 400 and Value2 -50 runs as (160,
    /// -50), then (160, 0), then (80, 0). An axis with limit 0, such as Value2 of ringBy, is always
    /// sent as 0. A delta that is zero on both axes runs nothing.
    /// </summary>
    private async Task ExecuteUpdateAsync(AdaptiveTouchLanCommand command)
    {
        if (!RelativeDeltaCommands.Contains(command.Command))
        {
            var message = await ExecuteUpdateCoreAsync(command).ConfigureAwait(false);
            await NotifyUpdateCompletedAsync(command, message).ConfigureAwait(false);
            return;
        }

        var (limit, limit2) = RelativeLimits(command.Command);
        var remainingValue = BoundedDelta(command.Value, limit);
        var remainingValue2 = BoundedDelta(command.Value2, limit2);
        while (Math.Abs(remainingValue) > DeltaEpsilon || Math.Abs(remainingValue2) > DeltaEpsilon)
        {
            var valueChunk = limit > 0 ? Math.Clamp(remainingValue, -limit, limit) : 0;
            var value2Chunk = limit2 > 0 ? Math.Clamp(remainingValue2, -limit2, limit2) : 0;
            remainingValue -= valueChunk;
            remainingValue2 -= value2Chunk;
            var chunk = command with { Value = valueChunk, Value2 = value2Chunk };
            var message = await ExecuteUpdateCoreAsync(chunk).ConfigureAwait(false);
            // The callback receives each chunk, not the merged command, so it gets one
            // notification per execution.
            await NotifyUpdateCompletedAsync(chunk, message).ConfigureAwait(false);
        }
    }

    private async Task<string> ExecuteUpdateCoreAsync(AdaptiveTouchLanCommand command)
    {
        try
        {
            return await _executeAsync(command).ConfigureAwait(false);
        }
        // 实时更新是脏数据合并队列：PowerPoint 偶发忙碌不能杀死 worker，也不能与普通调度生命周期绑定。
        catch
        {
            // This message goes to the update callback in place of a result, and the exception is
            // discarded.
            return "PowerPoint 正忙，请稍后重试";
        }
    }

    private async Task NotifyUpdateCompletedAsync(AdaptiveTouchLanCommand command, string message)
    {
        if (_updateCompletedAsync is null)
        {
            return;
        }

        try
        {
            await _updateCompletedAsync(command, message).ConfigureAwait(false);
        }
        catch
        {
            // 回调只用于会话内的异步确认，绝不能回滚或重排已经接受的实时更新。
        }
    }

    /// <summary>
    /// Update signals have no waiting caller, so only ordered and flush items are failed.
    /// </summary>
    private static void FailDispatchItem(DispatchItem item, Exception exception)
    {
        if (item is OrderedDispatchItem ordered)
        {
            ordered.Completion.TrySetException(exception);
            return;
        }
        if (item is FlushDispatchItem flush)
        {
            flush.Completion.TrySetException(exception);
        }
    }

    private static double BoundedDelta(double value, double limit)
    {
        if (limit <= 0 || !double.IsFinite(value))
        {
            return 0;
        }

        // Example: inputPointerMove with limit 160 is capped at 10240, which is 64 full chunks. A
        // non-finite sum becomes 0 and is dropped.
        var maximum = limit * DispatchCapacity;
        return Math.Clamp(value, -maximum, maximum);
    }

    /// <summary>
    /// Largest delta sent per execution for Value and Value2; 0 means that axis is always sent as
    /// 0.
    /// </summary>
    private static (double Limit, double Limit2) RelativeLimits(string command)
    {
        return command switch
        {
            "inputPointerMove" => (160, 160),
            "ringBy" => (12, 0),
            "zoomBy" => (3, 0),
            _ => (0, 0)
        };
    }

    public async ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            // A second call, or a call made after the worker has already stopped, returns without
            // waiting.
            if (!_accepting)
            {
                return;
            }
            // With the map cleared, signals still in the channel find nothing and are skipped,
            // while ordered and flush items already written still run before the worker ends.
            _accepting = false;
            _pendingUpdates.Clear();
        }

        _dispatch.Writer.TryComplete();
        try
        {
            // Worker faults are swallowed here because RunAsync has already failed the callers
            // that were waiting.
            await _worker.ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private abstract record DispatchItem;

    private sealed record UpdateDispatchItem(string Command) : DispatchItem;

    private sealed record OrderedDispatchItem(
        AdaptiveTouchLanCommand Command,
        TaskCompletionSource<string> Completion) : DispatchItem;

    private sealed record FlushDispatchItem(TaskCompletionSource<string> Completion) : DispatchItem;
}
