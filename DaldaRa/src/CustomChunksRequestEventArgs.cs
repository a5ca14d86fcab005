/*
 * Carries a byte array that an event handler sets as the chunk to return; Chunk reads null until
 * first set.
 */
using System;

namespace DaldaRa
{
    public class CustomChunksRequestEventArgs : EventArgs
    {
        byte[] _chunk;
        /// <summary>
        /// Gets or sets chunk to return.
        /// </summary>
        public byte[] Chunk
        {
            get { return _chunk; }
            set
            {
                // A null value throws ArgumentException and leaves the earlier chunk unchanged.
                if (value == null)
                    throw new ArgumentException("Chunk data cannot be null");
                _chunk = value;
            }
        }
    }
}
