using System;

namespace ICSharpCode.SharpZipLib.GZip
{
	/// <summary>
	/// This class contains constants used for gzip.
	/// </summary>
	[Flags]
	public enum GZipFlags : byte
	{
		/// <summary>
		/// Text flag
		/// </summary>
		FTEXT = 1,

		/// <summary>
		/// CRC flag
		/// </summary>
		FHCRC = 2,

		/// <summary>
		/// Extra information may be present.
		/// </summary>
		FEXTRA = 4,

		/// <summary>
		/// File name is present
		/// </summary>
		FNAME = 8,

		/// <summary>
		/// Comment present
		/// </summary>
		FCOMMENT = 16,
	}
}
