namespace DaldaRa
{
	/// <summary>
	/// A delegate for the DeviceChangeEvent.
	/// </summary>
	internal delegate void DeviceChangeEventHandler(object sender, DeviceChangeEventArgs ea);
}
