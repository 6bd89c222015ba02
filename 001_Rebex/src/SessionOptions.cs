/// <summary>
/// Holds session defaults. Every flag but Interactive starts false, Session starts as a
/// DefaultResolver, and Mode starts as MountMode.Default.
/// </summary>
internal class SessionOptions
{
	private bool useCache;
	private bool allowOverwrite;
	private bool recursive;
	private bool isInitialized;
	private bool verbose;
	private bool keepOpen;
	private IFilterStage session;
	private MountMode mode;

	public SessionOptions() {
		// The setter is private and nothing else in this class assigns it, so IsInitialized stays
		// false.
		IsInitialized = false;
		AllowOverwrite = false;
		Verbose = false;
		KeepOpen = false;
		// A fresh resolver is created for each options instance, so two sessions never share one
		// unless a caller assigns the same object to both.
		Session = new DefaultResolver();
		Mode = MountMode.Default;
		Recursive = false;
		UseCache = false;
		// A tree hosted by the registry resolver registers itself there under its name, so its
		// paths ("name:/...") resolve.
		Interactive = true;
	}

	public bool UseCache {
		get {return this.useCache;}
		set {this.useCache = value;}
	}

	public bool AllowOverwrite {
		get {return this.allowOverwrite;}
		set {this.allowOverwrite = value;}
	}

	public bool Recursive {
		get {return this.recursive;}
		set {this.recursive = value;}
	}

	public bool IsInitialized {
		get {return this.isInitialized;}
		private set {this.isInitialized = value;}
	}

	public bool Verbose {
		get {return this.verbose;}
		set {this.verbose = value;}
	}

	public bool KeepOpen {
		get {return this.keepOpen;}
		set {this.keepOpen = value;}
	}

	/// <summary>
	/// Whether a tree hosted by its owner (IsHosted) registers itself with the owner under its name
	/// when its root is attached.
	/// </summary>
	public bool Interactive { get; set; }

	/// <summary>
	/// Whether paths and children bypass the tree's own node registry.
	/// </summary>
	public bool SkipNodeTree { get; set; }

	/// <summary>
	/// Whether the initial nodes are detached again once added under a new root.
	/// </summary>
	public bool DetachChildren { get; set; }

	public IFilterStage Session {
		get {return this.session;}
		set {this.session = value;}
	}

	public MountMode Mode {
		get {return this.mode;}
		set {this.mode = value;}
	}
}
