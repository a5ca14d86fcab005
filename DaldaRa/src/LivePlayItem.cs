/*
 * Wraps an already decoded sample stream as a live play item whose marks span the whole stream.
 */
using System.IO;

namespace DaldaRa
{
    public class LivePlayItem : PlayItem
    {
        public LivePlayItem(Stream sampleStream, WaveFormat format)
            : base(sampleStream, format, 0, uint.MaxValue, true)
        {
            
        }
    }
}
