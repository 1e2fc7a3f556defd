/*
 * Tracks the segment lifecycle state under one lock, mapping recorder state changes onto it and
 * holding a Finalizing state that those changes cannot overwrite. A caller enters Finalizing with
 * TryBeginFinalize, then either ends it with CompleteFinalize or puts back the reported previous
 * state with RestoreState.
 */
namespace PrivoTra;

/// <summary>
/// Owns Listening/Recording transitions and the Recording-to-Finalizing guard.
/// </summary>
internal sealed class SegmentStateMachine
{
    private readonly object _lockObj = new();
    private SegmentLifecycleState _state;

    public SegmentLifecycleState CurrentState
    {
        get { lock (_lockObj) return _state; }
    }

    public void OnRecordingStateChanged(RecordingState state)
    {
        lock (_lockObj)
        {
            // While finalizing, only an Idle recorder state is applied; Listening or Recording
            // updates are dropped so the finalize in progress keeps its state.
            if (_state == SegmentLifecycleState.Finalizing)
            {
                if (state == RecordingState.Idle)
                    _state = SegmentLifecycleState.Idle;
                return;
            }

            _state = state switch
            {
                RecordingState.Idle => SegmentLifecycleState.Idle,
                RecordingState.Listening => SegmentLifecycleState.Listening,
                RecordingState.Recording => SegmentLifecycleState.Recording,
                _ => _state
            };
        }
    }

    public bool TryBeginFinalize(out SegmentLifecycleState previousState)
    {
        lock (_lockObj)
        {
            previousState = _state;
            if (_state != SegmentLifecycleState.Recording)
                return false;
            _state = SegmentLifecycleState.Finalizing;
            return true;
        }
    }

    public void RestoreState(SegmentLifecycleState state)
    {
        lock (_lockObj) _state = state;
    }

    public void CompleteFinalize(bool hasActiveCapture)
    {
        lock (_lockObj)
        {
            // If an Idle update has already ended finalizing, the state is left as it is.
            if (_state != SegmentLifecycleState.Finalizing)
                return;
            _state = hasActiveCapture
                ? SegmentLifecycleState.Listening
                : SegmentLifecycleState.Idle;
        }
    }
}
