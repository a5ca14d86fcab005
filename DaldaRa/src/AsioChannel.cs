using System;

namespace DaldaRa
{
    /// <summary>
    /// A left/right pair of channels of an ASIO driver. An empty driver name stands for whichever
    /// driver is loaded.
    /// </summary>
    [Serializable]
    public class AsioChannel : Channel
    {
        public AsioChannel(Int32 leftChannel, Int32 rightChannel, Boolean isInput)
            : this(String.Empty, leftChannel, rightChannel, isInput)
        {
        }

        /// <summary>
        /// The text "ASIO:" prefixes the description shown by ToString, for example "ASIO:Card 1/2".
        /// </summary>
        public AsioChannel(String driverName, Int32 leftChannel, Int32 rightChannel, Boolean isInput)
            : base(isInput, driverName + " " + (leftChannel + 1) + "/" + (rightChannel + 1),
                   "ASIO:" + driverName + " " + (leftChannel + 1) + "/" + (rightChannel + 1))
        {
            this.DriverName = driverName;
            this.LeftChannel = leftChannel;
            this.RightChannel = rightChannel;
        }

        public String DriverName { get; private set; }

        public Int32 LeftChannel { get; private set; }

        public Int32 RightChannel { get; private set; }

        public override Boolean Equals(Channel ch)
        {
            var aCh = ch as AsioChannel;
            return this.Equals(aCh);
        }

        public Boolean Equals(AsioChannel aCh)
        {
            // A null aCh, including a channel of another family, stops here.
            if (!base.Equals(aCh))
            {
                return false;
            }

            return aCh.DriverName == this.DriverName && aCh.LeftChannel == this.LeftChannel && aCh.RightChannel == this.RightChannel;
        }
    }
}
