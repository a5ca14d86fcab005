namespace DaldaRa
{
	/// <summary>
	/// A delegate for the DataReadEvent.
	/// </summary>
	public delegate void CdDataReadEventHandler(object sender, DataReadEventArgs ea);
}
