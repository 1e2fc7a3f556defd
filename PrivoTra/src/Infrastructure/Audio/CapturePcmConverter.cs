/*
 * Converts captured PCM from a source WaveFormat to a target format through an NAudio chain,
 * rebuilt only when either format changes. When the two formats match, Convert copies the bytes
 * into a scratch buffer. Otherwise it pushes them into a buffered provider and reads back
 * everything the chain yields, after mapping channels to stereo and resampling as needed. Every
 * public method takes the same lock. The array returned through result is that reused scratch
 * buffer, so its contents are overwritten by the next call.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PrivoTra;

/// <summary>Stateful PCM adapter for capture format changes.</summary>
public sealed class CapturePcmConverter
{
    private readonly object _gate = new object();
    private readonly byte[] _readBuffer = new byte[16 * 1024];
    private byte[] _scratch = Array.Empty<byte>();
    private WaveFormat? _source;
    private WaveFormat? _target;
    private BufferedWaveProvider? _input;
    private IWaveProvider? _output;

    /// <summary>
    /// A null current format never matches, so the first Initialize always builds state.
    /// </summary>
    private static bool Equivalent(WaveFormat? a, WaveFormat b)
        => a is not null && a.Encoding == b.Encoding && a.SampleRate == b.SampleRate
            && a.Channels == b.Channels && a.BitsPerSample == b.BitsPerSample;

    public void Reset()
    {
        lock (_gate)
        {
            _source = _target = null;
            _input = null;
            _output = null;
            _scratch = Array.Empty<byte>();
        }
    }

    public void Initialize(WaveFormat source, WaveFormat target)
    {
        lock (_gate)
        {
            // Unchanged formats keep the existing chain, so buffered samples and resampler state
            // carry over between calls.
            if (Equivalent(_source, source) && Equivalent(_target, target))
                return;
            _source = source;
            _target = target;
            _input = null;
            _output = null;
            // Pass-through case: _input stays null, and Convert reads that as the signal to copy
            // bytes unchanged.
            if (Equivalent(source, target))
                return;

            // The buffer holds two seconds, or longer if two seconds is under 64 KiB of source
            // data. On overflow it discards data rather than throwing, and ReadFully false lets
            // Read return only what is buffered, so the drain loop in Convert ends.
            _input = new BufferedWaveProvider(source,
                TimeSpan.FromSeconds(Math.Max(2.0, 64 * 1024.0 / source.AverageBytesPerSecond)))
            {
                ReadFully = false,
                DiscardOnBufferOverflow = true
            };
            ISampleProvider sample = _input.ToSampleProvider();
            if (source.Channels != target.Channels)
            {
                // A stereo target is the only channel change supported: mono input is duplicated,
                // and wider input goes through the multiplexer below.
                if (target.Channels != 2)
                    throw new NotSupportedException("Only stereo channel conversion is supported.");
                if (source.Channels == 1)
                {
                    sample = new MonoToStereoSampleProvider(sample);
                }
                else
                {
                    // Keeps only source channels 0 and 1 as left and right; any further channels
                    // are dropped.
                    var demux = new MultiplexingSampleProvider(new[] { sample }, 2);
                    demux.ConnectInputToOutput(0, 0);
                    demux.ConnectInputToOutput(1, 1);
                    sample = demux;
                }
            }
            if (sample.WaveFormat.SampleRate != target.SampleRate)
                sample = new WdlResamplingSampleProvider(sample, target.SampleRate);
            _output = sample.ToWaveProvider();
        }
    }

    public int Convert(byte[] buffer, int offset, int count, WaveFormat source, WaveFormat target, out byte[] result)
    {
        lock (_gate)
        {
            // A zero or negative count returns 0 without touching the formats or the chain.
            if (count <= 0)
            {
                result = _scratch;
                return 0;
            }
            // Initialize takes the same lock again, which Monitor allows on the owning thread.
            Initialize(source, target);
            int produced = 0;
            if (_input is null)
            {
                EnsureCapacity(count);
                Buffer.BlockCopy(buffer, offset, _scratch, 0, count);
                produced = count;
            }
            else
            {
                _input.AddSamples(buffer, offset, count);
                int read;
                // Reads until the chain returns 0, so each call returns all the output the new
                // input makes available.
                while ((read = _output!.Read(_readBuffer)) > 0)
                {
                    EnsureCapacity(produced + read);
                    Buffer.BlockCopy(_readBuffer, 0, _scratch, produced, read);
                    produced += read;
                }
            }
            result = _scratch;
            return produced;
        }
    }

    private void EnsureCapacity(int count)
    {
        if (_scratch.Length >= count)
            return;
        // Grows by doubling from at least 8 KiB while keeping existing bytes. Example: needing
        // 20000 bytes from empty goes 8192, 16384, then 32768.
        var next = Math.Max(8 * 1024, _scratch.Length);
        while (next < count)
            next = checked(next * 2);
        var grown = new byte[next];
        Buffer.BlockCopy(_scratch, 0, grown, 0, _scratch.Length);
        _scratch = grown;
    }
}
