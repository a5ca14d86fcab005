/*
 * Sequential layout of the Win32 DEV_BROADCAST_HDR: size, device type, then a reserved field.
 */
using System.Runtime.InteropServices;

namespace DaldaRa
{
	[StructLayout( LayoutKind.Sequential )]
	internal struct DEV_BROADCAST_HDR {
		public uint 			dbch_size;
		public DeviceType		dbch_devicetype;
		private uint	dbch_reserved;
	}
}
