using System;
using System.IO;


namespace DaldaRa
{
	/// <summary>
	/// Represents a <link>Stream</link> with sound filters enabled
	/// </summary>
	public class FilteredStream : Stream
	{

		#region Constructor Methods

		/// <summary>
		/// Initialize a filtered stream with a distant initial sound filter and source stream.
		/// </summary>
		/// <param name="filter">The filter to use as the sound filter.</param>
		/// <param name="baseStream">The stream to apply/use the filter(s) to.</param>
		/// <param name="forRead">If <code>true</code>, instance can only <b>read</b>, If <code>false</code>, instance can only <b>write</b>. In the case of <b>false</b>, instance uses the <code>SoundFilter.QueryInputLength()</code> method to calculate filtered stream size which is apparent in various places.</param>
		public FilteredStream(ISoundFilter filter, Stream baseStream, bool forRead)
			: this(forRead)
		{
			_filter = filter;
			SetBaseStream(baseStream);
			
		}


		/// <summary>
		/// Initializes a filtered stream with just a 'read' or a 'write' parameter.
		/// </summary>
		/// <param name="forRead">
		/// If <code>true</code>, instance can only <b>read</b>, If <code>false</code>, instance can only <b>write</b>.
		/// In the case of <b>false</b>, instance uses the <code>SoundFilter.QueryInputLength()</code> method to calculate filtered stream size which is apparent in various places.
		/// </param>
		public FilteredStream(bool forRead)
		{
			_forRead = forRead;

			// For reading, this holds filtered bytes not yet handed to the caller; for writing, it
			// holds input left over that did not fill a whole block.
			_internalBuffer = new MemoryStream();
		}

		#endregion

		#region SetBaseStream method.
		/// <summary>
		/// Changes this <b>FilteredStream</b> instance to operate on a new base stream.
		/// </summary>
		/// <param name="baseStream">new base stream to use.</param>
		public void SetBaseStream(Stream baseStream)
		{
			if (!baseStream.CanRead && _forRead)
				throw new ArgumentException("Base stream is not readable.", "baseStream");

			if (!baseStream.CanWrite && !_forRead)
				throw new ArgumentException("Base stream is not writable.", "baseStream");

			_baseStream = baseStream;

			// Data buffered for the previous base stream is dropped so it is never mixed into the
			// new one.
			_internalBuffer.SetLength(0);		// without resetting position again.
		}
		#endregion

		#region members

		ISoundFilter _filter;
		Stream _baseStream;

		int _totalBytesRead;
		readonly MemoryStream _internalBuffer;
		readonly bool _forRead;
		int _remainingBytesAfterWrite;
		bool _bypass;

		#endregion


		#region ProcessSamples event
		/// <summary>
		/// Raises the ProcessSamples event for each block operated upon (exchanged via Write() or Read()). On Write(), it receives
		/// the samples before the filter is applied, and on Read() it receives
		/// the samples after the filter has been applied.
		/// </summary>
		/// <param name="e">The samples operated upon.</param>
		protected virtual void OnProcessSamples(ProcessSamplesEventArgs e)
		{
			if (ProcessSamples != null)
				ProcessSamples(this, e);
		}

		/// <summary>
		/// Fires for each block of samples operated upon by Write() or Read().
		/// </summary>
		public event EventHandler<ProcessSamplesEventArgs> ProcessSamples;
		#endregion
		#region ProcessSamples events and consts
		/// <summary>
		/// One event-args instance is reused for every block, so handlers must copy anything they
		/// want to keep after returning.
		/// </summary>
		readonly ProcessSamplesEventArgs _e = new ProcessSamplesEventArgs();
		#endregion
		#region Bypass
		/// <summary>
		/// Set/unsest to bypass filter or not.
		/// </summary>
		public bool Bypass
		{
			get { return _bypass; }
			set { _bypass = value; }
		}
		#endregion

		#region BaseStream and Filter Properties
		/// <summary>
		/// Gets or sets the filter used for processing.
		/// </summary>
		public ISoundFilter Filter
		{
			get { return _filter; }
			set { _filter = value; }
		}

		/// <summary>
		/// The underlying base stream used for reading or writing. This is set on constructor of method <code>SetBaseStream()</code>.
		/// </summary>
		public System.IO.Stream BaseStream
		{
			get { return _baseStream; }
		}
		#endregion
		#region Properties of Stream
		/// <summary>
		/// Indicates whether the base stream allows reading
		/// </summary>
		public override bool CanRead
		{
			get { return _forRead; }
		}

		/// <summary>
		/// Indicates whether the base stream allows seeking
		/// </summary>
		public override bool CanSeek
		{
			get { return _baseStream.CanSeek; }
		}

		/// <summary>
		/// Indicates whether the base stream allows writing
		/// </summary>
		public override bool CanWrite
		{
			get { return !_forRead; }
		}

		/// <summary>
		/// Calls the base stream's Flush method
		/// </summary>
		public override void Flush()
		{
			_baseStream.Flush();
		}

		/// <summary>
		/// Translates the base stream's Length using the SampleTranslators Translated Length property
		/// and returns the result. If there's no sample translator applied, returns the base
		/// stream's Length property
		/// </summary>
		public override long Length
		{
			get
			{
				if (_filter == null)
					return _baseStream.Length;

				return TranslateBaseStreamLen(_baseStream.Length);
			}
		}


		/// <summary>
		/// Given the length of base stream's data, this method will return the length of sound data in the filtered stream.
		/// For example, if the base stream had 100 bytes of data total, and the filter doubled the size of the data, then
		/// this stream would have 200 bytes of data. In that case, if 'p' was 100 (the length of the base stream data) then this method
		/// would return 200 (the total length of this stream's data)
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public long TranslateBaseStreamLen(long p)
		{
			// When reading, base data is filter input; when writing, base data is filter output,
			// so the direction of translation flips.
			if (_forRead)
				return _filter.QueryOutputLength(p);

			return _filter.QueryInputLength(p);
		}

		/// <summary>
		/// Inverse method of TranslateBaseStreamLen.
		/// </summary>
		/// <param name="p">Required length.</param>
		/// <returns>The length that after processing with current filter gets the requried length.</returns>
		public long TranslateToBaseStreamLen(long p)
		{
			if (_forRead)
				return _filter.QueryInputLength(p);

			return _filter.QueryOutputLength(p);
		}

		/// <summary>
		/// Gets/Sets the position of the stream. If there is no filter installed, then this will simply get
		/// or set the base stream's position. Otherwise this will translate the base stream's position based on
		/// the samples that the filter is translating 
		/// </summary>
		public override long Position
		{
			get
			{
				if (_filter == null) return _baseStream.Position;
				else
				{
					// Bytes already filtered but not yet read are subtracted. For example, base at
					// 100 with a doubling filter gives 200, minus 50 buffered bytes gives 198-...
					// rather 150.
					if (_forRead)
						return TranslateBaseStreamLen(_baseStream.Position) - (_internalBuffer.Length - _internalBuffer.Position);
					else return TranslateBaseStreamLen(_baseStream.Position);
				}
			}
			set
			{
				// Any buffered data belongs to the old position, so it is discarded in both modes.
				if (_filter == null)
					_baseStream.Position = value;
				else
					_baseStream.Position = TranslateToBaseStreamLen(value);

				if (_forRead) 
					_internalBuffer.SetLength(0);	
					 /*causes the internal stream to forget it's current contents, and discard any that's residing in their that hasn't been 
					read out yet.*/
				else BeginWritingANewSoundStream();	/* A new stream means either that the user must
														start from the beginning of a sound file
														(such as dialog boxes), or from the middle
														(such as resuming, pausing, seeking, etc).
														So data can be discarded.*/
			}
		}

		/// <summary>
		/// Sets the position in the filtered stream using the current filter and discards buffered data.
		/// The offset is translated to the base stream, the base stream is sought, and the resulting base stream
		/// position is translated back with TranslateBaseStreamLen() and returned.
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="origin"></param>
		/// <returns></returns>
		public override long Seek(long offset, SeekOrigin origin)
		{
			if (_filter == null)
				return _baseStream.Seek(offset, origin);			//accurate.

			// A seek from the current place counts from Position, which leaves out the filtered
			// bytes buffered but not yet read, so it is made from the start before they go.
			if (origin == SeekOrigin.Current)
			{
				offset += Position;
				origin = SeekOrigin.Begin;
			}

			if (_forRead)
				_internalBuffer.SetLength(0);
			else BeginWritingANewSoundStream();
	

			// The magnitude is translated and the sign kept, so negative relative offsets work
			// with length functions that expect non-negative values.
			return TranslateBaseStreamLen(_baseStream.Seek(
				Math.Sign(offset) * TranslateToBaseStreamLen(Math.Abs(offset)), origin));
		}
		/// <summary>
		/// If there is no filter installed, simply calls the base stream method. If there is a filter installed,
		/// the length is translated to the base stream's length first. Buffered data is discarded when the position lies beyond the new length.
		/// </summary>
		/// <param name="value"></param>
		public override void SetLength(long value)
		{
			// Buffered data is only discarded when the current position would fall past the new
			// end.
			if (Position > value)				// Length < position
			{
				if (_forRead)
					_internalBuffer.SetLength(0);
				else
					BeginWritingANewSoundStream();
			}

			if (_filter == null)
				_baseStream.SetLength(value);
			else
				_baseStream.SetLength(TranslateToBaseStreamLen(value));
		}

		/// <summary>
		/// Bytes from the last Write that made up less than one input block and are carried into
		/// the next Write.
		/// </summary>
		public int BytesRemainingInBuffer
		{
			get { return _remainingBytesAfterWrite; }
		}

		/// <summary>
		/// Checks the sample translator, and if there is some translator, modifies buffer prior to writing to base stream.
		/// Otherwise writes the raw buffer to the base stream. The $buffer$ is assumed to be the a complete stream of raw data 
		/// (not just some portion of it) because internal procedures handle samples in bulk and the current stream will be reinitialized.
		/// </summary>
		/// <param name="buffer">Byte array whose data is modified using setting's sound Filter.</param>
		/// <param name="count">Samples count. The number of bytes read from $buffer$.</param>
		/// <param name="offset">Number of samples in $buffer$ to start procedure with.</param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!_bypass)
			{
				_e.IsBypassed = false;

				if (_filter == null)
					_baseStream.Write(buffer, offset, count);
				else
				{
					if (_forRead)
						throw new InvalidOperationException("Cannot Write to filtered stream while base stream is set for read.");

					_internalBuffer.Write(buffer, offset, count);

					_internalBuffer.Seek(0, SeekOrigin.Begin);
					// Only whole blocks are processed; a tail shorter than BlockAlign stays in the
					// buffer.
					_filter.Apply(_internalBuffer, _baseStream, (int)_internalBuffer.Length / _filter.InputFormat.BlockAlign);
					_remainingBytesAfterWrite = (int)(_internalBuffer.Length - _internalBuffer.Position);

					// The unprocessed tail is copied out and written back at the start, so it is
					// prepended to the next Write's data.
					if (_remainingBytesAfterWrite != 0)					//if not all streams are processed.. :(
					{

						// The compaction buffer only grows, and is reused across calls.
						if (_internalBufferCompactionBuffer.Length < _remainingBytesAfterWrite)
							_internalBufferCompactionBuffer = new byte[_remainingBytesAfterWrite];

						_internalBuffer.Read(_internalBufferCompactionBuffer, 0, _remainingBytesAfterWrite);
						_internalBuffer.Seek(0, SeekOrigin.Begin);
						_internalBuffer.SetLength(0);

						_internalBuffer.Write(_internalBufferCompactionBuffer, 0, _remainingBytesAfterWrite);
					}
					else
					{
						_internalBuffer.Seek(0, SeekOrigin.Begin);
						_internalBuffer.SetLength(0);
					}
				}
			}
			else
			{
				// In bypass mode nothing reaches the base stream; subscribers still get the block
				// with IsBypassed set.
				_e.IsBypassed = true;
			}

			// Subscribers always get the caller's unfiltered bytes, whether or not bypassed.
			_e.Count = count;
			_e.Samples = buffer;
			_e.StartPos = offset;

			OnProcessSamples(_e);
		}

		byte[] _internalBufferCompactionBuffer = new byte[10];

		/// <summary>
		/// Checks the sample translator, and if there is some translator, reads, processes, and then writes into
		/// buffer. Otherwise simple read is performed from the base stream.
		/// </summary>
		/// <param name="buffer">The buffer to write data to</param>
		/// <param name="count">Number of bytes read into buffer return value.</param>
		/// <param name="offset">Number of samples in the buffer which are to be read from the base stream.</param>
		/// <returns></returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			// Returning early avoids treating an empty request as an empty internal buffer.
			if (count == 0)
				return 0;


			_totalBytesRead = 0;

			if (_filter == null)
			{
				_totalBytesRead = _baseStream.Read(buffer, offset, count);
			}
			else
			{
				if (!_forRead)
					throw new InvalidOperationException("Cannot read from filtered stream while base stream is set for write.");
				int readLength;

				do
				{
					// Leftover filtered bytes from the previous call are used before any new base
					// data is filtered.
					readLength = _internalBuffer.Read(buffer, offset + _totalBytesRead, count - _totalBytesRead);
					_totalBytesRead += readLength;

					// The loop ends when the request is filled or when Apply produces nothing,
					// which marks the end of base data.
					if (_totalBytesRead == count)
						break;
					else
					{
						/*This segment gets called when the complete buffer has not been read. Reinitialize the internal buffer,
						and read again from the base stream:*/


						/*Now reinitialize the internal stream: */
						_internalBuffer.Seek(0, SeekOrigin.Begin);
						_internalBuffer.SetLength(0);

						/*Read into internal buffer from base stream:*/

						// At least one block is filtered, so a count below a block still reads data.
						_filter.Apply(_baseStream, _internalBuffer, Math.Max(1, count / _filter.InputFormat.BlockAlign));

						/*And finish the loop where we will again try to read what we need to into the provided read buffer from the internal buffer:*/
						_internalBuffer.Seek(0, SeekOrigin.Begin);


						
					}
				}
				while (_internalBuffer.Length != 0);
			}

			// Unlike Write, this path ignores Bypass, and subscribers get the filtered bytes.
			_e.Count = _totalBytesRead;
			_e.Samples = buffer;
			_e.StartPos = offset;

			if (ProcessSamples != null)
				ProcessSamples(this, _e);

			return _totalBytesRead;

		}
		#endregion

		#region DiscardData() methdo
		/// <summary>
		/// It causes the internal stream (buffer) to forget its current contents and discard any that's residing in it that hasn't been
		/// written out yet.
		/// Should call at volatile moments only..
		/// Also the Position property setter calls this method.
		/// </summary>
		public void BeginWritingANewSoundStream()
		{
			// Any partial-block tail waiting for the next Write is dropped too.
			_internalBuffer.SetLength(0);
			_remainingBytesAfterWrite = 0;

		}
		#endregion
		#region Close method
		/// <summary>
		/// Closes because the stream is no longer being used.
		/// This method calls the base stream's Close() only. 
		/// </summary>
		public override void Close()
		{
			// Only the base stream is closed; the internal buffer is left as is.
			if (_baseStream != null)
				_baseStream.Close();
		}
		#endregion
	}
}
