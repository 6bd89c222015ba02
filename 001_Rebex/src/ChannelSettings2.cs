using System;
using System.ComponentModel;

/// <summary>
/// Represents channel settings.
/// </summary>
public class ChannelSettings2 : IPropertyBag
{
	// constants
	private const string NonZeroInitialWindowSizeOptionName = "NonZeroInitialWindowSize";

	// fields
	private bool _nonZeroInitialWindowSize;
	private AuthenticationMethods _mode;
	private int _pendingRequestLimit;
	private string _description;
	private bool _enabled;
	private long _maxWindowSize;
	private int _sessionTimeout;
	private int _keepAliveInterval;
	private int _connectTimeout;
	private bool _enableCompression;
	private int _concurrentChannels;
	private bool _legacyMode;
	private int? _maxPacketSize;
	private int? _maxDataSize;

	/// <summary>
	/// Defaults: a window limit of 1073741824 bytes (1 GiB), a session timeout of 86400 seconds
	/// (one day) and 16 concurrent channels.
	/// </summary>
	internal ChannelSettings2()
	{
		this._mode = AuthenticationMethods.Default;
		this._pendingRequestLimit = 8;
		this._description = null;
		this._enabled = false;
		this._maxWindowSize = 1073741824L;
		this._sessionTimeout = 86400;
		this._concurrentChannels = 16;
	}

	/// <summary>
	/// Only the NonZeroInitialWindowSize option is exposed through the property bag; any other name
	/// throws.
	/// </summary>
	object IPropertyBag.GetValue(string name)
	{
		if (name == NonZeroInitialWindowSizeOptionName)
			return this.NonZeroInitialWindowSize;
		else
			throw new InvalidOperationException("Unsupported option.");
	}

	void IPropertyBag.SetValue(string name, object value)
	{
		// A value that is not a bool is rejected like an unknown name, so the option never holds
		// another type.
		if (name == NonZeroInitialWindowSizeOptionName && value is bool)
		{
			this.NonZeroInitialWindowSize = (bool)value;
		}
		else
			throw new InvalidOperationException("Unsupported option.");
	}

	internal bool NonZeroInitialWindowSize
	{
		get { return this._nonZeroInitialWindowSize; }
		private set { this._nonZeroInitialWindowSize = value; }
	}

	public AuthenticationMethods Mode
	{
		get { return this._mode; }
		set { this._mode = value; }
	}

	public int PendingRequestLimit
	{
		get { return this._pendingRequestLimit; }
		set { this._pendingRequestLimit = value; }
	}

	public string Description
	{
		get { return this._description; }
		set { this._description = value; }
	}

	public bool Enabled
	{
		get { return this._enabled; }
		set { this._enabled = value; }
	}

	/// <summary>
	/// Gets or sets the maximum window size.
	/// </summary>
	/// <remarks>
	/// Allowed values are 0, -1 and values of at least 16777216.
	/// </remarks>
	public long MaxWindowSize
	{
		get { return this._maxWindowSize; }
		set
		{
			// 0 and -1 bypass the lower limit as special values; any other value must be at least
			// 16777216 bytes (16 MiB).
			if (value < 16777216L && value != 0 && value != -1)
				throw ArgumentChecks.CreateOutOfRangeException("value", value, "Invalid value.");
			
			this._maxWindowSize = value;
		}
	}
	
	/// <summary>
	/// Gets or sets the session timeout in seconds.
	/// </summary>
	/// <remarks>
	/// Allowed values are 0, -1 and values of at least 300.
	/// </remarks>
	public int SessionTimeout
	{
		get { return this._sessionTimeout; }
		set
		{
			// 0 and -1 are accepted as special values; otherwise at least 300 seconds, i.e. five
			// minutes.
			if (value < 300 && value != 0 && value != -1)
				throw ArgumentChecks.CreateOutOfRangeException("value", value, "Invalid value.");
			this._sessionTimeout = value;
		}
	}

	/// <summary>
	/// Gets or sets the keep-alive interval in seconds.
	/// </summary>
	/// <remarks>
	/// Allowed values are 0, -1 and values of at least 30.
	/// </remarks>
	public int KeepAliveInterval
	{
		get { return this._keepAliveInterval; }
		set
		{
			// 0 and -1 are accepted as special values; otherwise at least 30 seconds.
			if (value < 30 && value != 0 && value != -1)
				throw ArgumentChecks.CreateOutOfRangeException("value", value, "Invalid value.");
			this._keepAliveInterval = value;
		}
	}

	/// <summary>
	/// Gets or sets the connect timeout in seconds.
	/// </summary>
	/// <remarks>
	/// Allowed values are 0, -1 and values of at least 30.
	/// </remarks>
	public int ConnectTimeout
	{
		get { return this._connectTimeout; }
		set
		{
			// Uses the same rule as KeepAliveInterval: 0, -1 or at least 30 seconds.
			if (value < 30 && value != 0 && value != -1)
				throw ArgumentChecks.CreateOutOfRangeException("value", value, "Invalid value.");
			this._connectTimeout = value;
		}
	}

	public bool EnableCompression
	{
		get { return this._enableCompression; }
		set { this._enableCompression = value; }
	}

	/// <summary>
	/// Gets or sets the number of concurrent channels.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException">
	/// The property is set to a value greater
	/// than '65535' or less than '1'.
	/// </exception>
	public int ConcurrentChannels
	{
		get { return this._concurrentChannels; }
		set
		{
			// Valid range is 1 to 65535, so at least one channel is always allowed.
			if (value < 1 || value > 65535)
				throw ArgumentChecks.CreateOutOfRangeException("value", value, "Argument is out of range of valid values.");

			this._concurrentChannels = value;
		}
	}
	
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	public bool LegacyMode {
		get { return this._legacyMode; }
		set { this._legacyMode = value; }
	}

	public int? MaxPacketSize {
		get {
			// In legacy mode an unset limit reads as 1048576 bytes (1024 * 1024); otherwise an
			// unset limit stays null.
			if (!this._maxPacketSize.HasValue && this.LegacyMode)
				return 1024 * 1024;
			return this._maxPacketSize;
		}
		set { this._maxPacketSize = value; }
	}

	public int? MaxDataSize {
		get {
			// Same legacy fallback as MaxPacketSize: 1048576 bytes when unset and LegacyMode is
			// on.
			if (!this._maxDataSize.HasValue && this.LegacyMode)
				return 1024 * 1024;
			return this._maxDataSize;
		}
		set { this._maxDataSize = value; }
	}
}
