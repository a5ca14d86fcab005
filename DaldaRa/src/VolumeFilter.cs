using System;
using System.IO;
namespace DaldaRa
{
	/// <summary>
	/// Allows attenuation.
	/// </summary>
	public class VolumeFilter : ISoundFilter, IVolumeable
	{

		#region SoundFilter Members
		WaveFormat _inputFormat;
		WaveFormat _outputFormat;

		/// <summary>
		/// Changes the input format and sill change the dependent output format.
		/// </summary>
		/// <param name="inputSampleFormat"></param>
		public void SetInputFormat(WaveFormat inputSampleFormat)
		{
			// Volume never changes the format, so a change in input is always a change in output
			// and always raises the event.
			if (_inputFormat.Equals(inputSampleFormat))
				return;

			_inputFormat = inputSampleFormat;
			_outputFormat = inputSampleFormat;

			if (OutputFormatChanged != null)
				OutputFormatChanged(this, EventArgs.Empty);

		}

		/// <summary>
		/// Fires when the <code><b>Outputformat</b></code> changes.
		/// </summary>
		public event EventHandler OutputFormatChanged;

		byte[] _internalBuffer;
		int _len;
		short _bytesPerSample;
		int _sum, _powHolder;

		/// <summary>
		/// A volume of 1 leaves the samples untouched; only values below 1 run the scaling loop.
		/// </summary>
		float _volumeFactor = 1.0f;

		/// <summary>
		/// Modifies the sound using the current settings.
		/// </summary>
		/// <param name="input">The source stream to read the sound from</param>
		/// <param name="output">The destination stream to write the processed sound to</param>
		/// <param name="inputSampleBlockCountToProcess">The number of samples to process.</param>
		/// <returns>The number of samples that have actually been processed.</returns>
		public int Apply(Stream input, Stream output, int inputSampleBlockCountToProcess)
		{
			int bytesToReadFromInput = inputSampleBlockCountToProcess * _inputFormat.BlockAlign;

			if (bytesToReadFromInput == 0)
				return 0;

			_bytesPerSample = (short)(_inputFormat.BitsPerSample / 8);

			if (_internalBuffer == null || _internalBuffer.Length < bytesToReadFromInput)
				_internalBuffer = new byte[bytesToReadFromInput];

			int totalBytesRead = 0;

			do
			{
				_len = input.Read(_internalBuffer, totalBytesRead, bytesToReadFromInput - totalBytesRead);
				totalBytesRead += _len;
			}
			//get as much as possible.
			while (_len != 0 && totalBytesRead < bytesToReadFromInput);

			//the filttration
			if (_volumeFactor < 1)
			{
				// The loop covers the whole buffer, including bytes past totalBytesRead from an
				// earlier, larger call, but only totalBytesRead bytes are written out.
				for (int sampleStart = 0; sampleStart < _internalBuffer.Length; sampleStart += _bytesPerSample)
				{
					// 8-bit PCM is unsigned, with silence at 128.
					if (_bytesPerSample == 1)
					{
						_internalBuffer[sampleStart] = (byte)(128 + (int)((_internalBuffer[sampleStart] - 128) * _volumeFactor));
						continue;
					}

					_sum = 0;

					//signed bit
					if (_internalBuffer[sampleStart + _bytesPerSample - 1] >= 128)
					{

						//calculate the leftadjusted version of the sum, then substract it from total.
						_powHolder = 1;
						for (int i = sampleStart + _bytesPerSample - 1; i >= sampleStart; i--)
						{

							_sum = _sum * 256 + _internalBuffer[i];
							_powHolder *= 256;
						}

						// The magnitude is scaled and the value re-encoded. For example, 16-bit
						// 0xFF00 is -256; at a factor of 0.5 it becomes 65536 - 128, which is
						// 0xFF80, or -128.
						_sum = _powHolder - (int)((_powHolder - _sum) * _volumeFactor);

						for (int d = sampleStart; d < sampleStart + _bytesPerSample; d++)
						{
							_internalBuffer[d] = (byte)(_sum % 256);
							_sum /= 256;
						}

					}
					//positive
					else
					{
						//implements attenuation by multiplication of the whole value.
						for (int i = sampleStart + _bytesPerSample - 1; i >= sampleStart; i--)
							_sum = _sum * 256 + _internalBuffer[i];
						_sum = (int)(_volumeFactor * _sum);

						for (int d = sampleStart; d < sampleStart + _bytesPerSample; d++)
						{
							_internalBuffer[d] = (byte)(_sum % 256);
							_sum /= 256;
						}
					}

				}
			}
			output.Write(_internalBuffer, 0, totalBytesRead);

			return totalBytesRead / _inputFormat.BlockAlign;
		}

		/// <summary>
		/// The Volume filter does not cause any changes in length.
		/// </summary>
		/// <param name="inputByteLength"></param>
		/// <returns></returns>
		public long QueryOutputLength(long inputByteLength)
		{
			return inputByteLength;
		}

		/// <summary>
		/// The Volume filter does not cause any changes in length.
		/// </summary>
		/// <param name="outputByteLength"></param>
		/// <returns></returns>
		public long QueryInputLength(long outputByteLength)
		{
			return outputByteLength;
		}

		/// <summary>
		/// The VColume sound filter does not change the sample count.
		/// </summary>
		/// <value></value>
		public uint QueryInputSampleCount(uint outputSampleCount)
		{
			return outputSampleCount;
		}

		/// <summary>
		/// The Volume filter does not change the sample count.
		/// </summary>
		/// <value></value>
		public uint QueryOutputSampleCount(uint inputSampleCount)
		{
			return inputSampleCount;
		}


		/// <summary>
		/// Represents the current input format.
		/// </summary>
		public WaveFormat InputFormat
		{
			get { return _inputFormat; }
		}

		/// <summary>
		/// Represents the current output format, which is the same as the input format.
		/// </summary>
		public WaveFormat OutputFormat
		{
			get { return _outputFormat; }
		}

		#endregion

		#region IVolumeable Members

		/// <summary>
		/// Specify, or retrieves the factor by which to attenuate the signal in this sound filter. 
		/// Value of $ 1.0f $ causes no attenuation, while value of $ 0f $ causes no sound will pass at all.
		/// </summary>
		/// <exception cref="ArgumentException">If the assigned value is less than $ 0f $ or greater than $ 1.0f $</exception>
		public float Volume
		{
			get { return _volumeFactor; }
			set
			{
				if (value < 0 || value > 1)
					throw new ArgumentException("Invalid Volume value", "value");

				_volumeFactor = value;

			}
		}

		/// <summary>
		/// Retrieves or specifies the attenuation factor in decibels.
		/// </summary>
		/// <exception cref="ArgumentException">If the assigned value is greater than $ 0f $</exception>
		public float DbfsAttenuationVolume
		{
			get
			{
				// Volumes near 0 are reported as -100 dB instead of taking the log of 0.
				if (_volumeFactor > 0.00001f)
					return 20 * (float)Math.Log10(_volumeFactor);

				return -100f;
			}

			set
			{
				if (value > 0f)
					throw new ArgumentException("DbfsAttenuation only accepts negative values.", "value");

				// For example, -6 dB gives 10^(-0.3), about 0.501. Any value at or below 0 dB maps
				// into the range 0 to 1 that Volume accepts.
				Volume = (float)Math.Pow(10, value / 20);
			}
		}

		#endregion
	}
}
