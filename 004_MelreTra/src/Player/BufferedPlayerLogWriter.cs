/*
 * Separates log producers from a TextWriter by putting lines in a fixed ring buffer that a
 * background consumer thread drains, writes and flushes in batches. Producers block while the ring
 * is full or its queued characters would go over the budget. A flushing call waits until the
 * consumer's flushed sequence reaches its own. Without a consumer thread, each line is written and
 * flushed inline under the same lock. After a write failure, unflushed and queued lines and later
 * calls go to the fallback callback, and Dispose lets the consumer drain the queue before it
 * stops.
 */
using System.Diagnostics;

namespace MelreTra.Player;

/// <summary>Queues log lines for a background writer with character-budgeted backpressure and batched flushing.</summary>
internal sealed class BufferedPlayerLogWriter : IPlayerLogWriter
{
    private readonly TextWriter _writer;
    private readonly Action<string> _fallback;
    /// <summary>
    /// Ring buffer: the oldest line sits at _head and the next free slot is (_head + _count) %
    /// length, so with capacity 4, _head 3 and _count 2 the next line goes into slot 1.
    /// </summary>
    private readonly PendingLine[] _queue;
    /// <summary>
    /// Holds lines written since the last flush so they can be replayed to the fallback if the
    /// writer fails; filling all 64 slots forces a flush.
    /// </summary>
    private readonly PendingLine[] _batch = new PendingLine[64];
    private readonly object _gate = new();
    private readonly int _characterBudget;
    private readonly int _flushIntervalMilliseconds;
    private readonly Thread? _consumer;
    private int _head;
    private int _count;
    private int _characters;
    private int _consumerId;
    /// <summary>
    /// Per-thread reentrancy guards, here and on the next field, so a fallback or writer that logs
    /// back into this instance on its own thread is dropped or redirected instead of recursing.
    /// </summary>
    [ThreadStatic] private static bool _reportingFallback;
    [ThreadStatic] private static bool _writingSynchronously;
    private int _batchCount;
    private long _batchCharacters;
    /// <summary>
    /// _assigned numbers queued lines from 1, _written is the last one handed to the writer,
    /// _flushed the last one flushed, and _flushRequested the sequence a caller waits on.
    /// </summary>
    private long _assigned;
    private long _written;
    private long _flushed;
    private long _flushRequested;
    private bool _stopping;
    private bool _failed;
    private bool _disposed;

    internal BufferedPlayerLogWriter(TextWriter writer, Action<string> fallback, bool useBackgroundThread = true, int capacity = 4096, int characterBudget = 2 * 1024 * 1024, int flushIntervalMilliseconds = 100)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(fallback);
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (characterBudget <= 0) throw new ArgumentOutOfRangeException(nameof(characterBudget));
        if (flushIntervalMilliseconds <= 0) throw new ArgumentOutOfRangeException(nameof(flushIntervalMilliseconds));
        _writer = writer;
        _fallback = fallback;
        _queue = new PendingLine[capacity];
        _characterBudget = characterBudget;
        _flushIntervalMilliseconds = flushIntervalMilliseconds;
        // If no background thread is wanted or the platform cannot start one, _consumer stays null
        // and every call takes the synchronous path.
        if (!useBackgroundThread) return;
        try { var consumer = new Thread(Consume) { IsBackground = true, Name = "MelreTra.Player.Log" }; consumer.Start(); _consumer = consumer; }
        catch (NotSupportedException) { }
    }

    public void Write(string line, bool flush = false)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (_consumer is null) { WriteSynchronously(line); return; }
        long sequence; bool fallback = false;
        lock (_gate)
        {
            // A line longer than the whole budget is still admitted once the queue is empty; with
            // budget 100 and 80 queued characters, a 30-character line waits until the consumer
            // removes enough.
            while (!_stopping && !_failed && (_count == _queue.Length || _count > 0 && (long)_characters + line.Length > _characterBudget))
            {
                // The consumer cannot wait for room that only it would free, so a call from that
                // thread goes to the fallback instead.
                if (Environment.CurrentManagedThreadId == _consumerId) { fallback = true; break; }
                Monitor.Wait(_gate);
            }
            // Lines arriving after Dispose are dropped, but once the consumer has failed they are
            // reported to the fallback.
            if (_stopping || _disposed && !_failed) return;
            fallback |= _failed;
            if (!fallback)
            {
                sequence = ++_assigned;
                _queue[(_head + _count) % _queue.Length] = new(line, sequence);
                _count++; _characters += line.Length;
                if (flush) _flushRequested = sequence;
                Monitor.PulseAll(_gate);
            }
            else sequence = 0;
        }
        // Both happen outside the lock so the consumer can keep draining meanwhile.
        if (fallback) ReportFallback(line); else if (flush) WaitForFlush(sequence);
    }
    public void Flush()
    {
        if (_consumer is null)
        {
            lock (_gate)
            {
                if (_disposed || _writingSynchronously) return;
                _writingSynchronously = true;
                try { _writer.Flush(); }
                catch (Exception exception) { FailSynchronously(exception); }
                finally { _writingSynchronously = false; }
            }
            return;
        }
        long sequence;
        // The request covers every line queued so far, not only the caller's own.
        lock (_gate) { sequence = _assigned; _flushRequested = sequence; Monitor.PulseAll(_gate); }
        WaitForFlush(sequence);
    }

    private void WaitForFlush(long sequence)
    {
        // Never wait for work that is intentionally queued behind the calling producer.
        if (Environment.CurrentManagedThreadId == Volatile.Read(ref _consumerId)) return;
        lock (_gate)
        {
            // Failure or disposal also releases waiters, because _flushed will not advance again.
            while (!_failed && !_disposed && _flushed < sequence)
                Monitor.Wait(_gate);
        }
    }

    private void Consume()
    {
        // Set before the first dequeue so Write, WaitForFlush and Dispose can recognize calls made
        // from this thread.
        _consumerId = Environment.CurrentManagedThreadId;
        long flushStarted = Stopwatch.GetTimestamp();
        try
        {
            while (true)
            {
                PendingLine value = default;
                bool stopping;
                lock (_gate)
                {
                    while (_count == 0 && !_stopping && _flushRequested <= _flushed)
                    {
                        // With an empty batch the wait has no limit; otherwise it lasts only until
                        // the flush interval runs out, such as 70 ms when 30 of 100 have passed,
                        // and a zero result leaves the loop to flush.
                        int wait = _batchCount == 0
                            ? -1
                            : Math.Max(0, _flushIntervalMilliseconds - (int)Stopwatch.GetElapsedTime(flushStarted).TotalMilliseconds);
                        if (wait == 0) break;
                        Monitor.Wait(_gate, wait);
                    }
                    if (_count > 0)
                    {
                        value = _queue[_head];
                        _queue[_head] = default;
                        _head = (_head + 1) % _queue.Length;
                        _count--;
                        _characters -= value.Line.Length;
                        Monitor.PulseAll(_gate);
                    }
                    // Exit happens only once stop is requested, the queue is empty and nothing was
                    // taken, so every queued line is written first.
                    stopping = _stopping && _count == 0 && value.Line is null;
                }
                if (value.Line is not null)
                {
                    _batch[_batchCount++] = value;
                    _batchCharacters += value.Line.Length;
                    // In background mode only this thread touches the writer, so writing outside
                    // the lock lets producers keep enqueueing.
                    _writer.WriteLine(value.Line);
                    _written = value.Sequence;
                }
                bool shouldFlush;
                // A Write with flush that received sequence 5 sets _flushRequested to 5, so the
                // flush fires once _written reaches 5.
                lock (_gate)
                    shouldFlush = stopping || _batchCount == _batch.Length
                        || _batchCharacters >= _characterBudget
                        || _flushRequested > _flushed && _written >= _flushRequested
                        || _batchCount > 0 && Stopwatch.GetElapsedTime(flushStarted).TotalMilliseconds >= _flushIntervalMilliseconds;
                if (shouldFlush)
                {
                    _writer.Flush();
                    Array.Clear(_batch, 0, _batchCount);
                    _batchCount = 0;
                    _batchCharacters = 0;
                    flushStarted = Stopwatch.GetTimestamp();
                    lock (_gate)
                    {
                        // _flushed is published only after Flush returns, so a released waiter's
                        // lines have passed through the writer's Flush.
                        _flushed = _written;
                        Monitor.PulseAll(_gate);
                    }
                }
                if (stopping) break;
            }
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                // Setting _failed makes blocked and later producers use the fallback; the
                // unflushed batch is replayed first, then the queue in sequence order.
                _failed = true;
                ReportFallback("MELRETRA_LOG_WRITE_FAILED|" + exception);
                for (int index = 0; index < _batchCount; index++) ReportFallback(_batch[index].Line);
                Array.Clear(_batch, 0, _batchCount);
                _batchCount = 0; _batchCharacters = 0;
                while (_count > 0)
                {
                    PendingLine value = _queue[_head];
                    _queue[_head] = default;
                    _head = (_head + 1) % _queue.Length;
                    _count--;
                    _characters -= value.Line.Length;
                    ReportFallback(value.Line);
                }
                Monitor.PulseAll(_gate);
            }
        }
        finally
        {
            // Runs after a normal stop or a failure; setting _disposed then releases flush
            // waiters.
            try { _writer.Dispose(); }
            catch (Exception exception) { ReportFallback("MELRETRA_LOG_CLOSE_FAILED|" + exception); }
            lock (_gate)
            {
                _disposed = true;
                Monitor.PulseAll(_gate);
            }
        }
    }

    private void WriteSynchronously(string line)
    {
        lock (_gate)
        {
            if (_disposed || _stopping) return;
            // Covers a failed writer or a same-thread call made while a write is in progress,
            // which the reentrant lock would otherwise let through.
            if (_failed || _writingSynchronously) { ReportFallback(line); return; }
            _writingSynchronously = true;
            try
            {
                _writer.WriteLine(line);
                _writer.Flush();
            }
            catch (Exception exception)
            {
                FailSynchronously(exception);
                ReportFallback(line);
            }
            finally { _writingSynchronously = false; }
        }
    }

    private void FailSynchronously(Exception error)
    {
        _failed = true;
        ReportFallback("MELRETRA_LOG_WRITE_FAILED|" + error);
    }

    private void ReportFallback(string line)
    {
        // Drops a line raised while this thread is already inside the fallback, and swallows the
        // fallback's exceptions so none propagate from here.
        if (_reportingFallback) return;
        _reportingFallback = true;
        try { _fallback(line); }
        catch { }
        finally { _reportingFallback = false; }
    }

    public void Dispose()
    {
        // Setting _stopping first makes new writes drop and wakes the consumer to drain and exit.
        lock (_gate) { _stopping = true; Monitor.PulseAll(_gate); }
        if (_consumer is not null)
        {
            // Disposing from a log callback must not deadlock; that thread already drains the captured queue.
            if (Environment.CurrentManagedThreadId != Volatile.Read(ref _consumerId)) _consumer.Join();
            return;
        }
        lock (_gate)
        {
            // Guards against repeated Dispose calls so the writer is disposed once.
            if (_disposed) return;
            _disposed = true;
            try { _writer.Dispose(); }
            catch (Exception error) { ReportFallback("MELRETRA_LOG_CLOSE_FAILED|" + error); }
        }
    }

    private readonly record struct PendingLine(string Line, long Sequence);
}
