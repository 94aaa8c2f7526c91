/*
 * Serializes install, update and uninstall work for one user across processes with two named
 * global mutexes keyed by the user's SID, or by the user name on Unix: a transaction mutex held
 * for the whole operation and a short handoff gate. Acquire enters the gate, tries the transaction
 * without waiting, then leaves the gate, retrying until the timeout. A main process that holds the
 * transaction can reserve the gate and release the transaction to a cleanup process blocked in
 * AcquireCleanupHandoff. If that handoff fails, it takes the transaction back with
 * ReacquireAfterFailedHandoff. Dispose releases whatever is still owned and closes the handles.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;

/// <summary>
/// 跨独立进程序列化同一用户的安装、更新和卸载事务，并协调卸载清理程序的原子移交。
/// </summary>
internal sealed class AlvoMexInstallationTransaction : IDisposable
{
    /// <summary>
    /// Every public entry point rejects a timeout that is zero, negative or longer than
    /// int.MaxValue milliseconds.
    /// </summary>
    internal static readonly TimeSpan DefaultWaitTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The Global prefix puts both names in the machine-wide kernel namespace, so processes in
    /// different sessions of the same user share one mutex.
    /// </summary>
    private const string TransactionNamePrefix = @"Global\AlvoMex.InstallationTransaction.";
    private const string HandoffGateNamePrefix = @"Global\AlvoMex.InstallationHandoffGate.";
    private readonly Mutex transactionMutex;
    private readonly Mutex handoffGate;
    /// <summary>
    /// True while this object's thread holds transactionMutex. It is cleared by a handoff, set
    /// again by a reacquire, and checked by Dispose before releasing.
    /// </summary>
    private bool ownsTransaction;
    private bool disposed;

    /// <summary>
    /// Set when Acquire obtained the transaction through AbandonedMutexException, meaning a
    /// previous owner exited without releasing it.
    /// </summary>
    internal bool RecoveredAbandonedOwner { get; private set; }

    private AlvoMexInstallationTransaction(
        Mutex transactionMutex,
        Mutex handoffGate,
        bool ownsTransaction,
        bool recoveredAbandonedOwner)
    {
        this.transactionMutex = transactionMutex;
        this.handoffGate = handoffGate;
        this.ownsTransaction = ownsTransaction;
        RecoveredAbandonedOwner = recoveredAbandonedOwner;
    }

    internal static AlvoMexInstallationTransaction Acquire(TimeSpan timeout)
    {
        ValidateTimeout(timeout);
        string suffix = GetCurrentUserLockSuffix();
        Mutex transactionMutex = null;
        Mutex handoffGate = null;
        try
        {
            // With initiallyOwned false, this opens or creates the named mutex without taking
            // ownership.
            transactionMutex = new Mutex(false, TransactionNamePrefix + suffix);
            handoffGate = new Mutex(false, HandoffGateNamePrefix + suffix);
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (true)
            {
                TimeSpan remaining = GetRemaining(timeout, stopwatch.Elapsed);
                if (remaining <= TimeSpan.Zero)
                {
                    throw BuildBusyException();
                }

                bool gateEntered = false;
                try
                {
                    // Each gate wait is capped at 250 ms so the deadline is rechecked. For
                    // example, with 100 ms remaining the wait is 100 ms.
                    gateEntered = WaitAllowAbandoned(
                        handoffGate,
                        remaining < TimeSpan.FromMilliseconds(250) ? remaining : TimeSpan.FromMilliseconds(250));
                    if (!gateEntered)
                    {
                        continue;
                    }

                    bool acquired = false;
                    bool recoveredAbandoned = false;
                    try
                    {
                        // Waiting zero here matters: blocking on the transaction while holding the
                        // gate would stop its owner from ever reserving the gate for a handoff.
                        acquired = transactionMutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still owned by this thread after the exception, so
                        // it counts as acquired and is flagged.
                        acquired = true;
                        recoveredAbandoned = true;
                    }

                    if (acquired)
                    {
                        AlvoMexInstallationTransaction result =
                            new AlvoMexInstallationTransaction(transactionMutex, handoffGate, true, recoveredAbandoned);
                        handoffGate.ReleaseMutex();
                        gateEntered = false;
                        // Nulling the locals keeps the outer finally from disposing handles that
                        // now belong to the result.
                        transactionMutex = null;
                        handoffGate = null;
                        return result;
                    }
                }
                finally
                {
                    if (gateEntered)
                    {
                        handoffGate.ReleaseMutex();
                    }
                }

                // The inner finally has already released the gate, so the current owner can enter
                // it during this pause.
                Thread.Sleep(50);
            }
        }
        finally
        {
            // Handles are disposed here only on timeout or exception.
            if (handoffGate != null)
            {
                handoffGate.Dispose();
            }
            if (transactionMutex != null)
            {
                transactionMutex.Dispose();
            }
        }
    }

    /// <summary>
    /// Called by the cleanup process, which waits directly on the transaction without the gate. Its
    /// result has no gate, so it cannot reserve a further handoff.
    /// </summary>
    internal static AlvoMexInstallationTransaction AcquireCleanupHandoff(TimeSpan timeout)
    {
        ValidateTimeout(timeout);
        Mutex transactionMutex = null;
        try
        {
            transactionMutex = new Mutex(false, TransactionNamePrefix + GetCurrentUserLockSuffix());
            try
            {
                if (!transactionMutex.WaitOne(timeout))
                {
                    throw new TimeoutException("主卸载程序未能在限定时间内移交安装事务，未删除任何产品状态。");
                }
            }
            catch (AbandonedMutexException exception)
            {
                // 不接纳已经遗弃的互斥体。
                try { transactionMutex.ReleaseMutex(); } catch { }
                // Unlike Acquire, an abandoned transaction is refused, and ownership is returned
                // before throwing.
                throw new InvalidOperationException("主卸载程序在事务移交前异常终止，已拒绝删除产品文件和注册信息。", exception);
            }

            AlvoMexInstallationTransaction result =
                new AlvoMexInstallationTransaction(transactionMutex, null, true, false);
            transactionMutex = null;
            return result;
        }
        finally
        {
            if (transactionMutex != null)
            {
                transactionMutex.Dispose();
            }
        }
    }

    /// <summary>
    /// 进入短暂的互斥移交门。持有返回值期间不能从门内获取安装事务，从而避免 A→B 与
    /// B→A 的潜在死锁；调用方必须在完成交接判定后立即释放该门。
    /// </summary>
    internal HandoffReservation ReserveCleanupHandoff(TimeSpan timeout)
    {
        ThrowIfDisposed();
        // Only an instance created by Acquire has a gate.
        if (!ownsTransaction || handoffGate == null)
        {
            throw new InvalidOperationException("当前进程没有可移交的安装事务。");
        }
        ValidateTimeout(timeout);
        if (!WaitAllowAbandoned(handoffGate, timeout))
        {
            throw BuildBusyException();
        }
        // While the reservation is held, Acquire callers cannot take the transaction, so a
        // released transaction can only go to a process waiting directly on it.
        return new HandoffReservation(handoffGate);
    }

    /// <summary>
    /// Mutex ownership is tied to a thread, so this must run on the thread that acquired the
    /// transaction.
    /// </summary>
    internal void ReleaseForCleanupHandoff()
    {
        ThrowIfDisposed();
        if (!ownsTransaction)
        {
            throw new InvalidOperationException("安装事务已经被移交或释放。");
        }
        transactionMutex.ReleaseMutex();
        ownsTransaction = false;
    }

    internal void ReacquireAfterFailedHandoff(TimeSpan timeout)
    {
        ThrowIfDisposed();
        if (ownsTransaction)
        {
            throw new InvalidOperationException("安装事务仍由当前进程持有，不能重复获取。");
        }
        ValidateTimeout(timeout);
        try
        {
            // Unlike AcquireCleanupHandoff, this accepts an abandoned mutex as owned.
            if (!transactionMutex.WaitOne(timeout))
            {
                throw new TimeoutException("卸载清理程序未释放安装事务；为避免并发破坏，当前操作已停止。");
            }
        }
        catch (AbandonedMutexException)
        {
            // 收到遗弃通知时，当前线程已取得安装事务。
        }
        ownsTransaction = true;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Setting the flag first makes a repeated Dispose return immediately.
        disposed = true;
        if (ownsTransaction)
        {
            ownsTransaction = false;
            transactionMutex.ReleaseMutex();
        }
        if (handoffGate != null)
        {
            handoffGate.Dispose();
        }
        // transactionMutex is never null once constructed, so it needs no null check.
        transactionMutex.Dispose();
    }

    private static bool WaitAllowAbandoned(Mutex mutex, TimeSpan timeout)
    {
        try
        {
            return mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // 遗弃的互斥体同样视为已由当前线程取得。
            return true;
        }
    }

    private static string GetCurrentUserLockSuffix()
    {
        // Mono does not implement WindowsIdentity.User; there the user name stands for the SID.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            return Environment.UserName;
        }
        // Every other platform uses the SID string, so two accounts never share a lock name.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            if (identity == null || identity.User == null || string.IsNullOrWhiteSpace(identity.User.Value))
            {
                throw new InvalidOperationException("无法确定当前 Windows 用户，不能安全启动安装事务。");
            }
            return identity.User.Value;
        }
    }

    private static TimeSpan GetRemaining(TimeSpan timeout, TimeSpan elapsed)
    {
        TimeSpan remaining = timeout - elapsed;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private static void ValidateTimeout(TimeSpan timeout)
    {
        // WaitOne(TimeSpan) cannot take more than int.MaxValue milliseconds, so such a timeout is
        // rejected here before any wait.
        if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("timeout");
        }
    }

    private static Exception BuildBusyException()
    {
        return new TimeoutException("另一个演示云帆安装、更新或卸载事务正在进行。请等待其完成后重试。");
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    /// <summary>短暂持有，用于交接安装事务的跨进程独占门。</summary>
    internal sealed class HandoffReservation : IDisposable
    {
        private Mutex gate;

        internal HandoffReservation(Mutex gate)
        {
            this.gate = gate;
        }

        public void Dispose()
        {
            // Exchange makes a repeated Dispose release the gate at most once.
            Mutex value = Interlocked.Exchange(ref gate, null);
            if (value != null)
            {
                value.ReleaseMutex();
            }
        }
    }
}
