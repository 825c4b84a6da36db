/*
 * Exercises PersistentAudioEngine as a 48 kHz stereo sample provider with no audio device
 * attached. Each test starts clips with PlayFile, then pulls fixed 10 ms blocks through
 * ISampleProvider.Read and counts or inspects the samples that come out. The test WAVs hold a
 * constant value or an index ramp, so each output sample can be traced back to its source frame.
 * The engine and the temp folder belong to one test instance; Dispose disposes the engine, then
 * deletes the folder.
 */
using System.ComponentModel;
using NAudio.Wave;
using Xunit;

namespace BroadcastPlayout.Tests
{
    /// <summary>
    /// The program bus without a device: the test reads the engine the way WASAPI would and
    /// looks at what comes out.
    /// </summary>
    public sealed class PlaybackHandleTests : IDisposable
    {
        private const int Rate = 48000;
        /// <summary>
        /// 960 samples are 480 stereo frames, and 480 frames at 48000 per second are 10 ms.
        /// </summary>
        private const int Block = 960; // 10 ms of stereo at 48 kHz, in samples

        private readonly string _dir = AudioTestFiles.NewTempDir();
        private readonly PersistentAudioEngine _engine = new PersistentAudioEngine(Rate, 2);

        public void Dispose()
        {
            _engine.Dispose();
            try { Directory.Delete(_dir, true); } catch { }
        }

        private string ConstantWav(string name, double seconds, float value, int rate = Rate, int channels = 2) =>
            AudioTestFiles.WriteFloatWav(Path.Combine(_dir, name), rate, channels, (int)(seconds * rate), (_, _) => value);

        /// <summary>Reads the bus for the given number of blocks and returns the samples.</summary>
        private float[] Pull(int blocks)
        {
            var bus = (ISampleProvider)_engine;
            var all = new float[blocks * Block];
            for (int b = 0; b < blocks; b++)
                Assert.Equal(Block, bus.Read(all, b * Block, Block)); // the bus never runs dry
            return all;
        }

        /// <summary>
        /// A frame counts as sounding on its left sample alone; the right channel is not examined.
        /// </summary>
        private static int SoundingFrames(float[] samples) =>
            Enumerable.Range(0, samples.Length / 2).Count(f => Math.Abs(samples[2 * f]) > 1e-6f);

        [Fact]
        public void Clip_plays_to_its_end_then_raises_ended_once_and_leaves_the_bus()
        {
            using var ended = new CountdownEvent(1);
            int calls = 0;
            _engine.PlayFile(ConstantWav("a.wav", 0.5, 0.25f), onPlaybackEnded: () => { Interlocked.Increment(ref calls); ended.Signal(); });

            // A 0.5 s clip is 24000 frames, and 60 blocks of 480 frames are 28800, enough to cover
            // the clip, its end and some silence.
            var out1 = Pull(60); // 0.6 s
            Assert.Equal(24000, SoundingFrames(out1));
            // The first 48000 samples are the clip's 24000 stereo frames, and each is 0.25 at the
            // default gain and master volume.
            Assert.All(out1.Take(48000), s => Assert.Equal(0.25f, s, 5));

            // The ended callback may come on another thread, so the test waits on the countdown;
            // the sleep then gives a second call time to show up before the count is checked.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(0, SoundingFrames(Pull(10)));
            Thread.Sleep(50);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void Trim_plays_from_in_point_to_out_point_and_loop_repeats_it()
        {
            // Each frame holds its own index / 48000, so a sample tells where in the file it came from.
            string path = AudioTestFiles.WriteFloatWav(Path.Combine(_dir, "ramp.wav"), Rate, 2, Rate / 2, (f, _) => (f + 1) / (float)Rate);

            // The span from 0.1 s to 0.2 s is frames 4800 to 9599, which is 4800 frames. The ramp
            // stores (f+1)/48000, so the first output sample is 4801/48000 and the last is
            // 9600/48000.
            _engine.PlayFile(path, startAt: TimeSpan.FromSeconds(0.1), stopAt: TimeSpan.FromSeconds(0.2));
            var once = Pull(20);
            Assert.Equal(4800, SoundingFrames(once));
            Assert.Equal(4801f / Rate, once[0], 6);
            Assert.Equal(9600f / Rate, once[2 * 4799], 6);

            var changed = new List<string?>();
            var looped = _engine.PlayFile(path, startAt: TimeSpan.FromSeconds(0.1), stopAt: TimeSpan.FromSeconds(0.2));
            ((INotifyPropertyChanged)looped).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            looped.LoopEnabled = true;
            looped.LoopEnabled = true; // no change, no event
            // 25 blocks are 12000 frames: two full 4800-frame passes plus 2400 frames of a third.
            // The second pass starts at output frame 4800 with 4801/48000 again.
            var loop = Pull(25); // 0.25 s: two and a half passes
            Assert.Equal(12000, SoundingFrames(loop));
            Assert.Equal(4801f / Rate, loop[2 * 4800], 6);
            // Setting LoopEnabled to true twice raises PropertyChanged only once, for the actual
            // change.
            Assert.Equal(new[] { "LoopEnabled" }, changed);

            // Turned off, the current pass finishes and the clip ends.
            looped.LoopEnabled = false;
            // The third pass is 2400 frames in, so 2400 frames remain and fit within these 10
            // blocks (4800 frames); after that comes silence.
            Assert.Equal(2400, SoundingFrames(Pull(10)));
            Assert.Equal(0, SoundingFrames(Pull(5)));
        }

        [Fact]
        public void Clip_gain_master_volume_and_vu_peaks_apply_to_the_bus()
        {
            float vuL = 0, vuR = 0;
            _engine.VuPeak += (l, r) => { vuL = l; vuR = r; };

            // Left 0.8, right 0.4, at -6.02 dB (x0.5) and master 0.5.
            string path = AudioTestFiles.WriteFloatWav(Path.Combine(_dir, "lr.wav"), Rate, 2, Rate, (_, c) => c == 0 ? 0.8f : 0.4f);
            // -6.0206 dB is a factor of 10^(-6.0206/20), about 0.5, so the left channel's 0.8
            // comes out as 0.4.
            var h = _engine.PlayFile(path, gainDb: -6.0206f);
            Assert.Equal(0.4f, Pull(1)[0], 4);

            _engine.MasterVolume = 0.5f;
            Pull(1); // the change is ramped over one block
            var steady = Pull(1);
            // With clip gain 0.5 and master 0.5, left is 0.8 x 0.25 = 0.2 and right is 0.4 x 0.25
            // = 0.1. The VU peaks report these post-master levels.
            Assert.Equal(0.2f, steady[0], 4);
            Assert.Equal(0.1f, steady[1], 4);
            Assert.Equal(0.2f, vuL, 4);
            Assert.Equal(0.1f, vuR, 4);

            h.SetGainDb(0f);
            var ramp = Pull(1);
            // Sample Block-2 is the block's last left sample, so a gain ramp from 0.5 up to 1 must
            // make it larger than the first.
            Assert.True(ramp[0] < ramp[Block - 2]); // rises across the block, no jump
            Assert.Equal(0.4f, Pull(1)[0], 4);
        }

        [Fact]
        public void Pause_holds_the_position_and_resume_continues_from_it()
        {
            var h = _engine.PlayFile(ConstantWav("p.wav", 0.1, 0.5f));
            // The clip is 0.1 s, or 4800 frames, and the four blocks before the pause play 1920 of
            // them.
            int played = SoundingFrames(Pull(4));

            h.Pause();
            Assert.True(h.IsPaused);
            Assert.Equal(0, SoundingFrames(Pull(20)));

            h.Resume();
            Assert.False(h.IsPaused);
            // 20 blocks (9600 frames) are more than the 2880 frames left, so the total must come
            // back to exactly 4800, with nothing skipped or repeated.
            played += SoundingFrames(Pull(20));
            Assert.Equal(4800, played);
        }

        [Fact]
        public void Stop_silences_at_once_without_the_ended_callback()
        {
            bool ended = false;
            var h = _engine.PlayFile(ConstantWav("s.wav", 0.2, 0.5f), onPlaybackEnded: () => ended = true);
            Pull(2);

            h.Stop();
            // The second Stop must not throw.
            h.Stop();
            Assert.Equal(0, SoundingFrames(Pull(30)));
            // The sleep gives any late ended callback time to run before the flag is checked.
            Thread.Sleep(50);
            Assert.False(ended);
        }

        [Fact]
        public void Mono_44100_file_is_converted_to_the_bus_format()
        {
            _engine.PlayFile(ConstantWav("m.wav", 0.5, 0.5f, rate: 44100, channels: 1));
            var out1 = Pull(60);

            // The resampler's filter softens the edges by a few frames.
            Assert.InRange(SoundingFrames(out1), 24000 - 100, 24000 + 100);
            // Frame 12000 lies mid-clip, well away from the softened edges. The mono value must
            // appear at 0.5 on both channels of the stereo frame.
            Assert.Equal(0.5f, out1[2 * 12000], 3);
            Assert.Equal(out1[2 * 12000], out1[2 * 12000 + 1]);
        }

        [Fact]
        public void Missing_file_throws_and_adds_nothing()
        {
            // Any exception type is accepted; the check that follows makes sure no half-added clip
            // is heard.
            Assert.ThrowsAny<Exception>(() => _engine.PlayFile(Path.Combine(_dir, "none.wav")));
            Assert.Equal(0, SoundingFrames(Pull(2)));
        }
    }
}
