using System;

namespace DaldaRa
{
    /// <summary>
    /// PCM format of a sample stream. The default value is <see cref="Empty"/> (all zero), which
    /// stands for "no format set".
    /// </summary>
    [Serializable]
    public struct WaveFormat
    {
        public static readonly WaveFormat Empty = new WaveFormat();

        private short _channels;
        private short _bitsPerSample;
        private int _samplesPerSecond;

        public WaveFormat(short channels, short bitsPerSample, int samplesPerSecond)
        {
            _channels = channels;
            _bitsPerSample = bitsPerSample;
            _samplesPerSecond = samplesPerSecond;
        }

        public short Channels
        {
            get { return _channels; }
        }

        public short BitsPerSample
        {
            get { return _bitsPerSample; }
        }

        public int SamplesPerSecond
        {
            get { return _samplesPerSecond; }
        }

        /// <summary>
        /// Bytes of one frame (one sample of every channel), e.g. 4 for stereo 16-bit.
        /// </summary>
        public short BlockAlign
        {
            get { return (short)(_channels * _bitsPerSample / 8); }
        }

        public int ByteRate
        {
            get { return _samplesPerSecond * BlockAlign; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is WaveFormat))
                return false;
            WaveFormat other = (WaveFormat)obj;
            return _channels == other._channels && _bitsPerSample == other._bitsPerSample && _samplesPerSecond == other._samplesPerSecond;
        }

        public override int GetHashCode()
        {
            return (_samplesPerSecond * 31 + _bitsPerSample) * 31 + _channels;
        }

        public override string ToString()
        {
            return string.Format("{0} Hz, {1} bit, {2} channel(s)", _samplesPerSecond, _bitsPerSample, _channels);
        }
    }
}
