using System;
using System.Collections.Generic;
using System.IO;

namespace WaveForm
{
    /// <summary>
    /// Reads the peaks a waveform view shows. Zoom 1 shows the whole recording and zoom z shows
    /// 1/z of it; position (0..1) is where that window starts, as a fraction of the recording, kept
    /// so that the window ends inside it.
    /// </summary>
    public static class WaveForm
    {
        /// <summary>
        /// About how many points GetSpkData gives a channel.
        /// </summary>
        private const int Points = 1000;

        /// <summary>
        /// Fills max and min, per channel, with about 1000 peaks of the window that zoom and
        /// position select; each point is the extreme of the peak blocks it covers.
        /// </summary>
        public static void GetSpkData(Stream spk, short channels, int zoom, double position, IList<IList<short>> max, IList<IList<short>> min)
        {
            int blockBytes = channels * 4;
            long blocks = spk.Length / blockBytes;
            long first, count;
            Window(blocks, zoom, position, out first, out count);
            long perPoint = Math.Max(1, count / Points);

            var block = new byte[blockBytes * perPoint];
            lock (spk)
            {
                spk.Position = first * blockBytes;
                for (long done = 0; done < count; done += perPoint)
                {
                    int want = (int)Math.Min(perPoint, count - done) * blockBytes;
                    int read = 0, n;
                    while (read < want && (n = spk.Read(block, read, want - read)) > 0)
                        read += n;
                    if (read < blockBytes)
                        break;
                    for (int c = 0; c < channels; c++)
                    {
                        short high = short.MinValue, low = short.MaxValue;
                        for (int b = 0; b + blockBytes <= read; b += blockBytes)
                        {
                            high = Math.Max(high, BitConverter.ToInt16(block, b + c * 4));
                            low = Math.Min(low, BitConverter.ToInt16(block, b + c * 4 + 2));
                        }
                        max[c].Add(high);
                        min[c].Add(low);
                    }
                }
            }
        }

        /// <summary>
        /// The fraction of the whole recording under a pointer at mouseFraction (0..1) of the
        /// window that zoom and position select.
        /// </summary>
        public static double GetSpkDataPosition(long spkLength, short channels, int zoom, double position, double mouseFraction)
        {
            return WindowStart(zoom, position) + mouseFraction / zoom;
        }

        private static double WindowStart(int zoom, double position)
        {
            return Math.Max(0, Math.Min(position, 1 - 1d / zoom));
        }

        private static void Window(long blocks, int zoom, double position, out long first, out long count)
        {
            count = (long)Math.Ceiling(blocks / (double)zoom);
            first = Math.Min((long)Math.Round(WindowStart(zoom, position) * blocks), blocks - count);
        }
    }
}
