using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Builds small PCM WAV files in memory for the tests.
    /// </summary>
    static class TestWav
    {
        /// <summary>
        /// A 16-bit PCM WAV; when bext is given it is written as a bext chunk before the data.
        /// </summary>
        public static byte[] Build(short channels, int sampleRate, byte[] samples, byte[] bext = null, short bitsPerSample = 16)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write(channels);
            w.Write(sampleRate);
            w.Write(sampleRate * channels * bitsPerSample / 8);
            w.Write((short)(channels * bitsPerSample / 8));
            w.Write(bitsPerSample);
            if (bext != null)
            {
                w.Write(Encoding.ASCII.GetBytes("bext"));
                w.Write(bext.Length);
                w.Write(bext);
            }
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length);
            w.Write(samples);
            w.Flush();
            byte[] result = ms.ToArray();
            BitConverter.GetBytes(result.Length - 8).CopyTo(result, 4);
            return result;
        }

        /// <summary>
        /// 16-bit little-endian bytes of the given sample values.
        /// </summary>
        public static byte[] Samples(params short[] values)
        {
            var bytes = new byte[values.Length * 2];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// A stereo 16-bit ramp: frame i holds (i, -i) scaled by step.
        /// </summary>
        public static byte[] StereoRamp(int frames, short step)
        {
            var values = new short[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                values[2 * i] = (short)(i * step);
                values[2 * i + 1] = (short)(-i * step);
            }
            return Samples(values);
        }

        public static string WriteTemp(byte[] content, string extension = ".wav")
        {
            string path = Path.Combine(Path.GetTempPath(), "daldara-test-" + Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(path, content);
            return path;
        }
    
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// The bytes of a file a device stand-in may still be writing.
        /// </summary>
        public static byte[] ReadShared(string path)
        {
            if (!File.Exists(path))
                return new byte[0];
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var ms = new MemoryStream();
                f.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
