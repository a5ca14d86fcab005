using System;

namespace DaldaRa
{
	/// <summary>
	/// Holds the samples exchanged through a <see cref="FilteredStream"/>.
	/// </summary>
	public class ProcessSamplesEventArgs : EventArgs
	{
		/// <summary>
		/// The buffer holding the samples.
		/// </summary>
		public byte[] Samples;

		/// <summary>
		/// Start position of the samples in the buffer.
		/// </summary>
		public int StartPos;

		/// <summary>
		/// Number of bytes of samples.
		/// </summary>
		public int Count;

		/// <summary>
		/// Whether the filter was bypassed.
		/// </summary>
		public bool IsBypassed;
	}
}
