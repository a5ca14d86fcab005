/*
 * Describes audio endpoints for two driver families, DirectSound and MME, each with a direction
 * flag, a description and a device identifier. Equality runs from the == operator through the
 * virtual Equals(Channel). Each subclass overrides that method to cast to its own type, check
 * direction in the base, then compare its identifier. So channels of different families or
 * directions compare unequal.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DaldaRa
{
    [Serializable]
    public abstract class Channel
    {
        public Boolean IsInput { get; private set; }
        public String Description { get; private set; }
        public String DriverRelatedDescription { get; private set; }

        protected Channel(Boolean isInput, String description, String driverRelatedDesc)
        {
            this.IsInput = isInput;
            this.Description = description;
            this.DriverRelatedDescription = driverRelatedDesc;
        }

        /// <summary>
        /// Returns the description with its driver family prefix, such as "MME:" followed by the
        /// description for a WMChannel.
        /// </summary>
        public override String ToString()
        {
            return this.DriverRelatedDescription;
        }

        
        public override Boolean Equals(Object obj)
        {
            // An argument that is not a Channel becomes null here, so the typed overload returns
            // false for it.
            var ch = obj as Channel;
            return this.Equals(ch);
        }

        public virtual Boolean Equals(Channel ch)
        {
            if (ch == null)
            {
                return false;
            }

            // Only direction is compared at this level; each subclass adds its own device
            // identifier check on top.
            return this.IsInput == ch.IsInput;
        }

        public static Boolean operator == (Channel a, Channel b)
        {
            // ReferenceEquals is used instead of == so the operator does not call itself
            // recursively.
            if (Object.ReferenceEquals(a, null) && Object.ReferenceEquals(b, null))
            {
                return true;
            }

            if (Object.ReferenceEquals(a, null) || Object.ReferenceEquals(b, null))
            {
                return false;
            }
            // Equals is virtual, so this dispatches to the subclass override for the runtime type
            // of a.
            return a.Equals(b);
        }

        public static Boolean operator != (Channel a, Channel b)
        {
            return !(a == b);
        }
    }

    [Serializable]
    public class DirectSoundChannel : Channel
    {
        public Guid DeviceGuid { get; private set; }

        internal DirectSoundChannel(Guid device, Boolean isInput, String description)
            : base(isInput, description, "Direct Sound:" + description)
        {
            this.DeviceGuid = device;
        }

        public override Boolean Equals(Channel ch)
        {
            // A channel of another family casts to null, which the base check below rejects before
            // DeviceGuid is read.
            var dCh = ch as DirectSoundChannel;
            return this.Equals(dCh);
        }

        public Boolean Equals(DirectSoundChannel dCh)
        {
            if (!base.Equals(dCh))
            {
                return false;
            }

            return dCh.DeviceGuid.Equals(this.DeviceGuid);
        }
    }

    [Serializable]
    public class WMChannel : Channel
    {
        internal WMChannel(Int32 deviceId, Boolean isInput, String description)
            : base(isInput, description, "MME:" + description)
        {
            this.DeviceID = deviceId;
        }

        public Int32 DeviceID { get; private set; }
        
        public override Boolean Equals(Channel ch)
        {
            var dCh = ch as WMChannel;
            return this.Equals(dCh);
        }

        public Boolean Equals(WMChannel dCh)
        {
            if (!base.Equals(dCh))
            {
                return false;
            }

            // dCh is non-null here, because the base check returned false for null.
            return dCh.DeviceID == this.DeviceID;
        }
    }

}
