/*
 * Reads an audio file once and reduces it to a fixed number of normalized peak values and a capped
 * list of zero-crossing times. Build decodes samples as floats, keeps a running maximum over each
 * bucket of frames and, in the same loop, records at most one crossing of the first channel per
 * window of frames. Peaks are then scaled so the loudest bucket becomes 1, and the crossing list
 * is trimmed to the cap.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace BroadcastPlayout;

public static class WaveformBuilder
{
    public sealed class WaveformData
    {
        public float[] Peaks { get; init; } = Array.Empty<float>();
        /// <summary>
        /// Times in seconds, in ascending order because frames are scanned in order.
        /// </summary>
        public double[] ZeroCrossingsSec { get; init; } = Array.Empty<double>();
    }

    /// <summary>
    /// Streams the file once and returns:
    /// - Peaks: normalized 0..1, length ~= targetPoints
    /// - ZeroCrossingsSec: seconds where audio crosses 0 (rising/falling), strided + capped
    /// </summary>
    public static WaveformData Build(
    string filePath,
    int targetPoints = 1600,
    int maxZeroCrossings = 20000,
    int zeroStrideFrames = 64)
    {
        // At least 200 buckets are built, whatever the caller asks for.
        if (targetPoints < 200) targetPoints = 200;
        if (zeroStrideFrames < 1) zeroStrideFrames = 1;

        using var reader = new AudioFileReader(filePath);

        int ch = reader.WaveFormat.Channels;
        int sr = reader.WaveFormat.SampleRate;

        // AudioFileReader delivers 32-bit float samples and its Length counts bytes of that
        // output, so dividing by 4 gives samples and dividing by channels gives frames.
        long totalSamples = reader.Length / 4;
        long totalFrames = (ch > 0) ? (totalSamples / ch) : totalSamples;
        if (totalFrames <= 0)
            return new WaveformData();

        // Integer division rounds down, so the buckets fill before the end and reading stops
        // there, e.g. 10,000,500 frames over 1600 points gives 6250 frames each and the last 500
        // frames are never read; with fewer frames than points each bucket is one frame.
        long framesPerPoint = Math.Max(1, totalFrames / targetPoints);

        // One crossing is kept per window of zeroStrideFrames frames; on a long track the window
        // widens so that the cap spans the whole track.
        long zeroWindow = Math.Max(zeroStrideFrames, (totalFrames + maxZeroCrossings - 1) / Math.Max(1, maxZeroCrossings));
        // Window index of the last kept crossing, starting at -1 so the first window can record.
        // For example, 7,938,000 frames with a cap of 20000 give a window of 397 frames.
        long lastZeroWindow = -1;

        var peaks = new float[targetPoints];
        float cur = 0f;
        int pointIndex = 0;

        const int bufferFrames = 8192;
        // Sized in whole frames, so baseIdx below points at channel 0 of each frame.
        var buffer = new float[bufferFrames * Math.Max(1, ch)];

        var zeroList = new List<double>(Math.Min(maxZeroCrossings, 4096));

        bool hasPrev = false;
        float prev = 0f;
        long frameIndex = 0;

        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            int frames = (ch > 0) ? (read / ch) : read;

            for (int f = 0; f < frames; f++)
            {
                int baseIdx = (ch > 0) ? (f * ch) : f;

                // ---- zero crossing uses channel 0 ----
                float s0 = buffer[baseIdx];

                if (hasPrev)
                {
                    // A sample of exactly zero followed by a nonzero one counts as a crossing, but
                    // two zeros in a row do not.
                    bool rising = (prev <= 0f && s0 > 0f);
                    bool falling = (prev >= 0f && s0 < 0f);

                    // Only the first crossing inside each window is kept, timed at the sample just
                    // after the sign change.
                    if ((rising || falling) && frameIndex / zeroWindow != lastZeroWindow)
                    {
                        lastZeroWindow = frameIndex / zeroWindow;
                        zeroList.Add(frameIndex / (double)sr);
                    }
                }

                prev = s0;
                hasPrev = true;

                // ---- peaks across all channels ----
                float maxAbs = 0f;
                if (ch > 0)
                {
                    for (int c = 0; c < ch; c++)
                    {
                        float s = buffer[baseIdx + c];
                        float a = s < 0 ? -s : s;
                        if (a > maxAbs) maxAbs = a;
                    }
                }
                else
                {
                    float a = s0 < 0 ? -s0 : s0;
                    maxAbs = a;
                }

                if (maxAbs > cur) cur = maxAbs;

                frameIndex++;

                // Closing a bucket resets cur; once every bucket is filled the breaks here and
                // below leave both loops.
                if (frameIndex % framesPerPoint == 0)
                {
                    if (pointIndex < peaks.Length) peaks[pointIndex] = cur;
                    pointIndex++;
                    cur = 0f;

                    if (pointIndex >= peaks.Length) break;
                }
            }

            // Buckets still empty after reading get the partial maximum left in cur, which is 0
            // when the last frame closed a bucket.
            if (pointIndex >= peaks.Length) break;
        }

        // fill remaining peak buckets
        for (int i = pointIndex; i < peaks.Length; i++)
            peaks[i] = cur;

        // normalize
        float max = 0f;
        for (int i = 0; i < peaks.Length; i++)
            if (peaks[i] > max) max = peaks[i];

        // Dividing by the loudest bucket maps it to 1, e.g. peaks 0.5 and 0.25 become 1 and 0.5;
        // near-silent audio stays unscaled instead of being divided by a tiny value.
        if (max > 1e-5f)
        {
            for (int i = 0; i < peaks.Length; i++)
                peaks[i] /= max;
        }

        // clamp zero crossings (still linear-time)
        if (zeroList.Count > maxZeroCrossings)
            zeroList.RemoveRange(maxZeroCrossings, zeroList.Count - maxZeroCrossings);

        // When the reader yields the frames its Length predicts, the window sizing already keeps
        // crossings within the cap; the trim above bounds the list otherwise.
        return new WaveformData
        {
            Peaks = peaks,
            ZeroCrossingsSec = zeroList.ToArray()
        };
    }
}
