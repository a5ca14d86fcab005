namespace DaldaRa
{
	/// <summary>
	/// A delegate for the ReadProgressEvent.
	/// </summary>
	public delegate void CdReadProgressEventHandler(object sender, ReadProgressEventArgs ea);
}
