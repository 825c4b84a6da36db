using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcastPlayout
{
    /// <summary>
    /// The program bus: one WASAPI output that is opened once and kept running, with a mixer
    /// behind it. Each clip is added to the mixer as a PlaybackHandle, so starting a clip never
    /// reopens the device. The mixer returns silence when nothing plays, which keeps the device
    /// fed between clips.
    /// </summary>
    public sealed class PersistentAudioEngine : ISampleProvider, IDisposable
    {
        // Same latency as the other WASAPI outputs of the program.
        private const int LatencyMs = 200;

        private readonly WaveFormat _format;
        private readonly MixingSampleProvider _mixer;
        private readonly WasapiOut? _output;

        private volatile float _masterVolume = 1f;
        // Only the audio thread reads and writes this; it follows _masterVolume one buffer late.
        private float _appliedMasterVolume = 1f;
        private bool _disposed;

        /// <summary>
        /// Raised for every buffer the device pulls, on the audio thread, with the peak of the
        /// left and right channel after the master volume (0..1 for clean audio). A mono engine
        /// reports the same peak twice.
        /// </summary>
        public event Action<float, float>? VuPeak;

        /// <summary>
        /// Opens the device in shared mode and starts it. A null device means the default render
        /// device. The mixer runs at sampleRate and channels; clips in other formats are converted.
        /// </summary>
        public PersistentAudioEngine(MMDevice? device, bool useEventSync, int sampleRate, int channels)
            : this(sampleRate, channels)
        {
            _output = device != null
                ? new WasapiOut(device, AudioClientShareMode.Shared, useEventSync, LatencyMs)
                : new WasapiOut(AudioClientShareMode.Shared, useEventSync, LatencyMs);

            try
            {
                _output.Init(new SampleToWaveProvider(this));
                _output.Play();
            }
            catch
            {
                _output.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The mixer without a device. Whoever reads the engine as an ISampleProvider plays the
        /// part of the device; the tests do this.
        /// </summary>
        internal PersistentAudioEngine(int sampleRate, int channels)
        {
            _format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
            _mixer = new MixingSampleProvider(_format) { ReadFully = true };
        }

        /// <summary>
        /// Linear gain on the whole bus, 1 = unity. Fades step this
        /// down and set it back to 1 afterwards. A change is ramped over the next buffer, so the
        /// steps of a fade do not click.
        /// </summary>
        public float MasterVolume
        {
            get => _masterVolume;
            set => _masterVolume = value;
        }

        WaveFormat ISampleProvider.WaveFormat => _format;

        /// <summary>
        /// Starts a clip on the bus and returns its handle. The clip plays from startAt and stops
        /// at stopAt (or the end of the file); gainDb is the clip's own gain. onPlaybackEnded runs
        /// once, on a pool thread, when the clip runs out by itself; Stop and Dispose do not raise
        /// it. Throws if the file cannot be opened.
        /// </summary>
        public PlaybackHandle PlayFile(
            string filePath,
            float gainDb = 0f,
            TimeSpan startAt = default,
            TimeSpan? stopAt = null,
            Action? onPlaybackEnded = null)
        {
            var handle = new PlaybackHandle(this, filePath, gainDb, startAt, stopAt, onPlaybackEnded);
            _mixer.AddMixerInput(handle);
            return handle;
        }

        int ISampleProvider.Read(float[] buffer, int offset, int count)
        {
            // ReadFully: always a full buffer, silence where no clip plays.
            int read = _mixer.Read(buffer, offset, count);

            ApplyGainRamp(buffer, offset, read, _format.Channels, ref _appliedMasterVolume, _masterVolume);

            var vu = VuPeak;
            if (vu != null)
            {
                int ch = _format.Channels;
                float left = 0f, right = 0f;
                for (int i = 0; i + ch <= read; i += ch)
                {
                    float l = Math.Abs(buffer[offset + i]);
                    float r = ch > 1 ? Math.Abs(buffer[offset + i + 1]) : l;
                    if (l > left) left = l;
                    if (r > right) right = r;
                }
                vu(left, right);
            }

            return read;
        }

        /// <summary>
        /// Stops the device first, so nothing reads while the clips are closed. Clips still on
        /// the bus are stopped without their ended callbacks.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try { _output?.Stop(); } catch { }
            try { _output?.Dispose(); } catch { }

            foreach (var handle in _mixer.MixerInputs.OfType<PlaybackHandle>().ToList())
                handle.Stop();
            _mixer.RemoveAllMixerInputs();
        }

        /// <summary>
        /// Multiplies the samples by a gain that moves linearly from current to target across the
        /// frames given, then leaves current at target. For example, going from 1 to 0.5 over 4
        /// frames gives 0.875, 0.75, 0.625 and 0.5.
        /// </summary>
        private static void ApplyGainRamp(float[] buffer, int offset, int count, int channels, ref float current, float target)
        {
            int frames = count / channels;
            if (frames <= 0) return;

            if (current == target)
            {
                if (target != 1f)
                    for (int i = 0; i < count; i++) buffer[offset + i] *= target;
                return;
            }

            float step = (target - current) / frames;
            int n = offset;
            for (int f = 1; f <= frames; f++)
            {
                float g = current + step * f;
                for (int c = 0; c < channels; c++) buffer[n++] *= g;
            }
            current = target;
        }

        private void Remove(PlaybackHandle handle) => _mixer.RemoveMixerInput(handle);

        /// <summary>
        /// One clip on the bus. The UI holds it to pause, resume, stop, loop and change the gain
        /// of the clip that plays.
        /// </summary>
        public sealed class PlaybackHandle : ISampleProvider, INotifyPropertyChanged
        {
            private readonly PersistentAudioEngine _engine;
            private readonly object _sync = new object();
            private readonly AudioFileReader _reader;
            private readonly ISampleProvider _source;
            private readonly int _channels;
            private readonly TimeSpan _startAt;
            // Length of the trimmed range in engine frames, or -1 when the clip runs to the end
            // of the file.
            private readonly long _rangeFrames;
            private long _framesLeft;
            private Action? _onPlaybackEnded;

            private volatile bool _paused;
            private volatile bool _loopEnabled;
            private volatile float _gain;
            private float _appliedGain;
            // Ended means the clip ran out by itself; stopped means Stop or Dispose ended it.
            private bool _ended;
            private bool _stopped;

            public event PropertyChangedEventHandler? PropertyChanged;

            internal PlaybackHandle(PersistentAudioEngine engine, string filePath, float gainDb,
                TimeSpan startAt, TimeSpan? stopAt, Action? onPlaybackEnded)
            {
                _engine = engine;
                _onPlaybackEnded = onPlaybackEnded;

                var format = engine._format;
                _channels = format.Channels;

                _reader = new AudioFileReader(filePath);
                try
                {
                    if (startAt < TimeSpan.Zero) startAt = TimeSpan.Zero;
                    _startAt = startAt;
                    if (startAt > TimeSpan.Zero) _reader.CurrentTime = startAt;

                    // Channels first, then the rate: mono is copied to both sides, stereo to mono
                    // is averaged, and other layouts keep their first channels.
                    ISampleProvider source = _reader;
                    int srcChannels = source.WaveFormat.Channels;
                    if (srcChannels == 2 && _channels == 1)
                        source = new StereoToMonoSampleProvider(source);
                    else if (srcChannels != _channels)
                        source = new MultiplexingSampleProvider(new[] { source }, _channels);

                    if (source.WaveFormat.SampleRate != format.SampleRate)
                        source = new WdlResamplingSampleProvider(source, format.SampleRate);

                    _source = source;
                }
                catch
                {
                    _reader.Dispose();
                    throw;
                }

                // Counted in engine frames, e.g. in 0:05 and out 0:35 at 48000 Hz gives
                // 1,440,000 frames.
                _rangeFrames = stopAt.HasValue
                    ? Math.Max(0L, (long)Math.Round((stopAt.Value - startAt).TotalSeconds * format.SampleRate))
                    : -1L;
                _framesLeft = _rangeFrames;

                _gain = _appliedGain = DbToGain(gainDb);
            }

            public bool IsPaused => _paused;

            /// <summary>
            /// When on, the clip starts again from its in-point instead of ending, until this is
            /// turned off or the clip is stopped. Turning it off mid-pass lets the pass finish.
            /// </summary>
            public bool LoopEnabled
            {
                get => _loopEnabled;
                set
                {
                    if (_loopEnabled == value) return;
                    _loopEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoopEnabled)));
                }
            }

            /// <summary>
            /// Holds the clip where it is; the bus plays silence for it until Resume.
            /// </summary>
            public void Pause() => _paused = true;

            public void Resume() => _paused = false;

            /// <summary>
            /// The clip's gain in dB, e.g. -6 halves the level. Ramped over the next buffer.
            /// </summary>
            public void SetGainDb(float gainDb) => _gain = DbToGain(gainDb);

            /// <summary>
            /// Takes the clip off the bus at once and closes its file. The ended callback is not
            /// raised. Stopping twice, or after the end, does nothing.
            /// </summary>
            public void Stop()
            {
                lock (_sync)
                {
                    if (_stopped) return;
                    _stopped = true;
                    _onPlaybackEnded = null;
                    if (!_ended) _reader.Dispose();
                }

                // Outside the handle lock: the audio thread takes the mixer's lock before this
                // one, so taking them in the other order could deadlock.
                _engine.Remove(this);
            }

            WaveFormat ISampleProvider.WaveFormat => _engine._format;

            int ISampleProvider.Read(float[] buffer, int offset, int count)
            {
                lock (_sync)
                {
                    if (_stopped || _ended) return 0;

                    if (_paused)
                    {
                        Array.Clear(buffer, offset, count);
                        return count;
                    }

                    int filled = 0;
                    bool rewound = false;
                    while (filled < count)
                    {
                        int want = count - filled;
                        if (_framesLeft >= 0)
                            want = (int)Math.Min(want, _framesLeft * _channels);

                        int read = want > 0 ? _source.Read(buffer, offset + filled, want) : 0;
                        if (read > 0)
                        {
                            filled += read;
                            if (_framesLeft >= 0) _framesLeft -= read / _channels;
                            rewound = false;
                            continue;
                        }

                        // The out-point or the end of the file. A loop goes back to the in-point;
                        // a range that gives nothing right after a rewind ends instead of spinning.
                        if (_loopEnabled && !rewound)
                        {
                            _reader.CurrentTime = _startAt;
                            _framesLeft = _rangeFrames;
                            rewound = true;
                            continue;
                        }
                        break;
                    }

                    ApplyGainRamp(buffer, offset, filled, _channels, ref _appliedGain, _gain);

                    if (filled < count)
                    {
                        _ended = true;
                        _reader.Dispose();

                        var ended = _onPlaybackEnded;
                        _onPlaybackEnded = null;
                        if (ended != null)
                        {
                            // Off the audio thread, so a slow or throwing callback cannot stall
                            // the device or take the process down.
                            ThreadPool.QueueUserWorkItem(_ =>
                            {
                                try { ended(); }
                                catch (Exception ex) { Debug.WriteLine("PlaybackHandle ended callback: " + ex); }
                            });
                        }
                    }

                    return filled;
                }
            }

            private static float DbToGain(float db) => (float)Math.Pow(10.0, db / 20.0);
        }
    }
}
