using NAudio.Wave;

namespace BroadcastPlayout.Tests
{
    /// <summary>
    /// Short WAV files made on the fly for the audio tests; nothing binary is committed.
    /// </summary>
    internal static class AudioTestFiles
    {
        /// <summary>
        /// A 32-bit float WAV; sample(frame, channel) gives each value, so tests can read back
        /// exact numbers.
        /// </summary>
        public static string WriteFloatWav(string path, int sampleRate, int channels, int frames, Func<int, int, float> sample)
        {
            using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
            var buf = new float[frames * channels];
            for (int f = 0; f < frames; f++)
                for (int c = 0; c < channels; c++)
                    buf[f * channels + c] = sample(f, c);
            w.WriteSamples(buf, 0, buf.Length);
            return path;
        }

        /// <summary>A 16-bit PCM sine, the kind of file an import brings in.</summary>
        public static string WriteSineWav16(string path, int sampleRate, int channels, double seconds, double amplitude, double hz = 1000)
        {
            int frames = (int)(seconds * sampleRate);
            using var w = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels));
            var buf = new float[frames * channels];
            for (int f = 0; f < frames; f++)
                for (int c = 0; c < channels; c++)
                    buf[f * channels + c] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * f / sampleRate));
            w.WriteSamples(buf, 0, buf.Length);
            return path;
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bp-audio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
