using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Defines factory methods for <see cref="IDynamicDataSource"/>.
	/// </summary>
	public interface IDynamicDataSource
	{
		/// <summary>
		/// Get a data source.
		/// </summary>
		/// <param name="entry">The entry to get a source for.</param>
		/// <param name="name">The name for data requested.</param>
		/// <returns>Returns a stream providing data; or null if not available</returns>
		Stream GetSource(ZipEntry entry, string name);
	}
}
