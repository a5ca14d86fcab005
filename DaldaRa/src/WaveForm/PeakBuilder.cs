using System;
using System.IO;
using DaldaRa;

namespace WaveForm
{
    /// <summary>
    /// Turns PCM bytes into SPK peak samples: per block of FramesPerPeak frames and per channel,
    /// the maximum and minimum as shorts (the top 16 bits of each sample).
    /// </summary>
    internal class PeakBuilder
    {
        public const int FramesPerPeak = 256;

        private readonly WaveFormat _format;
        private readonly Stream _output;
        private readonly int _bytesPerSample;
        private readonly short[] _max;
        private readonly short[] _min;
        private readonly byte[] _frame;
        private int _frameFill;
        private int _framesInBlock;

        public PeakBuilder(WaveFormat format, Stream output)
        {
            _format = format;
            _output = output;
            _bytesPerSample = format.BitsPerSample / 8;
            _max = new short[format.Channels];
            _min = new short[format.Channels];
            // _frame holds exactly one frame. Bytes may arrive split across Add calls, and
            // _frameFill carries the partial frame over.
            _frame = new byte[format.BlockAlign];
            ResetBlock();
        }

        /// <summary>
        /// Whether peaks can be taken from this format: PCM of 8 to 32 bits.
        /// </summary>
        public static bool Supports(WaveFormat format)
        {
            return format.Channels > 0 && format.BitsPerSample % 8 == 0 && format.BitsPerSample >= 8 && format.BitsPerSample <= 32;
        }

        public void Add(byte[] buffer, int offset, int count)
        {
            // Example: 16-bit stereo has a 4-byte frame, so one peak covers 256 * 4 = 1024 bytes
            // and is written as 2 channels * (max, min) * 2 bytes = 8 bytes.
            for (int i = 0; i < count; i++)
            {
                _frame[_frameFill++] = buffer[offset + i];
                if (_frameFill < _frame.Length)
                    continue;
                _frameFill = 0;
                for (int c = 0; c < _format.Channels; c++)
                {
                    short value = Sample(c * _bytesPerSample);
                    if (value > _max[c])
                        _max[c] = value;
                    if (value < _min[c])
                        _min[c] = value;
                }
                if (++_framesInBlock == FramesPerPeak)
                    Flush();
            }
        }

        /// <summary>
        /// Writes the block begun, if any.
        /// </summary>
        public void Flush()
        {
            // An empty block writes nothing, so a trailing Flush right after a full block adds no
            // record.
            if (_framesInBlock == 0)
                return;
            // The writer is not disposed, because disposing a BinaryWriter closes _output. The
            // shorts are written little-endian.
            var w = new BinaryWriter(_output);
            for (int c = 0; c < _format.Channels; c++)
            {
                w.Write(_max[c]);
                w.Write(_min[c]);
            }
            w.Flush();
            ResetBlock();
        }

        private void ResetBlock()
        {
            _framesInBlock = 0;
            for (int c = 0; c < _max.Length; c++)
            {
                // max starts at the lowest value and min at the highest, so the first sample sets
                // both.
                _max[c] = short.MinValue;
                _min[c] = short.MaxValue;
            }
        }

        private short Sample(int offset)
        {
            if (_bytesPerSample == 1)
                return (short)((_frame[offset] - 128) << 8);
            // Takes the top two bytes of the little-endian sample. For example, 24-bit bytes 0x56,
            // 0x34, 0x12 give 0x1234.
            return (short)(_frame[offset + _bytesPerSample - 1] << 8 | _frame[offset + _bytesPerSample - 2]);
        }
    }
}
