namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// ProcessFileHandler delegate
	/// </summary>
	public delegate void ProcessFileHandler(object sender, ScanEventArgs e);
}
