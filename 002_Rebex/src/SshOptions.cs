/*
 * Holds SSH settings with defaults set in the constructor, and the setters of the numeric limits
 * check their ranges. Only NonZeroInitialWindowSize can be reached through the IPropertyBag name
 * lookup, and any other name, or a non-bool value for it, throws InvalidOperationException. When
 * HiddenOption is on, the read and write buffer sizes report 1024*1024 unless they were set
 * explicitly.
 */
using System;

internal class SshOptions : IPropertyBag
{
	private const string NonZeroInitialWindowSizeString = "NonZeroInitialWindowSize";

	private bool nonZeroWindowEnabled;
	private AuthMethods2 protocolMode;
	private int concurrentRequests;
	private string serviceName;
	private bool enableCompression;
	private long maxBufferSize;
	private int sessionTimeout;
	private int requestTimeout;
	private int channelLimit;
	private bool reuseConnection;
	private int packetWindow;
	private bool hiddenOption;
	private int? readBufferSize;
	private int? writeBufferSize;

	internal SshOptions()
	{
		ProtocolMode = AuthMethods2.Default;
		ConcurrentRequests = 8;
		ServiceName = null;
		EnableCompression = false;
		// These fields are set directly, skipping the setter checks: 1073741824 is 1024^3, and
		// 24*60*60 is 86400. The request timeout and channel limit stay 0.
		maxBufferSize = 1073741824L;
		sessionTimeout = 24 * 60 * 60;
		packetWindow = 16;
	}

	object IPropertyBag.GetValue(string name)
	{
		if (name == NonZeroInitialWindowSizeString)
			return NonZeroWindowEnabled;
		throw new InvalidOperationException("Unsupported option.");
	}

	void IPropertyBag.SetValue(string name, object value)
	{
		if (name == NonZeroInitialWindowSizeString)
		{
			// A non-bool value for the known name falls through to the same exception as an
			// unknown name.
			if (value is bool)
			{
				NonZeroWindowEnabled = (bool)value;
				return;
			}
		}
		throw new InvalidOperationException("Unsupported option.");
	}

	internal bool NonZeroWindowEnabled
	{
		get
		{
			return nonZeroWindowEnabled;
		}
		private set
		{
			nonZeroWindowEnabled = value;
		}
	}

	public AuthMethods2 ProtocolMode
	{
		get
		{
			return protocolMode;
		}
		set
		{
			protocolMode = value;
		}
	}

	public int ConcurrentRequests
	{
		get
		{
			return concurrentRequests;
		}
		set
		{
			concurrentRequests = value;
		}
	}

	public string ServiceName
	{
		get
		{
			return serviceName;
		}
		set
		{
			serviceName = value;
		}
	}

	public bool EnableCompression
	{
		get
		{
			return enableCompression;
		}
		set
		{
			enableCompression = value;
		}
	}

	/// <remarks>If this value is set to -1 or 0, the limit is not enforced.</remarks>
	public long MaxBufferSize
	{
		get
		{
			return maxBufferSize;
		}
		set
		{
			// Accepts 0, -1, or at least 16*1024*1024 = 16777216, so a value of 8388608 throws.
			if (value >= 16 * 1024 * 1024 || value == 0 || value == -1)
			{
				maxBufferSize = value;
				return;
			}
			throw ArgumentHelper.InvalidValue("value", value, "Invalid value.");
		}
	}

	public int SessionTimeout
	{
		get
		{
			return sessionTimeout;
		}
		set
		{
			// Same rule with a floor of 300: 299 throws, while 300, 0 and -1 are kept.
			if (value >= 300 || value == 0 || value == -1)
			{
				sessionTimeout = value;
				return;
			}
			throw ArgumentHelper.InvalidValue("value", value, "Invalid value.");
		}
	}

	public int RequestTimeout
	{
		get
		{
			return requestTimeout;
		}
		set
		{
			// Floor of 30 with 0 and -1 also allowed, so 29 throws; ChannelLimit uses the same
			// rule.
			if (value >= 30 || value == 0 || value == -1)
			{
				requestTimeout = value;
				return;
			}
			throw ArgumentHelper.InvalidValue("value", value, "Invalid value.");
		}
	}

	public int ChannelLimit
	{
		get
		{
			return channelLimit;
		}
		set
		{
			if (value >= 30 || value == 0 || value == -1)
			{
				channelLimit = value;
				return;
			}
			throw ArgumentHelper.InvalidValue("value", value, "Invalid value.");
		}
	}

	public bool ReuseConnection
	{
		get
		{
			return reuseConnection;
		}
		set
		{
			reuseConnection = value;
		}
	}

	public int PacketWindow
	{
		get
		{
			return packetWindow;
		}
		set
		{
			// Accepts only 1 through 65535; the default of 16 lies inside this range.
			if (value < 1 || value > ushort.MaxValue)
				throw ArgumentHelper.InvalidValue("value", value, "Argument is out of range of valid values.");
			packetWindow = value;
		}
	}

	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	[System.ComponentModel.Browsable(false)]
	public bool HiddenOption
	{
		get
		{
			return hiddenOption;
		}
		set
		{
			hiddenOption = value;
		}
	}

	public int? ReadBufferSize
	{
		get
		{
			// An explicit value wins even when HiddenOption is on, and only an unset value becomes
			// 1048576.
			if (!readBufferSize.HasValue && HiddenOption)
				return 1024 * 1024;
			return readBufferSize;
		}
		set
		{
			readBufferSize = value;
		}
	}

	public int? WriteBufferSize
	{
		get
		{
			if (!writeBufferSize.HasValue && HiddenOption)
				return 1024 * 1024;
			return writeBufferSize;
		}
		set
		{
			writeBufferSize = value;
		}
	}
}
