internal class ProcessingOptions {

    public ProcessingOptions() {
        // IsInitialized has a private setter, and no member of this class sets it to true.
        IsInitialized = false;
        AllowRetry = false;
        IgnoreCase = false;
        Verbose = false;
        // Every options instance gets its own resolver, which callers can replace through the
        // setter.
        ExtraOptions = new ProviderResolver();
        DefaultFlags = LookupMode.Default;
        LogErrors = false;
        UseCache = false;
    }

    /// <summary>
    /// Gets or sets whether caching is used.
    /// <para>
    /// Default value is <b>false</b>.
    /// </para>
    /// </summary>
    public bool UseCache {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets whether retrying is allowed.
    /// <para>
    /// Default value is <b>false</b>.
    /// </para>
    /// </summary>
    public bool AllowRetry {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets whether errors are logged.
    /// <para>
    /// Default value is <b>false</b>.
    /// </para>
    /// </summary>
    public bool LogErrors {
        get;
        set;
    }

    /// <summary>
    /// Gets whether the options are initialized.
    /// <para>
    /// Default value is <b>false</b>.
    /// </para>
    /// </summary>
    public bool IsInitialized {
        get;
        private set;
    }

    /// <summary>
    /// Gets or sets whether case is ignored.
    /// <para>
    /// Default value is <b>false</b>.
    /// </para>
    /// </summary>
    public bool IgnoreCase {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets whether verbose output is produced.
    /// <para>
    /// Default value is <b>false</b>.
    /// </para>
    /// </summary>
    public bool Verbose {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the node query.
    /// <para>
    /// The default value is a new <see cref="ProviderResolver"/>.
    /// </para>
    /// </summary>
    public INodeQuery ExtraOptions {
        get;
        set;
    }

    /// <summary>
    /// Gets or sets the lookup mode.
    /// <para>
    /// The default value is <see cref="LookupMode.Default"/>.
    /// </para>
    /// </summary>
    public LookupMode DefaultFlags {
        get;
        set;
    }
}
