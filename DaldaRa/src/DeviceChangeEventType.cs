namespace DaldaRa
{
	/// <summary>
	/// DeviceChange event type.
	/// </summary>
	internal enum DeviceChangeEventType
	{
		/// <summary>
		/// DriveInterface.
		/// Event that indicates that a media has been inserted in its player. This event is raised after the Windows operating system has created the drive root but before file system check that will be performed.
		/// </summary>
		DeviceInserted,
		/// <summary>
		/// DriveInterface.
		/// Event that indicates that a media has been removed from its player. This event is raised after the Windows operating system has removed the drive root.
		/// </summary>
		DeviceRemoved,
	}
}
