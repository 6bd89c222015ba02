/*
 * Holds a server's session settings, with defaults set on construction. Encodings are checked
 * against CodePageProvider before they are stored, and the owning FileServer is told to reapply
 * session paths whenever Policy or Options is replaced. The constructor also fills the
 * Diffie-Hellman parameter cache with those Grp14 groups whose size lies in the cache's allowed
 * range.
 */
using System;
using System.Text;
using Rebex.Net.Servers;
using Rebex.Security;
using Rebex.Security.Cryptography;

/// <exclude />
public class SessionConfiguration : ChannelSettings2, IPropertyBag
{
	private readonly FileServer _server;
	private AccessPolicy _policy;
	private DiffieHellmanParameterCache _options;
	private Encoding _primaryEncoding;
	private Encoding _fallbackEncoding;

	/// <exclude />
	public bool IsEnabled { get; set; }

	/// <exclude />
	public string Realm { get; set; }

	/// <exclude />
	public string ServerBanner { get; set; }

	/// <exclude />
	public bool IsCaseSensitive { get; set; }

	/// <exclude />
	public string RootDirectory { get; set; }

	/// <exclude />
	public string HomeDirectory { get; set; }

	/// <exclude />
	public string ShellPath { get; set; }

	/// <exclude />
	public string Greeting { get; set; }

	/// <exclude />
	public bool AllowAnonymous { get; set; }

	/// <exclude />
	public bool IsReadOnly { get; set; }

	/// <exclude />
	public bool AllowShell { get; set; }

	/// <exclude />
	public bool EnableLogging { get; set; }

	/// <exclude />
	public bool ShowHiddenItems { get; set; }

	/// <exclude />
	public bool RestrictList { get; set; }

	/// <exclude />
	public bool IsServerRunning { get; set; }

	/// <exclude />
	public Encoding PrimaryEncoding
	{
		get
		{
			return _primaryEncoding;
		}
		set
		{
			if (value == null) throw new ArgumentNullException("value");
			// Rejecting null here, and the constructor's call through this setter, mean the field
			// is never null after construction.
			if (!IsSupportedEncoding(value))
				throw new NotSupportedException("Specified charset is not supported.");
			_primaryEncoding = value;
		}
	}

	private static bool IsSupportedEncoding(Encoding encoding)
	{
		return CodePageProvider.IsKnown(encoding) || CodePageProvider.IsSupported(encoding);
	}

	/// <exclude />
	public Encoding FallbackEncoding
	{
		get
		{
			return _fallbackEncoding;
		}
		set
		{
			if (value == null) throw new ArgumentNullException("value");
			if (!IsSupportedEncoding(value))
				throw new NotSupportedException("Specified charset is not supported.");
			_fallbackEncoding = value;
		}
	}

	/// <exclude />
	public AccessPolicy Policy
	{
		get
		{
			return _policy;
		}
		set
		{
			if (value == null) throw new ArgumentNullException("value");
			_policy = value;
			// Replacing the policy calls back into the server at once, so the server must already
			// be usable when this setter runs.
			_server.ApplySessionPaths();
		}
	}

	/// <exclude />
	public DiffieHellmanParameterCache Options
	{
		get
		{
			return _options;
		}
		set
		{
			if (value == null) throw new ArgumentNullException("value");
			_options = value;
			_server.ApplySessionPaths();
		}
	}

	internal SessionConfiguration(FileServer server)
	{
		DiffieHellmanParameters parameters = default(DiffieHellmanParameters);
		int minGroupSize = 0, maxGroupSize = 0, curGroup = 0;
		byte[] g = null, p = null;
		int groupBitCount = 0;

		_server = server;
		// The fields are assigned directly, not through the Policy and Options setters, which
		// skips their ApplySessionPaths call during construction.
		_policy = new AccessPolicy();
		_options = new DiffieHellmanParameterCache();

		// set default values
		IsEnabled = true;
		// The provider's default encoding is kept only if IsSupportedEncoding accepts it;
		// otherwise UTF-8 is used.
		PrimaryEncoding = IsSupportedEncoding(CodePageProvider.Default) ? CodePageProvider.Default : Encoding.UTF8;
		FallbackEncoding = Encoding.UTF8;
		AllowAnonymous = true;

		byte[][] b = Grp14.oakleyGroup14;

		// get allowed group exchange range
		_options.GetKeySizeRange(out minGroupSize, out maxGroupSize);

		// The table is read in pairs, P then G, so it must have an even length. Bit size is P's
		// byte length times eight: a 256-byte P counts as 2048 bits and is cached only if 2048
		// lies within the range read above, inclusive at both ends.
		for (curGroup = 0; curGroup < b.Length; curGroup += 2)
		{
			p = b[curGroup + 0];
			g = b[curGroup + 1];
			groupBitCount = p.Length * 8;

			if ((groupBitCount >= minGroupSize) && (groupBitCount <= maxGroupSize))
			{
				parameters.P = p;
				parameters.G = g;
				_options.CacheParameters(parameters, groupBitCount);
			}
		}
	}
}
