/*
 * Tracks whether a stream of 32-bit float samples is silent, one buffer per Update call. Each call
 * computes the buffer's RMS and blends it into an exponential moving average. It compares that
 * average against an enter and an exit threshold, forming a hysteresis band. The state flips only
 * after the average stays on one side for StateSwitchMs of audio. Reset clears the average and
 * both timers.
 */
using NAudio.Wave;

namespace PrivoTra.Services;

/// <summary>
/// 静音检测器
/// </summary>
public sealed class SilenceDetector
{
    private bool _isSilent = true;
    private double _smoothedRms;
    /// <summary>
    /// Audio time the smoothed level has stayed above the exit threshold, and below the enter
    /// threshold; advancing one resets the other.
    /// </summary>
    private double _aboveMs;
    private double _belowMs;

    /// <summary>
    /// 当前是否处于静音状态
    /// </summary>
    public bool IsSilent => _isSilent;

    /// <summary>
    /// 当前平滑后的RMS值
    /// </summary>
    public double SmoothedRms => _smoothedRms;

    /// <summary>
    /// EMA平滑系数 (0.001-1.0)
    /// </summary>
    public double EmaAlpha { get; set; } = 0.1;

    /// <summary>
    /// 状态切换延迟时间 (毫秒)
    /// </summary>
    public double StateSwitchMs { get; set; } = 200.0;

    /// <summary>
    /// 退出静音的阈值倍数
    /// </summary>
    public double ExitMultiplier { get; set; } = 1.5;

    /// <summary>
    /// 重置检测器状态
    /// </summary>
    public void Reset(bool silent = true)
    {
        // With the average zeroed, it climbs from zero: a steady RMS r reaches r·(1−0.9^n) after n
        // buffers at alpha 0.1, so loud input needs several buffers to cross a threshold.
        _smoothedRms = 0;
        _aboveMs = 0;
        _belowMs = 0;
        _isSilent = silent;
    }

    /// <summary>
    /// 更新静音状态
    /// </summary>
    /// <param name="buffer">音频数据</param>
    /// <param name="bytesRecorded">数据长度</param>
    /// <param name="bufferDurationMs">缓冲区持续时间(毫秒)</param>
    /// <param name="baseThreshold">基础阈值</param>
    /// <returns>是否处于静音状态</returns>
    public bool Update(WaveBuffer buffer, int bytesRecorded, double bufferDurationMs, double baseThreshold)
    {
        if (bytesRecorded <= 0)
            return _isSilent;

        // The bytes are read as 4-byte float samples; a trailing partial sample is ignored and
        // interleaved channels are pooled.
        int sampleCount = bytesRecorded / sizeof(float);
        if (sampleCount <= 0)
            return _isSilent;

        double sum = 0;
        var floatBuffer = buffer.FloatBuffer;
        for (int i = 0; i < sampleCount; i++)
        {
            double sample = floatBuffer[i];
            sum += sample * sample;
        }

        double currentRms = Math.Sqrt(sum / sampleCount);
        double alpha = Clamp(EmaAlpha, 0.001, 1.0);
        // With alpha 0.1, a previous average of 0.02 and a buffer RMS of 0.12 give 0.02·0.9 +
        // 0.12·0.1 = 0.03.
        _smoothedRms = _smoothedRms * (1.0 - alpha) + currentRms * alpha;

        double enterThreshold = Clamp(baseThreshold, 0.0, 1.0);
        // With baseThreshold 0.02 and ExitMultiplier 1.5, silence starts below 0.02 and ends at
        // 0.03 or above; between the two neither timer changes, so the state holds.
        double exitThreshold = Clamp(enterThreshold * ExitMultiplier, 0.0, 1.0);

        if (_smoothedRms < enterThreshold)
        {
            _belowMs += bufferDurationMs;
            _aboveMs = 0.0;
            // With the default 200 ms and 50 ms buffers, four consecutive quiet buffers are needed
            // before switching to silent.
            if (_belowMs >= StateSwitchMs)
            {
                _isSilent = true;
            }
        }
        else if (_smoothedRms >= exitThreshold)
        {
            _aboveMs += bufferDurationMs;
            _belowMs = 0.0;
            if (_aboveMs >= StateSwitchMs)
            {
                _isSilent = false;
            }
        }

        return _isSilent;
    }

    private static double Clamp(double value, double min, double max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
}
