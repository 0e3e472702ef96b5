/*
 * Builds a tagged-data object from a short tag and a byte range.
 */
namespace ICSharpCode.SharpZipLib.Zip
{
	internal interface ITaggedDataFactory
	{
		ITaggedData Create(short tag, byte[] data, int offset, int count);
	}
}
