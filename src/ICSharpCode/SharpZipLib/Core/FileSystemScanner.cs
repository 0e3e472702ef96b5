namespace ICSharpCode.SharpZipLib.Core
{
    /// <summary>
    /// CompletedFileHandler delegate
    /// </summary>
    public delegate void CompletedFileHandler(object sender, ScanEventArgs e);

    /// <summary>
    /// DirectoryFailure delegate
    /// </summary>
    public delegate void DirectoryFailureHandler(object sender, ScanFailureEventArgs e);

    /// <summary>
    /// FileFailureHandler delegate
    /// </summary>
    public delegate void FileFailureHandler(object sender, ScanFailureEventArgs e);
}
