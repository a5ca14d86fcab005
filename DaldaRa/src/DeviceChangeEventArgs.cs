using System;

namespace DaldaRa
{
	/// <summary>
	/// Arguments for the DeviceChange event.
	/// </summary>
	internal class DeviceChangeEventArgs: EventArgs 
	{
		/// <summary>
		/// The type of device whose state changed.
		/// </summary>
		public readonly DeviceChangeEventType EventType;
		/// <summary>
		/// The drive letter which can access that media.
		/// </summary>
		public readonly char DriveLetter;

		/// <summary>
		/// Initialize a new instance of the DeviceChangeEventArgs class.
		/// </summary>
		/// <param name="eventType">The type of device whose state changed.</param>
		/// <param name="driveLetter">The drive letter which can access that media.</param>
		public DeviceChangeEventArgs(  DeviceChangeEventType eventType, char driveLetter ) {
			// Both fields are readonly and set only here, so the arguments cannot change once
			// raised.
			EventType = eventType;
			DriveLetter = driveLetter;
		}
	}
}
