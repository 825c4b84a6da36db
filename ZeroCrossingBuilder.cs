using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace BroadcastPlayout
{
    /// <summary>
    /// This scans channel 0 for sign changes and returns their times in seconds in ascending order,
    /// which is what binary-search snapping needs.
    /// </summary>
    public static class ZeroCrossingBuilder
    {
        public static double[] BuildZeroCrossings(
            string filePath,
            int maxCrossings = 20000,
            int strideSamples = 64)
        {
            var crossings = new List<double>(capacity: Math.Min(maxCrossings, 4096));

            using var reader = new AudioFileReader(filePath);

            int sr = reader.WaveFormat.SampleRate;
            int ch = reader.WaveFormat.Channels;

            const int frames = 4096;
            var buffer = new float[frames * ch];

            // streaming state: previous mono sample across buffer boundaries
            float prev = 0f;
            bool hasPrev = false;

            // global mono sample index (for stride gating across buffers)
            long gSample = 0;

            // One crossing is kept per window of strideSamples samples; on a long file the window
            // widens so that the cap spans the whole file.
            long window = Math.Max(strideSamples, (reader.Length / 4 / ch + maxCrossings - 1) / maxCrossings);
            long lastWindow = -1;

            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                int framesRead = read / ch;
                for (int i = 0; i < framesRead; i++)
                {
                    float cur = buffer[i * ch]; // channel 0

                    if (hasPrev)
                    {
                        // Zero counts as a start point on both sides. A sample of exactly 0
                        // followed by a nonzero sample counts as a crossing.
                        bool zeroCross = (prev <= 0f && cur > 0f) || (prev >= 0f && cur < 0f);

                        if (zeroCross)
                        {
                            // decimate: only the first crossing in each window is stored
                            if (gSample / window != lastWindow)
                            {
                                lastWindow = gSample / window;
                                double tSec = gSample / (double)sr;
                                crossings.Add(tSec);

                                if (crossings.Count >= maxCrossings)
                                    return crossings.ToArray(); // cap to keep memory tiny
                            }
                        }
                    }

                    prev = cur;
                    hasPrev = true;
                    gSample++;
                }
            }

            return crossings.ToArray();
        }
    }
}
