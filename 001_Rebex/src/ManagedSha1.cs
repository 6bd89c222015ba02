/*
 * Wraps the block engine, with the Sha1Transform compression, as a general HashAlgorithm. HashCore
 * and HashFinal forward to Update and ComputeHash, and the reported size is 128 bits, matching the
 * engine's 16-byte output.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Rebex;

internal class ManagedSha1 : HashAlgorithm
{
	private readonly BlockHashBase engine;

	internal IHashAlgorithm GetEngine()
	{
		return engine;
	}

	public ManagedSha1()
		: this(skipFipsCheck: false)
	{
	}

	internal ManagedSha1(bool skipFipsCheck)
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
		engine = new Sha1Transform();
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
