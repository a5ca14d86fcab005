using System;
using System.IO;
using System.Linq;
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
        /// A 16-bit PCM WAV; when bext is given it is written as a bext chunk before the data,
        /// padded to an even length.
        /// </summary>
        public static byte[] Build(short channels, int sampleRate, byte[] samples, byte[] bext = null, short bitsPerSample = 16)
        {
            byte[] fmt = Fmt(1, channels, sampleRate, bitsPerSample);
            byte[] data = Chunk("data", samples);
            return bext == null ? Riff(fmt, data) : Riff(fmt, Chunk("bext", bext), data);
        }

        /// <summary>
        /// A RIFF WAVE file of the given chunks.
        /// </summary>
        public static byte[] Riff(params byte[][] chunks)
        {
            var ms = new MemoryStream();
            ms.Write(Encoding.ASCII.GetBytes("RIFF"), 0, 4);
            ms.Write(BitConverter.GetBytes(4 + chunks.Sum(c => c.Length)), 0, 4);
            ms.Write(Encoding.ASCII.GetBytes("WAVE"), 0, 4);
            foreach (byte[] chunk in chunks)
                ms.Write(chunk, 0, chunk.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// A chunk with its id and size, padded to an even length as RIFF asks.
        /// </summary>
        public static byte[] Chunk(string id, byte[] body)
        {
            var chunk = new byte[8 + body.Length + body.Length % 2];
            Encoding.ASCII.GetBytes(id).CopyTo(chunk, 0);
            BitConverter.GetBytes(body.Length).CopyTo(chunk, 4);
            body.CopyTo(chunk, 8);
            return chunk;
        }

        /// <summary>
        /// A fmt chunk of the given format tag (1 is PCM, 3 float).
        /// </summary>
        public static byte[] Fmt(short tag, short channels, int sampleRate, short bitsPerSample)
        {
            var body = new byte[16];
            BitConverter.GetBytes(tag).CopyTo(body, 0);
            BitConverter.GetBytes(channels).CopyTo(body, 2);
            BitConverter.GetBytes(sampleRate).CopyTo(body, 4);
            BitConverter.GetBytes(sampleRate * channels * bitsPerSample / 8).CopyTo(body, 8);
            BitConverter.GetBytes((short)(channels * bitsPerSample / 8)).CopyTo(body, 12);
            BitConverter.GetBytes(bitsPerSample).CopyTo(body, 14);
            return Chunk("fmt ", body);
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
