namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// ProgressHandler is a delegate for receiving notifications during potentially lengthy operations.
	/// </summary>
	public delegate void ProgressHandler(object sender, ProgressEventArgs e);
}
