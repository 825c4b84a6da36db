using NAudio.Wave;
using Xunit;

namespace BroadcastPlayout.Tests;

public sealed class WaveformTests : IDisposable
{
    // A 100 Hz sine at 6400 Hz: 64 frames a period, shifted half a frame so no sample is zero.
    // Channel 0 then changes sign at every multiple of 32 frames (frame 0 has no previous sample).
    private const int Rate = 6400;
    private readonly string _dir = Directory.CreateTempSubdirectory("bp-wave-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static float Sine(int n) => (float)Math.Sin(2 * Math.PI * (n + 0.5) / 64);

    private string WriteWav(int channels, int frames, Func<int, int, float> sample)
    {
        var path = Path.Combine(_dir, $"clip{channels}x{frames}.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(Rate, 16, channels));
        for (int n = 0; n < frames; n++)
            for (int c = 0; c < channels; c++)
                writer.WriteSample(sample(n, c));
        return path;
    }

    private static double[] Crossings(int every, int count) =>
        Enumerable.Range(1, count).Select(k => every * k / (double)Rate).ToArray();

    [Fact]
    public void Waveform_popup_gets_peaks_and_zero_crossings_of_a_clip()
    {
        // 16 s, loud then half as loud: 1600 peak points of one period each.
        const int frames = 1600 * 64;
        var path = WriteWav(1, frames, (n, _) => (n < frames / 2 ? 0.8f : 0.4f) * Sine(n));

        // The two calls WaveformPopup makes.
        var data = WaveformBuilder.Build(path, targetPoints: 1600, maxZeroCrossings: 100000, zeroStrideFrames: 8);
        var snaps = ZeroCrossingBuilder.BuildZeroCrossings(path, 20000, 64);

        Assert.Equal(1600, data.Peaks.Length);
        Assert.All(data.Peaks.Take(800), p => Assert.Equal(1.0, p, 0.002));
        Assert.All(data.Peaks.Skip(800), p => Assert.Equal(0.5, p, 0.002));
        Assert.Equal(Crossings(32, frames / 32 - 1), data.ZeroCrossingsSec);
        // The first crossing of each 64-frame window: frame 32, then every multiple of 64.
        Assert.Equal(Crossings(32, 1).Concat(Crossings(64, frames / 64 - 1)), snaps);
    }

    [Fact]
    public void Crossings_off_the_stride_are_kept_one_per_window()
    {
        // A 66-frame period: channel 0 changes sign every 33 frames, never on a multiple of 64
        // until frame 2112.
        const int frames = 1600 * 66;
        var path = WriteWav(1, frames, (n, _) => 0.5f * (float)Math.Sin(2 * Math.PI * (n + 0.5) / 66));
        var firstPerWindow = Enumerable.Range(1, frames / 33 - 1).Select(k => 33 * k)
            .GroupBy(f => f / 64).Select(g => g.First() / (double)Rate).ToArray();

        Assert.Equal(firstPerWindow, WaveformBuilder.Build(path, zeroStrideFrames: 64).ZeroCrossingsSec);
        Assert.Equal(firstPerWindow, ZeroCrossingBuilder.BuildZeroCrossings(path));
    }

    [Fact]
    public void Peaks_span_all_channels_crossings_follow_channel_0_and_limits_hold()
    {
        // Channel 0: quiet sine. Channel 1: loud and steady (never crosses) for the first half only.
        const int frames = 200 * 64;
        var path = WriteWav(2, frames, (n, c) => c == 0 ? 0.3f * Sine(n) : n < frames / 2 ? 0.9f : 0f);

        // Fewer than 200 points and a stride below 1 are raised to those minimums.
        var data = WaveformBuilder.Build(path, targetPoints: 50, maxZeroCrossings: 10, zeroStrideFrames: 0);
        var snaps = ZeroCrossingBuilder.BuildZeroCrossings(path, maxCrossings: 5, strideSamples: 32);

        Assert.Equal(200, data.Peaks.Length);
        Assert.All(data.Peaks.Take(100), p => Assert.Equal(1.0, p, 0.002));
        Assert.All(data.Peaks.Skip(100), p => Assert.Equal(0.3 / 0.9, p, 0.002));
        // A cap below the clip's crossings widens the window so the kept ones span the clip:
        // windows of 1280 and 2560 frames, the first crossing of each.
        Assert.Equal(Crossings(32, 1).Concat(Crossings(1280, 9)), data.ZeroCrossingsSec);
        Assert.Equal(Crossings(32, 1).Concat(Crossings(2560, 4)), snaps);
    }

    [Fact]
    public void Empty_clip_gives_no_peaks_and_no_crossings()
    {
        var path = WriteWav(1, 0, (_, _) => 0f);

        var data = WaveformBuilder.Build(path);

        Assert.Empty(data.Peaks);
        Assert.Empty(data.ZeroCrossingsSec);
        Assert.Empty(ZeroCrossingBuilder.BuildZeroCrossings(path));
    }
}
