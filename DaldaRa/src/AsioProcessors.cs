/*
 * Moves sound between streams and ASIO channel buffers for the buffer half given by
 * doubleBufferIndex. The output processor reads one half of interleaved little-endian PCM from
 * each bound stream and spreads each stream channel over that group's packs. The input processor
 * takes each group's first pack and interleaves it into the stream. SampleConverter carries every
 * sample as a left-aligned 32-bit value, so 8- to 32-bit stream samples meet any of the four
 * handled ASIO sample types.
 */
using System;
using System.IO;
using DaldaRa.ManagedAsio;

namespace DaldaRa
{
    /// <summary>
    /// Plays bound streams: on each buffer switch it reads one half from every stream at
    /// BitsPerSample, converts the samples to each channel's sample type and fills the sound-card
    /// buffers.
    /// </summary>
    public class AsioOutputProcessor : AsioProcessor
    {
        /// <summary>
        /// Scratch frame buffer reused across switches and bindings. It only grows, to the largest
        /// length needed so far.
        /// </summary>
        private byte[] _frames;

        internal AsioOutputProcessor(ChannelStreamBinding[] streams, short bitsPerSample)
            : base(streams, bitsPerSample)
        {
        }

        protected override void ProcessSamples(int doubleBufferIndex, bool directProcess)
        {
            if (!ShouldProcessSamples)
                return;
            int samples = AsioAudioManager.SamplesInEachBufferHalf;
            int bytesPerSample = BitsPerSample / 8;
            foreach (ChannelStreamBinding binding in BindingStreamsValues)
            {
                int groups = binding.ChannelGroups.Length;
                // One half of interleaved frames: 512 samples of 16-bit stereo take 512 × 2 × 2 =
                // 2048 bytes.
                int length = samples * groups * bytesPerSample;
                if (_frames == null || _frames.Length < length)
                    _frames = new byte[length];
                // Clearing first makes a short or missing stream play silence instead of bytes
                // left from an earlier switch or binding.
                Array.Clear(_frames, 0, length);
                if (binding.UnderlyingStream != null)
                {
                    int read = 0, n;
                    // Stream.Read may return fewer bytes than asked, so the loop reads until the
                    // half is full or the stream reports its end with 0.
                    while (read < length && (n = binding.UnderlyingStream.Read(_frames, read, length - read)) > 0)
                        read += n;
                }
                for (int g = 0; g < groups; g++)
                {
                    foreach (InputOutputChannelPack pack in binding.ChannelGroups[g])
                    {
                        for (int i = 0; i < samples; i++)
                            SampleConverter.ToChannel(SampleConverter.Read(_frames, (i * groups + g) * bytesPerSample, bytesPerSample), pack.SampleType, pack.HostBuffer, i * 4);
                        // Runs only after every sample of the half is in this pack's HostBuffer.
                        pack.FillSoundcardBuffer(doubleBufferIndex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records into bound streams: on each buffer switch it takes one half from the channels
    /// (the first pack of each group) and writes it to the stream at BitsPerSample, interleaved.
    /// </summary>
    public class AsioInputProcessor : AsioProcessor
    {
        private byte[] _frames;

        internal AsioInputProcessor(ChannelStreamBinding[] streams, short bitsPerSample)
            : base(streams, bitsPerSample)
        {
        }

        protected override void ProcessSamples(int doubleBufferIndex, bool directProcess)
        {
            if (!ShouldProcessSamples)
                return;
            int samples = AsioAudioManager.SamplesInEachBufferHalf;
            int bytesPerSample = BitsPerSample / 8;
            foreach (ChannelStreamBinding binding in BindingStreamsValues)
            {
                int groups = binding.ChannelGroups.Length;
                int length = samples * groups * bytesPerSample;
                if (_frames == null || _frames.Length < length)
                    _frames = new byte[length];
                for (int g = 0; g < groups; g++)
                {
                    // Only the first pack of each group is recorded; the group's other packs are
                    // not read here.
                    InputOutputChannelPack pack = binding.ChannelGroups[g][0];
                    // The pack's HostBuffer is filled for this half before its slots are
                    // converted.
                    pack.FillHostBuffer(doubleBufferIndex);
                    for (int i = 0; i < samples; i++)
                        SampleConverter.Write(SampleConverter.FromChannel(pack.HostBuffer, i * 4, pack.SampleType), _frames, (i * groups + g) * bytesPerSample, bytesPerSample);
                }
                // Without a stream, the converted half is dropped.
                if (binding.UnderlyingStream != null)
                    binding.UnderlyingStream.Write(_frames, 0, length);
            }
        }
    }

    /// <summary>
    /// Converts between little-endian PCM samples and ASIO sample types, through a 32-bit value
    /// aligned to the left.
    /// </summary>
    internal static class SampleConverter
    {
        public static int Read(byte[] data, int offset, int bytesPerSample)
        {
            int value = 0;
            for (int b = 0; b < bytesPerSample; b++)
                value |= data[offset + b] << (8 * (4 - bytesPerSample + b));
            return value;
        }

        public static void Write(int value, byte[] data, int offset, int bytesPerSample)
        {
            for (int b = 0; b < bytesPerSample; b++)
                data[offset + b] = (byte)(value >> (8 * (4 - bytesPerSample + b)));
        }

        public static void ToChannel(int value, SampleType type, byte[] slot, int offset)
        {
            switch (type)
            {
                case SampleType.Int32LSB:
                    Write(value, slot, offset, 4);
                    break;
                case SampleType.Int24LSB:
                    Write(value, slot, offset, 3);
                    break;
                case SampleType.Int16LSB:
                    Write(value, slot, offset, 2);
                    break;
                case SampleType.Float32LSB:
                    // Dividing by 2^31 maps to the range -1 to just under 1, so 0x40000000 becomes
                    // 0.5.
                    BitConverter.GetBytes((float)(value / 2147483648.0)).CopyTo(slot, offset);
                    break;
                default:
                    throw new NotSupportedException("ASIO sample type not supported: " + type);
            }
        }

        public static int FromChannel(byte[] slot, int offset, SampleType type)
        {
            switch (type)
            {
                case SampleType.Int32LSB:
                    return Read(slot, offset, 4);
                case SampleType.Int24LSB:
                    return Read(slot, offset, 3);
                case SampleType.Int16LSB:
                    return Read(slot, offset, 2);
                case SampleType.Float32LSB:
                    // The product is clamped before the cast because +1.0 gives 2147483648, one
                    // past int.MaxValue.
                    return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, BitConverter.ToSingle(slot, offset) * 2147483648.0));
                // Other sample types throw, which ends the current ProcessSamples call.
                default:
                    throw new NotSupportedException("ASIO sample type not supported: " + type);
            }
        }
    }
}
