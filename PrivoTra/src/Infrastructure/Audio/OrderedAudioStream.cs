/*
 * Queues capture audio packets and boundary snapshots into one bounded queue, drained by a single
 * long-running task that calls the consumer delegate in posting order. Posting checks the session,
 * requires consecutive sequence numbers and frame positions, and copies the packet bytes so the
 * producer may reuse its buffer. The queue is limited both by event count and by 64 MiB of queued
 * audio. Overflowing either limit, or breaking packet order, stops intake permanently and records
 * a failure. CompleteAsync stops intake and returns the consumer task, which faults with the first
 * recorded failure or a consumer exception.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace PrivoTra;

/// <summary>Audio/boundary event; exactly one kind is meaningful.</summary>
public sealed record AudioStreamEvent(
    long Order,
    Guid SessionId,
    AudioStreamEventKind Kind,
    long FramePosition,
    AudioCaptureBlock? Audio,
    object? Boundary);

/// <summary>One bounded, ordered lane processed by a single consumer.</summary>
public sealed class OrderedAudioStream : IAsyncDisposable
{
    public Guid SessionId { get; }
    private readonly BlockingCollection<AudioStreamEvent> _events;
    private const long MaximumQueuedBytes = 64L * 1024L * 1024L;
    private long _queuedBytes;
    private readonly Action<AudioStreamEvent> _consume;
    private readonly Task _completion;
    private readonly int _maximumPacketBytes;
    private readonly object _gate = new object();
    private bool _accepting = true;
    private Exception? _failure;
    private long _order;
    private long _nextFrame;
    private long _nextPacket;
    private long _consumeStartedTicks;
    private long _lastConsumedTicks;
    private long _consumed;
    private long _maximumConsumeTicks;

    public Task Completion => _completion;

    public OrderedAudioStream(
        Guid sessionId,
        Action<AudioStreamEvent> consume,
        int capacity = 512,
        int maximumPacketBytes = 1024 * 1024)
    {
        if (sessionId == Guid.Empty)
            throw new ArgumentException("A session identity is required.", nameof(sessionId));
        ArgumentNullException.ThrowIfNull(consume);
        if (capacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        if (maximumPacketBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumPacketBytes));
        SessionId = sessionId;
        _consume = consume;
        _maximumPacketBytes = maximumPacketBytes;
        _events = new BlockingCollection<AudioStreamEvent>(capacity);
        _completion = Task.Factory.StartNew(Consume, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// A stopped stream or foreign session returns false quietly, while order or size violations
    /// also fail the whole stream.
    /// </summary>
    public bool TryPostAudio(AudioCaptureBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        lock (_gate)
        {
            if (!_accepting || block.SessionId != SessionId) return false;
            if (block.SequenceNumber != _nextPacket || block.StartFrame != _nextFrame
                || block.BytesRecorded > _maximumPacketBytes)
            {
                Fail(new InvalidOperationException("Capture packet order or size violates the stream contract."));
                return false;
            }

            // Only the recorded bytes are copied, so the queued block owns exactly its payload.
            var owned = new byte[block.BytesRecorded];
            Buffer.BlockCopy(block.Buffer, 0, owned, 0, owned.Length);
            var copy = new AudioCaptureBlock(block.SessionId, block.SequenceNumber, block.StartFrame,
                block.ArrivalTimestamp, block.Format, owned, owned.Length);
            if (!Post(new AudioStreamEvent(_order, SessionId, AudioStreamEventKind.Audio, block.StartFrame,
                copy, null))) return false;
            // Counters advance only after a successful post, so a rejected packet leaves the
            // expected sequence and frame unchanged.
            _nextPacket++;
            _nextFrame += block.FrameCount;
            return true;
        }
    }

    public bool TryPostBoundary(Guid sessionId, object immutableSnapshot)
    {
        ArgumentNullException.ThrowIfNull(immutableSnapshot);
        lock (_gate)
        {
            if (!_accepting || sessionId != SessionId) return false;
            // A boundary is stamped with the frame just past the last accepted audio, placing it
            // between packets in consumer order.
            return Post(new AudioStreamEvent(_order, SessionId, AudioStreamEventKind.Boundary,
                _nextFrame, null, immutableSnapshot));
        }
    }

    private bool Post(AudioStreamEvent item)
    {
        double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
        var bytes = item.Audio?.BytesRecorded ?? 0;
        // Bytes are reserved before TryAdd, which fails immediately when the count bound is
        // reached. Either kind of rejection undoes the reservation and fails the stream with a
        // message of queue timing statistics.
        var afterQueued = Interlocked.Add(ref _queuedBytes, bytes);
        if (afterQueued > MaximumQueuedBytes || !_events.TryAdd(item))
        {
            Interlocked.Add(ref _queuedBytes, -bytes);
            var now = Stopwatch.GetTimestamp();
            var startedAt = Interlocked.Read(ref _consumeStartedTicks);
            var lastAt = Interlocked.Read(ref _lastConsumedTicks);
            Fail(new IOException($"Audio processing queue is full; recording must stop. " +
                $"accepted={_order}, consumed={Interlocked.Read(ref _consumed)}, queued={_events.Count}, queuedBytes={afterQueued - bytes}, " +
                $"activeConsumeMs={(startedAt == 0 ? 0 : Ms(now - startedAt)):F3}, " +
                $"lastConsumeAgeMs={(lastAt == 0 ? -1 : Ms(now - lastAt)):F3}, " +
                $"maxConsumeMs={Ms(Interlocked.Read(ref _maximumConsumeTicks)):F3}, " +
                $"eventKind={item.Kind}, frame={item.FramePosition}"));
            return false;
        }
        // Both callers hold _gate here, so _order matches the order events entered the queue.
        _order++;
        return true;
    }

    /// <summary>
    /// Keeps only the first error and completes adding, which lets the consumer finish what is
    /// already queued and then stop. Callers hold _gate.
    /// </summary>
    private void Fail(Exception error)
    {
        if (_failure is null)
            _failure = error;
        _accepting = false;
        _events.CompleteAdding();
    }

    public Task CompleteAsync()
    {
        lock (_gate)
        {
            if (_accepting)
            {
                _accepting = false;
                _events.CompleteAdding();
            }
        }
        return _completion;
    }

    /// <summary>Runs the consumer for every queued event in order.</summary>
    private void Consume()
    {
        try
        {
            foreach (var item in _events.GetConsumingEnumerable())
            {
                // Releases the byte reservation as soon as the event leaves the queue.
                Interlocked.Add(ref _queuedBytes, -(item.Audio?.BytesRecorded ?? 0));
                var started = Stopwatch.GetTimestamp();
                Interlocked.Exchange(ref _consumeStartedTicks, started);
                _consume(item);
                var finished = Stopwatch.GetTimestamp();
                // Only this thread writes these timing fields; Interlocked lets Post read them for
                // its overflow message.
                Interlocked.Exchange(ref _maximumConsumeTicks,
                    Math.Max(Interlocked.Read(ref _maximumConsumeTicks), finished - started));
                Interlocked.Increment(ref _consumed);
                Interlocked.Exchange(ref _lastConsumedTicks, finished);
                Interlocked.Exchange(ref _consumeStartedTicks, 0);
            }

            // After a normal drain, a failure recorded by Post or TryPostAudio is rethrown so
            // Completion faults.
            lock (_gate)
                if (_failure is not null) throw _failure;
        }
        catch (Exception ex)
        {
            // A consumer exception stops intake and discards the events still queued before
            // rethrowing.
            lock (_gate)
                Fail(ex);
            while (_events.TryTake(out _))
            {
            }
            throw;
        }
        finally
        {
            _events.Dispose();
        }
    }

    /// <summary>
    /// Disposing behaves like CompleteAsync and waits for the consumer task.
    /// </summary>
    public ValueTask DisposeAsync() => new(CompleteAsync());
}
