/*
 * Adapts the shared block engine, with the Md5Transform compression, to the .NET MD5 class.
 * HashCore and HashFinal forward to Update and ComputeHash.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Rebex;

internal class ManagedMd5 : MD5
{
	private readonly BlockHashBase engine;

	internal IHashAlgorithm GetEngine()
	{
		return engine;
	}

	public ManagedMd5()
		: this(skipFipsCheck: false)
	{
	}

	internal ManagedMd5(bool skipFipsCheck)
	{
		// The public constructor throws when FIPS mode is reported. Internal callers can skip this
		// check.
		if (!skipFipsCheck)
		{
			if (ConfigWarnings.FipsMode)
			{
				throw new CryptographicException("Algorithm not supported in FIPS-compliant mode.");
			}
		}

		HashSizeValue = 128;
		engine = new Md5Transform();
	}

	public override void Initialize()
	{
		engine.Reset();
	}

	protected override void HashCore(byte[] buffer, int offset, int count)
	{
		engine.Update(buffer, offset, count);
	}

	protected override byte[] HashFinal()
	{
		return HashValue = engine.ComputeHash();
	}
}
