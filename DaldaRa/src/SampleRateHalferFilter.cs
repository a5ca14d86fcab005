using System;
using System.IO;

namespace DaldaRa
{
    public class SampleRateHalferFilter : ISoundFilter
    {
        WaveFormat _inputFormat;
        WaveFormat _outputFormat;
        byte[] _internalBuffer;
        /// <summary>
        /// Length (in bytes) of data that have been read from the input (source) stream in last Apply() method call.
        /// </summary>
        int _len;

        /// <summary>
        /// Occurs when output format is changed.
        /// </summary>
        public event EventHandler OutputFormatChanged;

        /// <summary>
        /// Sets wave format according to which this filter works.
        /// </summary>
        public void SetInputFormat(WaveFormat inputSampleFormat)
        {
            // don't calculate again if it's configured before
            if (_inputFormat.Equals(inputSampleFormat))
                return;

            // The input format is stored before the output is computed, so an equal format passed
            // later returns early.
            _inputFormat = inputSampleFormat;
            // Only the rate is halved, channels and bits kept: 44100 Hz gives 22050 Hz; an odd
            // rate rounds down, 11025 gives 5512.
            WaveFormat calculatedOutputFormat = new WaveFormat(inputSampleFormat.Channels, inputSampleFormat.BitsPerSample,
                inputSampleFormat.SamplesPerSecond / 2);

            // OutputFormatChanged fires only when the computed output really differs from the
            // previous one.
            if (calculatedOutputFormat.Equals(_outputFormat)) return;

            _outputFormat = calculatedOutputFormat;
            if (OutputFormatChanged != null)
                OutputFormatChanged(this, EventArgs.Empty);
        }

        int bytesToReadFromInput;
        int totalBytesRead;

        /// <summary>
        /// Applies the filter.
        /// </summary>
        /// <param name="input">Input (source) stream.</param>
        /// <param name="output">Output (destination) stream</param>
        /// <param name="inputSampleBlockCountToProcess">Number of input sample blocks to process.</param>
        /// <returns>Actual number of blocks which have been read from the input.</returns>
        public int Apply(Stream input, Stream output, int inputSampleBlockCountToProcess)
        {
            // Rounds down to an even count so blocks are processed in pairs: 7 becomes 6, and 1
            // becomes 0.
            inputSampleBlockCountToProcess -= (inputSampleBlockCountToProcess & 1); // let it be proportional to 2
            bytesToReadFromInput = inputSampleBlockCountToProcess * _inputFormat.BlockAlign;

            // Zero or one requested block returns 0 without reading the input.
            if (bytesToReadFromInput == 0)
                return 0;

            // The buffer only grows and is reused across calls.
            if (_internalBuffer == null || _internalBuffer.Length < bytesToReadFromInput)
                _internalBuffer = new byte[bytesToReadFromInput];

            totalBytesRead = 0;
            // Read may return fewer bytes than asked, so keep reading until the request is filled
            // or Read returns 0 at end of stream.
            do
            {
                _len = input.Read(_internalBuffer, totalBytesRead, bytesToReadFromInput - totalBytesRead);
                totalBytesRead += _len;
            } while (_len != 0 && totalBytesRead < bytesToReadFromInput);

            // Keeps the first block of each pair and drops the second. With BlockAlign 4, bytes
            // 0-3 are written and 4-7 skipped. A short final read still writes its leading block.
            for (int i = 0; i < totalBytesRead; i += _inputFormat.BlockAlign * 2)
                output.Write(_internalBuffer, i, (int)_inputFormat.BlockAlign);

            // Counts whole pairs: 6 blocks read with BlockAlign 4 is 24 bytes, giving 24 / 8 = 3.
            return totalBytesRead / (2 * _inputFormat.BlockAlign);
        }

        /// <summary>
        /// Queries output (destination) stream's byte length which corresponds to the given input (source) stream.
        /// Output length could be greater than, equal or less than input's output byte length. -1 can be passed for inputByteLength
        /// considering unknown length.
        /// </summary>
        public long QueryOutputLength(long inputByteLength)
        {
            if (inputByteLength == -1)
                return -1;
            // With input BlockAlign 4, 20 bytes are 5 samples, giving 3 output samples, times the
            // output BlockAlign.
            return this.QueryOutputSampleCount((uint)(inputByteLength / _inputFormat.BlockAlign)) * _outputFormat.BlockAlign;
        }

        /// <summary>
        /// Queries input (source) stream's byte length which corresponds to the given output (destination) stream.
        /// Input length could be greater than, equal or less than input's output byte length. -1 can be passed for inputByteLength
        /// considering unknown length.
        /// </summary>
        public long QueryInputLength(long outputByteLength)
        {
            if (outputByteLength == -1)
                return -1;
            return this.QueryInputSampleCount((uint)(outputByteLength / _outputFormat.BlockAlign)) * _inputFormat.BlockAlign;
        }

        /// <summary>
        /// Queries input sample count according to the output sample count.
        /// </summary>
        /// <param name="outputSampleCount">Output sample count.</param>
        public uint QueryInputSampleCount(uint outputSampleCount)
        {
            // Example: 3 output samples need 6 input samples.
            return outputSampleCount * 2;
        }

        /// <summary>
        /// Queries output sample count according to the input sample count.
        /// </summary>
        /// <param name="inputSampleCount">Input sample count.</param>
        public uint QueryOutputSampleCount(uint inputSampleCount)
        {
            // Rounds up, so a trailing odd sample still yields one output sample: 5 gives 3, 4
            // gives 2.
            return inputSampleCount / 2 + (inputSampleCount % 2);
        }


        /// <summary>
        /// Gets the current input format.
        /// </summary>
        public WaveFormat InputFormat
        {
            get { return _inputFormat; }
        }

        /// <summary>
        /// Gets the current output format.
        /// </summary>
        public WaveFormat OutputFormat
        {
            get { return _outputFormat; }
        }

    }
}
