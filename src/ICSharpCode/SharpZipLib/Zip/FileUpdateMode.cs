namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Determines how entries are tested once they have been updated.
	/// </summary>
	public enum FileUpdateMode
	{
		/// <summary>
		/// Perform all updates on temporary files ensuring that the original file is saved.
		/// </summary>
		Safe,

		/// <summary>
		/// Update the archive directly, which is faster but less safe.
		/// </summary>
		Direct,
	}
}
