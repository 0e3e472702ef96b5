using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Represents a factory that can generate a data source on demand.
	/// </summary>
	public interface IStaticDataSource
	{
		/// <summary>
		/// Get a source for data.
		/// </summary>
		/// <returns>Returns a <see cref="Stream"/> for the data required.</returns>
		Stream GetSource();
	}
}
