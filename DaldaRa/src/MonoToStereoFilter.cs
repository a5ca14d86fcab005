using System;
using System.IO;

namespace DaldaRa
{
	/// <summary>
	/// Represents a filter that converts a source stream with one mono channel
	/// to two identical streams generating a stable 2-channel effect,
	/// but only if the source stream actually has only one channel; otherwise, the data is delegated uneffectfully.
	/// </summary>
	public class MonoToStereoFilter : ISoundFilter
	{
		#region members

		WaveFormat _inputFormat;
		WaveFormat _outputFormat;

		byte[] _internalBuffer;
		int _len;

		short _blockAlign;

		#endregion
		#region ISoundFilter Members

		/// <summary>
		/// Sets the Input Format. Source streams must always be set using this method prior to calling <code><b>Apply</b></code>
		/// in order for the filter to work.
		/// </summary>
		/// <param name="inputSampleFormat">A valid non-<b>null</b> reference to the source format.</param>
		public void SetInputFormat(WaveFormat inputSampleFormat)
		{
			if (_inputFormat.Equals(inputSampleFormat))
				return;

			_inputFormat = inputSampleFormat;

			WaveFormat newOutput;

			// Bit depth and sample rate are kept; only the channel count becomes 2.
			if (_inputFormat.Channels == 1)
				newOutput = new WaveFormat(2, inputSampleFormat.BitsPerSample, inputSampleFormat.SamplesPerSecond);
			else
				newOutput = _inputFormat;

			if (newOutput.Equals(_outputFormat))
				return;

			_outputFormat = newOutput;

			if (OutputFormatChanged != null)
				OutputFormatChanged(this, EventArgs.Empty);

		}

		/// <summary>
		/// <code><b>OutputFormatChanged</b></code> fires when the OutputFormat changes, which occurs when the input source is set or a source format is changed.
		/// </summary>
		/// <remarks>
		/// This event is important since it may represent a change in bits per sample for which a control will have to be notified and redrawn.
		/// </remarks>
		/// <example>
		/// ISoundFilter stereoFilter = new MonoToStereoFilter();
		/// stereoFilter.OutputFormatChanged += new EventHandler(OnFilterOutputFormatChanged);
		/// 
		/// void OnFilterOutputFormatChanged(object sender, EventArgs e)
		/// {
		/// 	//repaint controls here
		/// }
		/// </example>
		public event EventHandler OutputFormatChanged;


		int bytesToReadFromInput;
		int totalBytesRead;


		/// <summary>
		/// Modifies the source stream appropriately.
		/// </summary>
		/// <param name="input">The source stream to read the sound from</param>
		/// <param name="output">The destination stream to write the processed sound to</param>
		/// <param name="inputSampleBlockCountToProcess">The number of samples to process.</param>
		/// <returns>The number of samples that have actually been processed.</returns>
		public int Apply(Stream input, Stream output, int inputSampleBlockCountToProcess)
		{
			_blockAlign = _inputFormat.BlockAlign;

			bytesToReadFromInput = inputSampleBlockCountToProcess * _blockAlign;

			// A zero count, or a BlockAlign of zero before any format is set, returns without
			// reading.
			if (bytesToReadFromInput == 0)
				return 0;

			if (_internalBuffer == null || _internalBuffer.Length < bytesToReadFromInput)
				_internalBuffer = new byte[bytesToReadFromInput];

			totalBytesRead = 0;

			do
			{
				_len = input.Read(_internalBuffer, totalBytesRead, bytesToReadFromInput - totalBytesRead);
				totalBytesRead += _len;
			}
			//get as much as possible.
			while (_len != 0 && totalBytesRead < bytesToReadFromInput);


			if (_inputFormat.Channels != 1)
				output.Write(_internalBuffer, 0, totalBytesRead);
			else
			{
				int i = 0;
				while (i < totalBytesRead - totalBytesRead % _blockAlign)
				{
					// Each mono frame is written twice, as left then right; for 16-bit audio, 2
					// bytes become 4.
					output.Write(_internalBuffer, i, _blockAlign);
					output.Write(_internalBuffer, i, _blockAlign);

					// A partial frame left by a short last read is not written.
					i += _blockAlign;
				}
			}

			return totalBytesRead / _blockAlign;
		}

		/// <summary>
		/// Queries the length of the filter after it has finished processing a given length of data.
		/// </summary>
		/// <param name="inputByteLength">Byte length of the data fed to the filter.</param>
		/// <returns>The length of the filter.</returns>
		public long QueryOutputLength(long inputByteLength)
		{
			if (_inputFormat.Channels != 1)
				return inputByteLength;

			// Example: 16-bit mono BlockAlign 2 to stereo 4, so 100 bytes give 50 frames and 200
			// bytes out.
			return (inputByteLength / _inputFormat.BlockAlign) * _outputFormat.BlockAlign;
		}

		/// <summary>
		/// Queries the length of the sample that will generate this output sample byte length.
		/// </summary>
		/// <param name="outputByteLength">Byte length of the output.</param>
		/// <returns>Accordingly, the length of the input byte stream.</returns>
		public long QueryInputLength(long outputByteLength)
		{
			if (_inputFormat.Channels != 1)
				return outputByteLength;

			// The result rounds down if outputByteLength is not a whole number of output frames.
			return outputByteLength * _inputFormat.BlockAlign / _outputFormat.BlockAlign;
		}

		/// <summary>
		/// Returns the same count because conversion does not change the sample count.
		/// </summary>
		/// <param name="outputSampleCount"></param>
		/// <returns></returns>
		public uint QueryInputSampleCount(uint outputSampleCount)
		{
			return outputSampleCount;
		}

		/// <summary>
		/// Returns the same count because convertion does not change the sample count.
		/// </summary>
		/// <param name="inputSampleCount"></param>
		/// <returns></returns>
		public uint QueryOutputSampleCount(uint inputSampleCount)
		{
			return inputSampleCount;
		}


		/// <summary>
		/// Returns the input format that has been set.
		/// </summary>
		public WaveFormat InputFormat
		{
			get { return _inputFormat; }
		}

		/// <summary>
		/// Returns the output format created from the input format that has been set.
		/// </summary>
		public WaveFormat OutputFormat
		{
			get { return _outputFormat; }
		}
		#endregion
	}
}
