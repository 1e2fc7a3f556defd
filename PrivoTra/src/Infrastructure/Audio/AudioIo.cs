/*
 * Builds the loopback capture backend and the WAV writers. A writer can wrap the direct file
 * writer in BufferedAudioFileWriter, whose background thread drains a bounded queue of copied
 * blocks and flush barriers into the real sink. Buffered segment writers open their file lazily on
 * that thread and never wait for queue space, while the main writer waits up to a timeout.
 * BoundaryTailAudioFileWriter holds the newest bytes in a ring in front of its sink, so the audio
 * from a boundary frame onward can move into an empty successor, and the old segment is then
 * sealed. Both writers latch the first failure and rethrow it as IOException on later calls.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace PrivoTra;
public interface IAudioRecordingFactory
{
    IAudioCaptureBackend CreateCapture(MMDevice device);
    IAudioFileWriter CreateWriter(string path, WaveFormat format);
    /// <summary>
    /// By default a segment writer is the same as an ordinary writer unless the implementation
    /// overrides this.
    /// </summary>
    IAudioFileWriter CreateSegmentWriter(string path, WaveFormat format)
        => CreateWriter(path, format);
}
public sealed class AudioRecordingFactory : IAudioRecordingFactory
{
    private readonly bool _bufferedWrites;
    public AudioRecordingFactory(bool bufferedWrites = true) => _bufferedWrites = bufferedWrites;
    public IAudioCaptureBackend CreateCapture(MMDevice device) => new WasapiLoopbackBackend(device);
    public IAudioFileWriter CreateWriter(string path, WaveFormat format)
    {
        var sink = new DirectAudioFileWriter(path, format);
        // When buffering is on, the direct writer belongs to the wrapper, which disposes it when
        // closing.
        return _bufferedWrites ? new BufferedAudioFileWriter(sink) : sink;
    }
    public IAudioFileWriter CreateSegmentWriter(string path, WaveFormat format)
    {
        if (!_bufferedWrites)
        {
            return Create();
        }
        // The wrapper gets the opener rather than an open file, so the directory and file are only
        // created when the worker handles its first command or a final tail. A segment closed with
        // no audio creates no file.
        return new BufferedAudioFileWriter(Create, format,
            capacity: 1024);
        IAudioFileWriter Create()
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return new DirectAudioFileWriter(path, format);
        }
    }
}
/// <summary>A closed-segment writer whose old generation retains the exact prefix shared with its
/// successor. This gives the deterministic boundary transfer an owned tail while still sealing the
/// old file independently of any later recording state.</summary>
internal sealed class BoundaryTailAudioFileWriter : IAudioFileWriter, IDisposable
{
    private static long _nextId;
    /// <summary>
    /// The ids come from a shared counter and decide the lock order in TryTransferTailTo.
    /// </summary>
    private readonly long _id = Interlocked.Increment(ref _nextId);
    private readonly object _gate = new();
    private readonly IAudioFileWriter _sink;
    /// <summary>
    /// The ring keeps the newest bytes: _start is the oldest held byte, _count is how many are
    /// held, and _length counts every accepted byte, including those already committed to the sink.
    /// </summary>
    private readonly byte[] _tail;
    private readonly byte[] _formatSignature;
    private int _start;
    private int _count;
    private long _length;
    private bool _sealed;
    private bool _disposed;
    private Exception? _failure;
    public BoundaryTailAudioFileWriter(IAudioFileWriter sink, int retainedFrames)
    {
        ArgumentNullException.ThrowIfNull(sink);
        WaveFormat format = sink.WaveFormat;
        bool pcm = format.Encoding is WaveFormatEncoding.Pcm or WaveFormatEncoding.IeeeFloat ||
            (format is WaveFormatExtensible { SubFormat: var subtype } &&
             (subtype == NAudio.Wave.AudioMediaSubtypes.MEDIASUBTYPE_PCM ||
              subtype == NAudio.Wave.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT));
        // Requiring AverageBytesPerSecond to equal SampleRate times BlockAlign keeps the
        // conversions between bytes, frames and time exact.
        if (!pcm || format.BlockAlign <= 0 || format.SampleRate <= 0 ||
            format.AverageBytesPerSecond != (long)format.SampleRate * format.BlockAlign)
        {
            throw new ArgumentException("A PCM frame format is required.", nameof(sink));
        }
        // The multiply is done in long so it cannot overflow before the 64 MiB cap is checked, for
        // example 48000 frames at BlockAlign 8 gives 384000 bytes.
        long tailLength = (long)retainedFrames * format.BlockAlign;
        if (retainedFrames <= 0 || tailLength > 64L * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(retainedFrames));
        }
        // Frame positions count from zero at _length zero, so the sink must start empty.
        if (sink.Length != 0)
        {
            throw new ArgumentException("The sink must be empty and exclusively owned.", nameof(sink));
        }
        _tail = new byte[(int)tailLength];
        // The serialized format bytes become the signature that a transfer compares with its
        // destination.
        using var signature = new MemoryStream();
        using (var writer = new BinaryWriter(signature, Encoding.UTF8, leaveOpen: true))
        {
            format.Serialize(writer);
        }
        _formatSignature = signature.ToArray();
        _sink = sink;
        WaveFormat = format;
    }
    public WaveFormat WaveFormat { get; }
    public long Length
    {
        get
        {
            lock (_gate)
            {
                return _length;
            }
        }
    }
    public TimeSpan TotalTime => TimeSpan.FromSeconds((double)Length / WaveFormat.AverageBytesPerSecond);
    public long EarliestRetainedFrame
    {
        get
        {
            lock (_gate)
            {
                // This is the first frame still held in the ring. For example, _length 1000,
                // _count 400 and BlockAlign 4 give frame 150.
                return (_length - _count) / WaveFormat.BlockAlign;
            }
        }
    }
    public void Write(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (count % WaveFormat.BlockAlign != 0)
        {
            throw new ArgumentException("Partial audio frames are not accepted.", nameof(count));
        }
        lock (_gate)
        {
            CheckOpen();
            if (_sealed)
            {
                throw new InvalidOperationException("The old segment is sealed after a boundary transfer.");
            }
            while (count > 0)
            {
                if (_count == _tail.Length)
                {
                    // When the ring is full, the oldest bytes go to the sink, no more than the
                    // incoming count. A full 16-byte ring that receives 4 bytes commits its 4
                    // oldest.
                    CommitOldest(Math.Min(count, _count));
                }
                int end = (_start + _count) % _tail.Length;
                // Each chunk is limited by the free space and by the distance to the array end, so
                // one copy never wraps, and the loop carries on from index 0.
                int chunk = Math.Min(count, Math.Min(_tail.Length - _count, _tail.Length - end));
                Buffer.BlockCopy(buffer, offset, _tail, end, chunk);
                _count += chunk;
                _length += chunk;
                offset += chunk;
                count -= chunk;
            }
        }
    }
    public bool TryTransferTailTo(BoundaryTailAudioFileWriter next, long boundaryFrame, out string reason)
    {
        ArgumentNullException.ThrowIfNull(next);
        if (ReferenceEquals(this, next))
        {
            reason = "same_writer"; return false;
        }
        // Both writers take the two locks in id order, so two transfers between the same pair
        // cannot deadlock.
        BoundaryTailAudioFileWriter first = _id < next._id ? this : next;
        BoundaryTailAudioFileWriter second = ReferenceEquals(first, this) ? next : this;
        lock (first._gate)
        lock (second._gate)
        {
            CheckOpen();
            next.CheckOpen();
            if (_sealed || next._sealed)
            {
                reason = "sealed_segment"; return false;
            }
            if (!_formatSignature.AsSpan().SequenceEqual(next._formatSignature))
            {
                reason = "format_mismatch"; return false;
            }
            if (next._length != 0)
            {
                reason = "destination_not_empty"; return false;
            }
            long retainedStart = (_length - _count) / WaveFormat.BlockAlign;
            long end = _length / WaveFormat.BlockAlign;
            // The boundary must lie between the first held frame and the last written frame.
            if (boundaryFrame < retainedStart || boundaryFrame > end)
            {
                reason = "boundary_outside_retained_audio"; return false;
            }
            // These are the bytes from the boundary to the end. End frame 1000, boundary 990 and
            // BlockAlign 4 give 40 bytes.
            int byteCount = checked((int)((end - boundaryFrame) * WaveFormat.BlockAlign));
            if (byteCount > next._tail.Length)
            {
                reason = "destination_capacity"; return false;
            }
            // The last byteCount bytes can wrap around the ring, so they are copied in at most two
            // parts.
            int source = (_start + _count - byteCount) % _tail.Length;
            int firstChunk = Math.Min(byteCount, _tail.Length - source);
            Buffer.BlockCopy(_tail, source, next._tail, 0, firstChunk);
            Buffer.BlockCopy(_tail, 0, next._tail, firstChunk, byteCount - firstChunk);
            next._start = 0;
            next._count = byteCount;
            next._length = byteCount;
            // Removing the moved bytes from the old writer keeps them out of its file, which then
            // ends at the boundary. Its remaining held bytes are committed at Flush or Dispose.
            _count -= byteCount;
            _length -= byteCount;
            _sealed = true;
            reason = "transferred"; return true;
        }
    }
    public void Flush()
    {
        lock (_gate)
        {
            CheckOpen();
            // Everything held in the ring is committed before the sink flushes, which leaves the
            // ring empty.
            CommitOldest(_count);
            try
            {
                _sink.Flush();
            }
            catch (Exception exception)
            {
                // The latched failure makes every later call fail in CheckOpen.
                _failure = exception;
                throw;
            }
        }
    }
    private void CommitOldest(int bytes)
    {
        while (bytes > 0)
        {
            int chunk = Math.Min(bytes, _tail.Length - _start);
            try
            {
                _sink.Write(_tail, _start, chunk);
            }
            catch (Exception exception)
            {
                _failure = exception;
                throw;
            }
            // The oldest index moves only after the sink write succeeds.
            _start = (_start + chunk) % _tail.Length;
            _count -= chunk;
            bytes -= chunk;
        }
    }
    private void CheckOpen()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_failure is not null)
        {
            throw new IOException("Audio persistence failed; segment completeness cannot be guaranteed.",
                _failure);
        }
    }
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                // Flush runs again under the same lock because Monitor locks are re-entrant. It is
                // skipped when a failure is already latched.
                if (_failure is null)
                {
                    Flush();
                }
            }
            catch (Exception exception)
            {
                _failure ??= exception;
            }
            finally
            {
                // The writer counts as disposed and the sink is disposed even when the flush
                // throws.
                _disposed = true;
                try
                {
                    _sink.Dispose();
                }
                catch (Exception exception)
                {
                    _failure ??= exception;
                }
            }
            if (_failure is not null)
            {
                // The first Dispose throws whenever any failure was latched, including earlier
                // ones. A second Dispose returns early.
                throw new IOException("Audio persistence failed while closing the segment.", _failure);
            }
        }
    }
}
/// <summary>Bounded writer that persists audio on a background worker; closing awaits that worker.</summary>
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable",
    Justification = "The worker owns queue and sink disposal; close awaits that complete teardown.")]
public sealed class BufferedAudioFileWriter : IAudioFileWriter, IDisposable
{
    /// <summary>
    /// Writes are split into 64 KiB blocks. Segment writers also cap queued data at 64 such blocks,
    /// which is 4 MiB.
    /// </summary>
    private const int BlockBytes = 64 * 1024;
    private const int SegmentQueueBytes = BlockBytes * 64;
    private readonly Func<IAudioFileWriter> _openSink;
    private readonly bool _waitForWriteSpace;
    private readonly object _gate = new();
    private readonly BlockingCollection<Command> _queue;
    private readonly Thread _worker;
    private readonly TaskCompletionSource _workerFinished = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _closeTask;
    private readonly TimeSpan _waitTimeout;
    private Exception? _failure;
    private FinalPcm? _finalPcm;
    private long _acceptedBytes;
    /// <summary>
    /// This is counted only for segment writers.
    /// </summary>
    private long _queuedSegmentBytes;
    /// <summary>Creates a writer that owns sink after validation succeeds.</summary>
    public BufferedAudioFileWriter(IAudioFileWriter sink, int capacity = 64, TimeSpan? waitTimeout = default)
        : this(() => sink, (sink ?? throw new ArgumentNullException(nameof(sink))).WaveFormat, sink.Length,
            capacity, waitTimeout, waitForWriteSpace: true, existingSink: sink)
    {
    }
    /// <summary>
    /// Segment writers start at length zero with no open sink, and their writes fail at once when
    /// the queue is full.
    /// </summary>
    internal BufferedAudioFileWriter(Func<IAudioFileWriter> openSink, WaveFormat format,
        int capacity = 1024) : this(openSink, format, 0, capacity, default, waitForWriteSpace: false, null)
    {
    }
    private BufferedAudioFileWriter(Func<IAudioFileWriter> openSink, WaveFormat format, long initialLength,
        int capacity, TimeSpan? waitTimeout, bool waitForWriteSpace, IAudioFileWriter? existingSink)
    {
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        // The default is two seconds. The value must be positive and fit in int milliseconds for
        // the timed waits.
        _waitTimeout = waitTimeout ?? TimeSpan.FromSeconds(2);
        if (_waitTimeout <= TimeSpan.Zero || _waitTimeout.TotalMilliseconds > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(waitTimeout));
        }
        _openSink = openSink;
        _waitForWriteSpace = waitForWriteSpace;
        WaveFormat = format;
        _acceptedBytes = initialLength;
        _queue = new BlockingCollection<Command>(capacity);
        // The worker gets any existing sink and owns it from then on.
        _worker = new Thread(() => Consume(existingSink)) { IsBackground = true, Name = "Cinch WAV writer" };
        try
        {
            _worker.Start();
        }
        catch
        {
            // If the thread cannot start, no worker will ever clean up, so the queue and sink are
            // disposed here.
            _queue.Dispose();
            existingSink?.Dispose();
            throw;
        }
    }
    public WaveFormat WaveFormat { get; }
    public long Length => Interlocked.Read(ref _acceptedBytes);
    public TimeSpan TotalTime => TimeSpan.FromSeconds((double)Length / WaveFormat.AverageBytesPerSecond);
    public void Write(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        lock (_gate)
        {
            CheckWritable();
            while (count > 0)
            {
                int n = Math.Min(count, BlockBytes);
                // Each block is a copy, so the caller can reuse its buffer. For example, 150000
                // bytes become 65536, 65536 and 18928.
                var block = new byte[n]; Buffer.BlockCopy(buffer, offset, block, 0, n);
                // The main writer waits up to the timeout for queue space, while a segment writer
                // does not wait at all.
                Enqueue(new Command(block, null), _waitForWriteSpace ? _waitTimeout : TimeSpan.Zero);
                // Length counts accepted bytes, not bytes already persisted.
                Interlocked.Add(ref _acceptedBytes, n);
                offset += n;
                count -= n;
            }
            // This surfaces a failure the worker latched while the blocks were being queued.
            ThrowIfFailed();
        }
    }
    public void Flush()
    {
        lock (_gate)
        {
            CheckWritable();
            var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The worker flushes the sink and completes the barrier only after every earlier block
            // is written.
            Enqueue(new Command(null, barrier), _waitTimeout);
            try
            {
                //-- The worker signals the barrier; the wait is bounded so a stalled sink cannot block the caller.
                barrier.Task.WaitAsync(_waitTimeout).GetAwaiter().GetResult();
            }
            catch (TimeoutException exception)
            {
                // Fail latches the timeout, stops the queue and throws.
                Fail(exception);
            }
            ThrowIfFailed();
        }
    }
    private void Enqueue(Command command, TimeSpan wait)
    {
        try
        {
            // Only segment data counts toward the byte cap, and barriers add nothing.
            int payload = _waitForWriteSpace ? 0 : command.Data?.Length ?? 0;
            //-- Segment writers also cap queued bytes; the live writer waits on the queue capacity.
            if (payload != 0 && Interlocked.Add(ref _queuedSegmentBytes, payload) > SegmentQueueBytes ||
                !_queue.TryAdd(command, wait))
            {
                // The reservation is undone when the command is rejected.
                if (payload != 0)
                {
                    Interlocked.Add(ref _queuedSegmentBytes, -payload);
                }
                // A zero wait means the backlog was full, otherwise the timed add ran out.
                Fail(wait == TimeSpan.Zero
                    ? new IOException("Audio storage backlog is full.")
                    : new TimeoutException("Audio storage operation timed out."));
            }
        }
        catch (InvalidOperationException)
        {
            // TryAdd throws after CompleteAdding. If a failure is latched, that failure is
            // reported as IOException instead.
            ThrowIfFailed();
            throw;
        }
    }
    private void Fail(Exception cause)
    {
        // Only the first failure is kept.
        Interlocked.CompareExchange(ref _failure, cause, null);
        _queue.CompleteAdding();
        ThrowIfFailed();
    }
    private void Consume(IAudioFileWriter? sink)
    {
        Command? active = null;
        try
        {
            // The loop ends once adding is complete and the queue is drained.
            foreach (var command in _queue.GetConsumingEnumerable())
            {
                active = command;
                if (!_waitForWriteSpace && command.Data is not null)
                {
                    Interlocked.Add(ref _queuedSegmentBytes, -command.Data.Length);
                }
                // The sink opens lazily on the first command.
                sink ??= _openSink();
                if (command.Data is { } data) sink.Write(data, 0, data.Length); else sink.Flush();
                command.Barrier?.TrySetResult();
                active = null;
            }
            // The tail is taken atomically after the queue drains, so it follows all queued audio.
            if (Interlocked.Exchange(ref _finalPcm, null) is { } finalPcm)
            {
                var segment = finalPcm.Data;
                //-- The final tail is appended after all queued audio.
                if (Volatile.Read(ref _failure) is null)
                {
                    sink ??= _openSink();
                    sink.Write(segment.Array!, segment.Offset, segment.Count);
                    // Length grows by the tail only once it is written.
                    Interlocked.Add(ref _acceptedBytes, segment.Count);
                }
            }
        }
        catch (Exception exception)
        {
            //-- A failed worker must not leave pending commands or barriers waiting forever.
            Interlocked.CompareExchange(ref _failure, exception, null);
            _queue.CompleteAdding();
            active?.Barrier?.TrySetException(exception);
            // Commands still queued are drained so their barriers fault.
            while (_queue.TryTake(out var queued))
            {
                queued.Barrier?.TrySetException(exception);
            }
        }
        finally
        {
            // Clearing the tail here drops it if it was never written.
            Interlocked.Exchange(ref _finalPcm, null);
            try
            {
                sink?.Dispose();
            }
            catch (Exception exception)
            {
                Interlocked.CompareExchange(ref _failure, exception, null);
            }
            // Close waiters are released only after the sink is disposed.
            _workerFinished.TrySetResult();
        }
    }
    private void CheckWritable()
    {
        // Once closing has started, writes and flushes throw ObjectDisposedException.
        ObjectDisposedException.ThrowIf(_closeTask is not null, this);
        ThrowIfFailed();
    }
    private void ThrowIfFailed()
    {
        if (Volatile.Read(ref _failure) is { } failure)
        {
            throw new IOException("Audio file writer failed; queued audio may be incomplete.", failure);
        }
    }
    public void Dispose()
    {
        try
        {
            // This closes with no tail. On timeout the worker keeps running and an IOException is
            // thrown.
            CompleteWithTailAsync(default).WaitAsync(_waitTimeout).GetAwaiter().GetResult();
        }
        catch (TimeoutException exception)
        {
            throw new IOException("Audio storage operation timed out.", exception);
        }
    }
    internal Task CompleteWithTailAsync(ArraySegment<byte> finalPcm)
    {
        lock (_gate)
        {
            // Repeated closes return the same task and ignore any later tail.
            if (_closeTask is not null)
            {
                return _closeTask;
            }
            // The tail is stored only when it is non-empty and no failure is latched.
            if (finalPcm.Count != 0 && Volatile.Read(ref _failure) is null)
            {
                Volatile.Write(ref _finalPcm, new FinalPcm(finalPcm));
            }
            _queue.CompleteAdding();
            return _closeTask = FinishCloseAsync();
        }
    }
    private async Task FinishCloseAsync()
    {
        await _workerFinished.Task.ConfigureAwait(false);
        //-- The queue is disposed only after the worker has finished consuming it.
        _queue.Dispose();
        // The close task faults if any failure was latched.
        ThrowIfFailed();
    }
    private sealed record Command(byte[]? Data, TaskCompletionSource? Barrier);
    private sealed record FinalPcm(ArraySegment<byte> Data);
}
