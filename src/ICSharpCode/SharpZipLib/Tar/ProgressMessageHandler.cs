/*
 * Declares the callback that passes a progress message for a tar archive entry.
 */
namespace ICSharpCode.SharpZipLib.Tar
{
	public delegate void ProgressMessageHandler(TarArchive archive, TarEntry entry, string message);
}
