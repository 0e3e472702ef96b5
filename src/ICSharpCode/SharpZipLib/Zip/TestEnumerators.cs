namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Indicates the action the library will take after a test operation
	/// is completed.
	/// </summary>
	public enum TestOperation
	{
		/// <summary>
		/// The initial value before tests start.
		/// </summary>
		Initialising,

		/// <summary>
		/// The test is starting
		/// </summary>
		EntryHeader,

		/// <summary>
		/// Checking the data
		/// </summary>
		EntryData,

		/// <summary>
		/// All tests on an entry have are complete.
		/// </summary>
		EntryComplete,

		/// <summary>
		/// Extra checking of the archive data is occurring.
		/// </summary>
		MiscellaneousTests,

		/// <summary>
		/// Testing is complete
		/// </summary>
		Complete
	}

	/// <summary>
	/// Status returned returned by test handler.
	/// </summary>
	public enum TestStrategy
	{
		/// <summary>
		/// Continue only if no errors were detected so far.
		/// </summary>
		FindFirstError,

		/// <summary>
		/// Continue testing the data for as long as everything is working and report everything wrong.
		/// </summary>
		FindAllErrors,
	}

	/// <summary>
	/// Delegate for handling test result callbacks.
	/// </summary>
	public delegate void ZipTestResultHandler(TestStatus status, string message);
}
