using System;
using System.Globalization;
using System.Text;

namespace DaldaRa
{
    /// <summary>
    /// Broadcast Wave (EBU Tech 3285) "bext" chunk.
    /// </summary>
    [Serializable]
    public class BWFChunk : Chunk
    {
        /// <summary>
        /// Time references of the chunk are counted in samples at this rate.
        /// </summary>
        public BWFChunk(int sampleRate)
            : base("bext")
        {
            SampleRate = sampleRate;
        }

        public int SampleRate { get; private set; }
        public string Description { get; private set; }
        public string Originator { get; private set; }
        public string OriginatorReference { get; private set; }
        public DateTime Origination { get; private set; }
        public ulong TimeReference { get; private set; }
        public short Version { get; private set; }
        public string CodingHistory { get; private set; }

        /// <summary>
        /// Reads the chunk body, which starts at index 8 of bext (the first 8 bytes are the chunk
        /// header's place).
        /// </summary>
        public void Populate(byte[] bext)
        {
            const int body = 8;
            Description = ReadText(bext, body, 256);
            Originator = ReadText(bext, body + 256, 32);
            OriginatorReference = ReadText(bext, body + 288, 32);
            DateTime origination;
            DateTime.TryParseExact(ReadText(bext, body + 320, 10) + " " + ReadText(bext, body + 330, 8),
                new[] { "yyyy-MM-dd HH:mm:ss", "yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH-mm-ss", "yyyy:MM:dd HH-mm-ss" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out origination);
            Origination = origination;
            if (bext.Length >= body + 348)
            {
                TimeReference = BitConverter.ToUInt64(bext, body + 338);
                Version = BitConverter.ToInt16(bext, body + 346);
            }
            // UMID (64) and reserved (190) bytes follow; coding history takes the rest.
            CodingHistory = ReadText(bext, body + 602, bext.Length - body - 602);
        }

        private static string ReadText(byte[] data, int offset, int length)
        {
            length = Math.Min(length, data.Length - offset);
            if (length <= 0)
                return string.Empty;
            return Encoding.ASCII.GetString(data, offset, length).TrimEnd('\0', ' ', '\r', '\n');
        }
    }
}
