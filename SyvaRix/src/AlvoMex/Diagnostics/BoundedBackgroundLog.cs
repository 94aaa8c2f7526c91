/*
 * Write builds the line, stamped with local time at the call when enabled, and adds it to the
 * queue under _gate. The first writer that finds no drain running sets _draining and queues one
 * thread-pool drain. Drain empties the whole queue into one batch under the lock, writes it
 * outside the lock, and repeats until it finds the queue empty.
 */
using System.Globalization;
using System.Text;

namespace AlvoMex.Diagnostics;

// 有界后台日志：调用方只入队，不等磁盘；队列满时丢弃最旧的行。写出失败不会抛回调用方。
internal sealed class BoundedBackgroundLog
{
    private readonly Action<string> _writeBatch;
    private readonly bool _timestampLines;
    private readonly int _capacity;
    private readonly Queue<string> _pending = new();
    private readonly object _gate = new();
    private bool _draining;

    public BoundedBackgroundLog(Action<string> writeBatch, bool timestampLines, int capacity)
    {
        _writeBatch = writeBatch ?? throw new ArgumentNullException(nameof(writeBatch));
        _timestampLines = timestampLines;
        _capacity = Math.Max(1, capacity);
    }

    public void Write(string message)
    {
        var line = _timestampLines
            ? $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {message}{Environment.NewLine}"
            : message + Environment.NewLine;
        lock (_gate)
        {
            // With capacity 3 and three lines pending, the oldest is removed before the new one is
            // added, so the count stays 3; a capacity below 1 was raised to 1.
            while (_pending.Count >= _capacity)
            {
                _pending.Dequeue();
            }

            _pending.Enqueue(line);
            if (_draining)
            {
                return;
            }

            _draining = true;
        }

        ThreadPool.QueueUserWorkItem(_ => Drain());
    }

    private void Drain()
    {
        while (true)
        {
            var batch = new StringBuilder();
            lock (_gate)
            {
                // The flag is cleared in the same lock as the empty check, so a line queued after
                // this point starts a new drain instead of waiting unwritten.
                if (_pending.Count == 0)
                {
                    _draining = false;
                    return;
                }

                while (_pending.Count > 0)
                {
                    batch.Append(_pending.Dequeue());
                }
            }

            try
            {
                _writeBatch(batch.ToString());
            }
            catch
            {
                // 日志写出失败不影响会话。
            }
        }
    }
}
