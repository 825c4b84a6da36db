/*
 * Drives FfmpegUtil's import conversion and two-pass loudness normalisation through the ffmpeg
 * found on the PATH. Each test instance writes sine WAVs into its own temp folder, and Dispose
 * removes that folder. Output format and length are checked with NAudio readers, and loudness is
 * checked by a separate ffmpeg ebur128 run. A theory checks the targets and labels that
 * LoudnessPresetMap gives each preset.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using BelteLin.Audio;
using NAudio.Wave;
using Xunit;

namespace BroadcastPlayout.Tests
{
    /// <summary>
    /// Import conversion and loudness normalisation with the real ffmpeg (Debian's package).
    /// </summary>
    public sealed class FfmpegUtilTests : IDisposable
    {
        private readonly string _dir = AudioTestFiles.NewTempDir();

        public void Dispose()
        {
            // Cleanup errors are swallowed, so a file still held open cannot turn a passing test
            // into a failure.
            try { Directory.Delete(_dir, true); } catch { }
        }

        private string P(string name) => Path.Combine(_dir, name);

        /// <summary>Integrated loudness as ffmpeg's ebur128 filter measures it.</summary>
        private static double MeasureLufs(string path)
        {
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { "-hide_banner", "-nostdin", "-i", path, "-af", "ebur128", "-f", "null", "-" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Standard error is read to its end before WaitForExit, because waiting first could
            // block once ffmpeg fills the redirected pipe.
            string log = p.StandardError.ReadToEnd();
            p.WaitForExit();
            // ebur128 prints an I: value while it runs and again in its summary, so the last match
            // is the figure for the whole file.
            var m = Regex.Matches(log, @"I:\s+(-?[\d.]+) LUFS");
            // Parsed with the invariant culture because ffmpeg writes a dot as the decimal
            // separator.
            return double.Parse(m[^1].Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Convert_makes_a_plain_48k_stereo_16_bit_wav_of_the_same_length()
        {
            Assert.True(FfmpegUtil.IsFfmpegAvailable());
            // One second of mono at 44.1 kHz, so the output must change both its rate and its
            // channel count.
            string src = AudioTestFiles.WriteSineWav16(P("in.wav"), 44100, 1, 1.0, 0.3);

            FfmpegUtil.ConvertToBroadcastWav(src, P("out.wav"));

            using (var r = new AudioFileReader(P("out.wav")))
            {
                Assert.Equal(48000, r.WaveFormat.SampleRate);
                Assert.Equal(2, r.WaveFormat.Channels);
                // A 10 ms tolerance allows for the few frames that resampling from 44100 to 48000
                // can add or drop.
                Assert.InRange(r.TotalTime.TotalSeconds, 0.99, 1.01);
            }
            // Plain PCM, not the extensible header AudioFileReader cannot read off Windows' ACM.
            using (var w = new WaveFileReader(P("out.wav")))
                Assert.Equal(WaveFormatEncoding.Pcm, w.WaveFormat.Encoding);
            Assert.False(File.Exists(P("out.wav.part")));
        }

        [Fact]
        public void Normalize_brings_a_quiet_tone_to_minus_16_as_48k_stereo()
        {
            string src = AudioTestFiles.WriteSineWav16(P("in.wav"), 44100, 1, 3.0, 0.02);
            // Amplitude 0.02 must start outside the -18 to -14 window, or the normalisation check
            // below would prove nothing.
            Assert.NotInRange(MeasureLufs(src), -18.0, -14.0);

            FfmpegUtil.NormalizeTwoPass(src, P("norm.wav"), -16, -1.0);

            // One LU either side of the -16 target is accepted.
            Assert.InRange(MeasureLufs(P("norm.wav")), -17.0, -15.0);
            using var r = new AudioFileReader(P("norm.wav"));
            Assert.Equal(48000, r.WaveFormat.SampleRate);
            Assert.Equal(2, r.WaveFormat.Channels);
        }

        [Fact]
        public void Unreadable_input_throws_and_leaves_no_output()
        {
            File.WriteAllText(P("bad.wav"), "not audio");

            // Text posing as a WAV must make both entry points throw InvalidOperationException,
            // and neither may leave the final file or its .part file.
            Assert.Throws<InvalidOperationException>(() => FfmpegUtil.ConvertToBroadcastWav(P("bad.wav"), P("out.wav")));
            Assert.Throws<InvalidOperationException>(() => FfmpegUtil.NormalizeTwoPass(P("bad.wav"), P("out.wav"), -16, -1.0));
            Assert.False(File.Exists(P("out.wav")));
            Assert.False(File.Exists(P("out.wav.part")));
        }

        [Theory]
        [InlineData(LoudnessTargetPreset.StreamingMinus16, -16, false)]
        [InlineData(LoudnessTargetPreset.EbuR128Minus23, -23, false)]
        [InlineData(LoudnessTargetPreset.AtscMinus24, -24, false)]
        [InlineData(LoudnessTargetPreset.ConvertOnly, -16, true)]
        public void Presets_map_to_their_targets_and_labels(LoudnessTargetPreset preset, int lufs, bool convertOnly)
        {
            Assert.Equal(lufs, LoudnessPresetMap.ToIntegratedLufs(preset));
            Assert.Equal(convertOnly, LoudnessPresetMap.IsConvertOnly(preset));
            // ConvertOnly still maps to -16, so its label is checked for "Convert" rather than for
            // the number, which is formatted culture-invariantly.
            Assert.Contains(convertOnly ? "Convert" : lufs.ToString(CultureInfo.InvariantCulture), LoudnessPresetMap.ToLabel(preset));
        }
    }
}
