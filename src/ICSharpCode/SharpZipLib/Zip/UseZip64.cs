using ICSharpCode.SharpZipLib.Core;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Indicates whether Zip64 extensions are used when adding entries
	/// to zip archives.
	/// </summary>
	public enum UseZip64
	{
		/// <summary>
		/// Zip64 extensions are turned off.  
		/// Attempting to add items that exceed the limit of the standard 
		/// zip specification will fail.
		/// </summary>
		Off,

		/// <summary>
		/// Zip64 extensions are turned on.  
		/// Archives cannot be read by programs that do not support 
		/// Zip64 extensions.
		/// </summary>
		On,

		/// <summary>
		/// Zip64 extensions are used as required.
		/// Archives may not be readable by some programs if Zip64 
		/// extensions are required.
		/// </summary>
		Dynamic,
	}
}
