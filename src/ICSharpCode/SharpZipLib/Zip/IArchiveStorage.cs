using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// An interface for obtaining stream specifically for updating, reading and writing zip archives.
	/// </summary>
	public interface IArchiveStorage
	{
		/// <summary>
		/// Get the <see cref="FileUpdateMode">update mode</see> applicable.
		/// </summary>
		FileUpdateMode UpdateMode { get; }

		/// <summary>
		/// Get a temporary output <see cref="Stream"/>.
		/// </summary>
		/// <returns>The temporary output stream.</returns>
		Stream GetTemporaryOutput();

		/// <summary>
		/// Convert a temporary output stream to a final stream.
		/// </summary>
		/// <returns>The final output stream.</returns>
		Stream ConvertTemporaryToFinal();

		/// <summary>
		/// Make a temporary copy of a stream.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to copy.</param>
		/// <returns>Returns the temporary <see cref="Stream"/>.</returns>
		Stream MakeTemporaryCopy(Stream stream);

		/// <summary>
		/// Return a stream suitable for performing direct updates on the original source.
		/// </summary>
		/// <param name="stream">The original source stream.</param>
		/// <returns>A stream suitable for direct updating.</returns>
		/// <remarks>If this is unavailable for this instance null should be returned.</remarks>
		Stream OpenForDirectUpdate(Stream stream);

		/// <summary>
		/// Dispose this instance.
		/// </summary>
		void Dispose();
	}
}
