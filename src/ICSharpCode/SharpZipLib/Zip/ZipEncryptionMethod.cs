namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines the encryption method to use when adding entries to a zip file.
	/// </summary>
	public enum ZipEncryptionMethod
	{
		/// <summary>
		/// No encryption at all.
		/// </summary>
		None = 0,
		/// <summary>
		/// Traditional or PkWare encryption.
		/// </summary>
		ZipCrypto = 1,
		/// <summary>
		/// 128 bit AES encryption.
		/// </summary>
		AES128 = 2,
		/// <summary>
		/// 256 bit AES encryption.
		/// </summary>
		AES256 = 3,
	}
}
