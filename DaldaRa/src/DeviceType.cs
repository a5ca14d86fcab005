namespace DaldaRa
{
	/// <summary>
	/// Device types used with window messages, most notably WM_DEVICECHANGE.
	/// </summary>
	internal enum DeviceType : uint {
		/// <summary>
		/// Values must equal the Win32 DBT_DEVTYP constants found in broadcast headers.
		/// </summary>
		DBT_DEVTYP_OEM = 0x00000000, //oem-defined device type
		DBT_DEVTYP_DEVNODE = 0x00000001, //devnode number
		DBT_DEVTYP_VOLUME = 0x00000002, //logical volume
		DBT_DEVTYP_PORT = 0x00000003, //serial, parallel
		DBT_DEVTYP_NET = 0x00000004 //network resource
	}
}
