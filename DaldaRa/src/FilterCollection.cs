using System;
using System.Collections.Generic;
using System.IO;

namespace DaldaRa
{
	/// <summary>
	/// Represents a filter list which then acts as having a single output in a chain-building fashion.
	/// </summary>
	public class FilterCollection : IList<ISoundFilter>, ISoundFilter
	{

		#region members

		/// <summary>
		/// Filters run in list order; each filter's input format is kept equal to the previous
		/// filter's output format, and the first one's to _inputSampleFormat.
		/// </summary>
		private readonly List<ISoundFilter> _filters = new List<ISoundFilter>();

		private WaveFormat _inputSampleFormat;

		byte[] _internalBuffer;
		int _totalBytesRead;
		int _bytesToRead;

		int _len;
		
		/// <summary>
		/// Two scratch streams swap roles between stages in Apply, so a chain of any length needs
		/// only these two buffers.
		/// </summary>
		MemoryStream _memStream1;
		MemoryStream _memStream2;
		MemoryStream _tempStream;

		/// <summary>
		/// While suspended, OnOutputFormatChanged raises nothing; ResumeOutputFormatChange compares
		/// against _outputFormatOnSuspend and raises at most one event.
		/// </summary>
		bool _outputFormatChangeSuspend;
		WaveFormat _outputFormatOnSuspend;


		#endregion

		#region IList<ISoundFilter> Members

		/// <summary>
		/// Returns the index of the specified filter in the list, or -1 if it is not found.
		/// </summary>
		/// <param name="item">The filter to look for.</param>
		/// <returns>The index of the filter, or -1.</returns>
		public int IndexOf(ISoundFilter item)
		{
			return _filters.IndexOf(item);
		}

		/// <summary>
		/// If Filters[index] is not the last element, then sets the input format for Filters[index + 1] so that it is compatible
		/// with Filters[index].
		/// </summary>
		/// <param name="index">Removes the filter at the specified index.</param>
		public void RemoveAt(int index)
		{
			// The removed filter's input format is read after removal, so it has to be captured
			// before the list changes.
			ISoundFilter removed = _filters[index];
			
			removed.OutputFormatChanged -= item_OutputFormatChanged;			
			
			_filters.RemoveAt(index);

			// A middle or first filter's successor inherits the removed filter's input format.
			// Removing the last filter changes the collection output only if that filter changed
			// the format.
			if (index < _filters.Count)
				_filters[index].SetInputFormat(removed.InputFormat);
			else if (!removed.InputFormat.Equals(removed.OutputFormat))
				OnOutputFormatChanged(EventArgs.Empty);
		}

		/// <summary>
		/// *Not Supported.*
		/// </summary>
		/// <exception cref="NotSupportedException">Setting the Filter value is not supported.</exception>
		public ISoundFilter this[int index]
		{
			get
			{
				return _filters[index];
			}
			set		//not supported
			{
				throw new NotSupportedException("Changing at item in filter collection is not supported.");
			}
		}


		/// <summary>
		/// Inserts into Filter List, then,
		/// sets the InputFormat of the item at the specified index so that it is compatible with the
		/// item at $index - 1$, unless the item is at the 0th position.
		/// If index == Filters.Count - 1, then InputFormat of the item is set to the OutputFormat of the item at $index - 1$.
		/// </summary>
		/// <param name="index">The index to insert at into the Filter List.</param>
		/// <param name="item">The item to insert to the Filters List.</param>
		public void Insert(int index, ISoundFilter item)
		{
			_filters.Insert(index, item);

			// A lone filter takes the collection input format; if it changes the format, the
			// collection output changes too.
			if (_filters.Count == 1)
			{
				item.SetInputFormat(_inputSampleFormat);
				if (!item.InputFormat.Equals(item.OutputFormat))
					OnOutputFormatChanged(EventArgs.Empty);
			}
			else if (index == _filters.Count - 1)
			{
				item.SetInputFormat(_filters[index - 1].OutputFormat);
				if (!item.InputFormat.Equals(item.OutputFormat))
					OnOutputFormatChanged(EventArgs.Empty);
			}
			else if (index == 0)
			{
				item.SetInputFormat(_inputSampleFormat);
				_filters[index + 1].SetInputFormat(item.OutputFormat);
			}
			else
			{
				item.SetInputFormat(_filters[index - 1].OutputFormat);
				if (!item.InputFormat.Equals(item.OutputFormat))
					OnOutputFormatChanged(EventArgs.Empty);
			}


			// Subscribing last keeps the SetInputFormat calls above from re-entering
			// item_OutputFormatChanged for the new item.
			item.OutputFormatChanged += item_OutputFormatChanged;
		}

		#endregion

		#region ICollection<ISoundFilter> Members

		/// <summary>
		/// Adds to list, and; sets the InputFormat of item so that it is compatible with the item just before if Count > 0.
		/// </summary>
		/// <param name="item"></param>
		public void Add(ISoundFilter item)
		{
			// Captured before the add, because OutputFormat re-derives every filter's format from
			// the current list.
			WaveFormat oldOutput = OutputFormat;

			((ICollection<ISoundFilter>)_filters).Add(item);

			// The first filter added is not given _inputSampleFormat here; it keeps whatever input
			// format it already had until SetFiltersInputFormats runs.
			if (_filters.Count > 1)
				item.SetInputFormat(_filters[_filters.Count - 2].OutputFormat);

			if (!item.OutputFormat.Equals(oldOutput))
				OnOutputFormatChanged(EventArgs.Empty);

			item.OutputFormatChanged += item_OutputFormatChanged;
		}

		/// <summary>
		/// Returns true if the item is in the list, false otherwise.
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool Contains(ISoundFilter item)
		{
			return ((ICollection<ISoundFilter>)_filters).Contains(item);
		}

		/// <summary>
		/// Adds the specified item only if it is not in the list already.
		/// </summary>
		/// <param name="item">The item to add.</param>
		/// <returns><c>False</c> if the item is already in the list, <c>true</c> otherwise.</returns>
		public bool UniquelyAdd(ISoundFilter item)
		{
			if (Contains(item))
				return false;
			else
			{
				Add(item);
				return true;
			}
		}

		/// <summary>
		/// Inserts the specified item only if it is not in the list already.
		/// </summary>
		/// <param name="index">The index to insert the item at.</param>
		/// <param name="item">The item to insert.</param>
		/// <returns><c>False</c> if the item is already in the list, <c>true</c> otherwise.</returns>
		public bool UniquelyInsert(int index, ISoundFilter item)
		{
			if (Contains(item))
				return false;
			else
			{
				Insert(index, item);
				return true;
			}
		}

		/// <summary>
		/// Copies the inner list to specified array.
		/// </summary>
		/// <param name="array">The array to copy to.</param>
		/// <param name="arrayIndex">The index in the array at which copying begins.</param>
		void ICollection<ISoundFilter>.CopyTo(ISoundFilter[] array, int arrayIndex)
		{
			((ICollection<ISoundFilter>)_filters).CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Returns the size of the listr
		/// </summary>
		public int Count
		{
			get { return _filters.Count; }
		}

		bool ICollection<ISoundFilter>.IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// If found, removes and also, if the item is not last, sets next item's InputFormat so that it
		/// is compatible with the item that has just been removed.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		/// <returns><c>false</c> if the item could not be found, <c>true</c> otherwise.</returns>
		public bool Remove(ISoundFilter item)
		{
			int i = _filters.IndexOf(item);
			if (i == -1)
				return false;
			else
			{
				RemoveAt(i);
				return true;
			}
		}

		/// <summary>
		/// Clears the inner list and does a OutputFormatChanged event if with the completion the final output format changes
		/// as a result.
		/// </summary>
		public void Clear()
		{
			// An empty list already has output equal to input, so there is nothing to unsubscribe
			// or report.
			if (_filters.Count == 0)
				return;

			WaveFormat formatOnClear = OutputFormat;

			foreach (ISoundFilter item in _filters)
				item.OutputFormatChanged -= item_OutputFormatChanged;

			_filters.Clear();

			// After clearing, the collection passes data through, so its output becomes its input
			// format.
			if (!_inputSampleFormat.Equals(formatOnClear))
				OnOutputFormatChanged(EventArgs.Empty);
		}

		#endregion

		#region IEnumerable<ISoundFilter> Members

		IEnumerator<ISoundFilter> IEnumerable<ISoundFilter>.GetEnumerator()
		{
			return ((IEnumerable<ISoundFilter>)_filters).GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((System.Collections.IEnumerable)_filters).GetEnumerator();
		}

		/// <summary>
		/// The output of Filter list is the output of the last element.
		/// Output of a list can change if and only if the last element is changed or elements are added/removed as appropriate.
		/// This method ensures all of the above and calls OnOutputFormatChanged if due.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void item_OutputFormatChanged(object sender, EventArgs e)
		{
			ISoundFilter item = (ISoundFilter)sender;
			int itemInd = IndexOf(item);

			// A change inside the chain is pushed to the next filter, whose own event carries it
			// further along; only the last filter's change reaches subscribers.
			if (itemInd < Count - 1) //not at the end
				_filters[itemInd + 1].SetInputFormat(item.OutputFormat);

			if (itemInd == Count - 1) // at the end + changed
				OnOutputFormatChanged(EventArgs.Empty);
		}

		#endregion

		#region ISoundFilter Members

		/// <summary>
		/// Returns the length after passing all items by cascading each one's results to the next.
		/// </summary>
		/// <param name="inputLength">Input length of Sound block in bytes.</param>
		/// <returns>Returns the byte length after the operations of all Sound filters on the input block with length $inputLength$.</returns>
		public long QueryOutputLength(long inputLength)
		{
			foreach (ISoundFilter filter in _filters)
				inputLength = filter.QueryOutputLength(inputLength);

			return inputLength;
		}

		/// <summary>
		/// Returns the length by cascading each item's results to the next.
		/// </summary>
		/// <param name="outputLength">Byte length of processed data.</param>
		/// <returns>Returns the byte length corresponding to $outputLength$.</returns>
		public long QueryInputLength(long outputLength)
		{
			// The filters are walked last to first, each undoing its own step of QueryOutputLength.
			for (int i = _filters.Count - 1; i >= 0; i--)
				outputLength = _filters[i].QueryInputLength(outputLength);

			return outputLength;
		}

		/// <summary>
		/// Returns the input sample count required for an output sample count cascading each item's results to the next.
		/// </summary>
		/// <param name="outputSampleCount"></param>
		/// <returns></returns>
		public uint QueryInputSampleCount(uint outputSampleCount)
		{
			for (int i = _filters.Count - 1; i >= 0; i--)
				outputSampleCount = _filters[i].QueryInputSampleCount(outputSampleCount);

			return outputSampleCount;
		}

		/// <summary>
		/// In cascade from start to end of the collection, the output sample count is computed.
		/// </summary>
		/// <param name="inputSampleCount">Input sample count before the list is applied.</param>
		/// <returns>The output sample count after the list is applied.</returns>
		public uint QueryOutputSampleCount(uint inputSampleCount)
		{
			foreach (ISoundFilter filter in _filters)
				inputSampleCount = filter.QueryOutputSampleCount(inputSampleCount);

			return inputSampleCount;
		}

		/// <summary>
		/// If input format changes causes a change in output, cascades the new format the items to reflect
		/// and fires OutputFormatChanged() event of FilterCollecion.
		/// </summary>
		/// <param name="inputSampleFormat">The format to process.</param>
		public void SetInputFormat(WaveFormat inputSampleFormat)
		{
			// Equal formats return early, so subscribers are not notified when nothing changed.
			if (_inputSampleFormat.Equals(inputSampleFormat))
				return;

			WaveFormat oldOutput = OutputFormat;

			_inputSampleFormat = inputSampleFormat;
			SetFiltersInputFormats();

			if (!oldOutput.Equals(OutputFormat))
				OnOutputFormatChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Reads input stream as appropriate, modifies this data using specified filters and outputs to another stream.
		/// </summary>
		/// <param name="input">The input stream</param>
		/// <param name="output">The output stream</param>
		/// <param name="inputSampleBlockCountToProcess">How much of the input should be read and processed.</param>
		/// <exception cref="InvalidOperationException">If filter list is empty, and, SetInputFormat() was neither called.</exception>
		public int Apply(Stream input, Stream output, int inputSampleBlockCountToProcess)
		{

			// The lock guards the shared buffers and scratch streams used across calls.
			lock (this)
			{
				if (_filters.Count == 0)
				{
					// With no filters, a BlockAlign of zero means SetInputFormat was never called,
					// so the byte count to copy cannot be worked out.
					if (_inputSampleFormat.BlockAlign == 0)
						throw new InvalidOperationException("Cannot Apply filter when there no filter is added to filter collection, please add one or more filters or set InputFormat property for neutral.");

					// With no filters this copies input unchanged; for example, 100 blocks at
					// BlockAlign 4 read up to 400 bytes.
					_bytesToRead = inputSampleBlockCountToProcess * _inputSampleFormat.BlockAlign;

					if (_internalBuffer == null || _internalBuffer.Length < _bytesToRead)
						_internalBuffer = new byte[_bytesToRead];

					_totalBytesRead = 0;
					_len = 1;

					// Stream.Read may return fewer bytes than asked, so reading repeats until the
					// count is reached or a read returns 0 at end of stream.
					while (_len != 0 && _totalBytesRead < _bytesToRead)
					{
						_len = input.Read(_internalBuffer, _totalBytesRead, _bytesToRead - _totalBytesRead);
						_totalBytesRead += _len;
					}

					output.Write(_internalBuffer, 0, _totalBytesRead);

					// Like the filter branches, this returns a count of blocks.
					return _totalBytesRead / _inputSampleFormat.BlockAlign;
				}
				else if (_filters.Count == 1)
					return _filters[0].Apply(input, output, inputSampleBlockCountToProcess);
				else
				{
					// The capacities are only a first guess; MemoryStream grows as needed.
					if (_memStream1 == null)
					{
						_memStream1 = new MemoryStream(inputSampleBlockCountToProcess * _inputSampleFormat.BlockAlign);
						_memStream2 = new MemoryStream(inputSampleBlockCountToProcess * _inputSampleFormat.BlockAlign);
					}

					// The input formats are recomputed before each run, so a format change made
					// since the last call takes effect.
					SetFiltersInputFormats();
					
					// Every later stage is handed the previous stage's block count as its count to
					// process.
					_len = _filters[0].Apply(input, _memStream1, inputSampleBlockCountToProcess);

					for (int i = 1; i < _filters.Count - 1; i++)
					{
						_memStream1.Seek(0, SeekOrigin.Begin);
						_len = _filters[i].Apply(_memStream1, _memStream2, _len);

						// The stream just read is emptied and swapped, so _memStream1 always holds
						// the newest stage output.
						_memStream1.SetLength(0);
						_tempStream = _memStream1;
						_memStream1 = _memStream2;
						_memStream2 = _tempStream;
					}

					_memStream1.Seek(0, SeekOrigin.Begin);
					int samples = _filters[_filters.Count - 1].Apply(_memStream1, output, _len);

					// The scratch stream is emptied so the next call starts without leftover data.
					_memStream1.SetLength(0);

					return samples;
				}
			}
		}

		/// <summary>
		/// Input format of the <b>FilterCollection</b>
		/// </summary>
		public WaveFormat InputFormat
		{
			get { return _inputSampleFormat; }
		}

		/// <summary>
		/// Computes the output format based by using the current input and the filters; this is because the output format of one filter may 
		/// be dependent upon the input format. For example, <see cref="VolumeFilter"/> sets the output format to the input format.
		/// </summary>
		public WaveFormat OutputFormat
		{
			get
			{
				if (_filters.Count == 0)
					return _inputSampleFormat;
				else
				{
					// Recomputing the chain here means reading OutputFormat can fire filter events
					// as a side effect.
					SetFiltersInputFormats();
					return _filters[_filters.Count - 1].OutputFormat;
				}
			}
		}

		private void SetFiltersInputFormats()
		{
			if (_filters.Count == 0)
				return;

			_filters[0].SetInputFormat(_inputSampleFormat);

			for (int i = 1; i < _filters.Count; i++)
				_filters[i].SetInputFormat(_filters[i - 1].OutputFormat);
		}

		/// <summary>
		/// <b>NOTE: </b>This event is <b>not</b> raised by the <code><b>Apply</b></code> method.
		/// </summary>
		public event EventHandler OutputFormatChanged;


		/// <summary>
		/// Raises the <code><b>OutputFormatChanged</b></code> event if not suspended.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnOutputFormatChanged(EventArgs e)
		{
			if (!_outputFormatChangeSuspend && OutputFormatChanged != null)
				OutputFormatChanged(this, e);
		}

		/// <summary>
		/// Suppress the <code><b>OutputFormatChanged</b></code> event set.
		/// </summary>
		public void SuspendOutputFormatChange()
		{
			// The format at suspension is the baseline ResumeOutputFormatChange compares against.
			_outputFormatOnSuspend = OutputFormat;
			_outputFormatChangeSuspend = true;
		}
		
		/// <summary>
		/// Resume raising the <code><b>OutputFormatChanged</b></code> events.
		/// </summary>
		public void ResumeOutputFormatChange()
		{
			_outputFormatChangeSuspend = false;

			if (!OutputFormat.Equals(_outputFormatOnSuspend))
				OnOutputFormatChanged(EventArgs.Empty);


		}

		#endregion
		
	}
}
