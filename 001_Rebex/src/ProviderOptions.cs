using Rebex;

/// <summary>
/// The options a virtual file system is created with: which wrappers its provider chain gets
/// (UseStrictNodeProvider: the strict node layer, EnableLogging: logging to LogWriter) and how its providers treat directories.
/// Default is the shared set; a file system keeps its own Clone of the set it was given.
/// </summary>
internal class ProviderOptions
{
	private static readonly ProviderOptions defaultOptions = new ProviderOptions();

	public static ProviderOptions Default
	{
		get { return defaultOptions; }
	}

	/// <summary>
	/// Passed to the session options of the file systems created with this set.
	/// </summary>
	public bool Recursive { get; set; }

	/// <summary>
	/// Whether content can be written to and read from directory nodes.
	/// </summary>
	public bool AllowReadOnlyChanges { get; set; }

	/// <summary>
	/// Whether directories report their real length (otherwise 0).
	/// </summary>
	public bool ReportDirectoryLength { get; set; }

	/// <summary>
	/// Passed to the session options of a provider's own node tree.
	/// </summary>
	public bool scw { get; set; }

	public bool UseStrictNodeProvider { get; set; }

	public bool EnableLogging { get; set; }

	public ILogWriter LogWriter { get; set; }

	public ProviderOptions Clone()
	{
		return (ProviderOptions)MemberwiseClone();
	}
}
