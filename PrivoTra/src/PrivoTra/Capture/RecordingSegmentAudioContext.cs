/*
 * Holds the capture, analysis and writer wave formats for one recording segment, together with
 * flags for how the captured audio was converted. All values are set once in the constructor and
 * cannot change afterwards.
 */
namespace PrivoTra;

using NAudio.Wave;

internal sealed class RecordingSegmentAudioContext
{
    public RecordingSegmentAudioContext(
        WaveFormat captureWaveFormat,
        WaveFormat analysisWaveFormat,
        WaveFormat writerWaveFormat,
        CaptureFormatMode captureMode,
        bool isNativeCapture,
        bool resampleApplied,
        bool channelMapApplied)
    {
        CaptureWaveFormat = captureWaveFormat;
        AnalysisWaveFormat = analysisWaveFormat;
        WriterWaveFormat = writerWaveFormat;
        CaptureMode = captureMode;
        IsNativeCapture = isNativeCapture;
        ResampleApplied = resampleApplied;
        ChannelMapApplied = channelMapApplied;
    }

    public WaveFormat CaptureWaveFormat { get; }

    public WaveFormat AnalysisWaveFormat { get; }

    public WaveFormat WriterWaveFormat { get; }

    public CaptureFormatMode CaptureMode { get; }

    public bool IsNativeCapture { get; }

    public bool ResampleApplied { get; }

    public bool ChannelMapApplied { get; }
}
