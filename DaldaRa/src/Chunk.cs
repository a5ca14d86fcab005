using System;

namespace DaldaRa
{
    /// <summary>
    /// A RIFF chunk, named by its four-character ID.
    /// </summary>
    [Serializable]
    public class Chunk
    {
        public Chunk(string chunkName)
        {
            ChunkName = chunkName;
        }

        public string ChunkName { get; private set; }
    }
}
