using System.Collections.Generic;
using System.IO;

namespace DaldaRa
{
    /// <summary>
    /// Binds a stream to groups of ASIO channel packs: one group ("Mono": the stream's one channel
    /// goes to every pack of it) or two ("Stereo": left and right).
    /// </summary>
    public class ChannelStreamBinding
    {
        public ChannelStreamBinding(string mnemonic, params InputOutputChannelPack[][] channelGroups)
        {
            Mnemonic = mnemonic;
            ChannelGroups = channelGroups;
        }

        public string Mnemonic { get; private set; }

        /// <summary>
        /// One group a channel of the stream, in the stream's channel order.
        /// </summary>
        public InputOutputChannelPack[][] ChannelGroups { get; private set; }

        public Stream UnderlyingStream { get; set; }

        /// <summary>
        /// Where a seekable stream is rewound to when processing first starts.
        /// </summary>
        public long FirstSamplePositionInStream { get; set; }

        public static InputOutputChannelPack[] GetChannelPacks(ChannelStreamBinding[] bindings)
        {
            var packs = new List<InputOutputChannelPack>();
            foreach (ChannelStreamBinding binding in bindings)
            {
                foreach (InputOutputChannelPack[] group in binding.ChannelGroups)
                    packs.AddRange(group);
            }
            return packs.ToArray();
        }
    }
}
