using Rebex.Security.Cryptography;

internal static partial class AlgorithmIdentifierFactory
{
	/// <summary>
	/// Maps a hash name of the SFTP check-file extension ("md5", "sha1", "sha224", "sha256",
	/// "sha384", "sha512", "crc32") to its algorithm; other names give 0.
	/// </summary>
	internal static HashingAlgorithmId Parse(string name)
	{
		switch (name)
		{
			case "md5": return HashingAlgorithmId.MD5;
			case "sha1": return HashingAlgorithmId.SHA1;
			case "sha224": return HashingAlgorithmId.SHA224;
			case "sha256": return HashingAlgorithmId.SHA256;
			case "sha384": return HashingAlgorithmId.SHA384;
			case "sha512": return HashingAlgorithmId.SHA512;
			case "crc32": return (HashingAlgorithmId)Rebex.IO.ChecksumAlgorithm.CRC32;
			default: return 0;
		}
	}

	/// <summary>
	/// The check-file name of the algorithm, the reverse of Parse.
	/// </summary>
	internal static string GetName(HashingAlgorithmId algorithm)
	{
		switch (algorithm)
		{
			case HashingAlgorithmId.MD5: return "md5";
			case HashingAlgorithmId.SHA1: return "sha1";
			case HashingAlgorithmId.SHA224: return "sha224";
			case HashingAlgorithmId.SHA256: return "sha256";
			case HashingAlgorithmId.SHA384: return "sha384";
			case HashingAlgorithmId.SHA512: return "sha512";
			case (HashingAlgorithmId)Rebex.IO.ChecksumAlgorithm.CRC32: return "crc32";
			default: return null;
		}
	}

	/// <summary>
	/// Throws when the value is not one of the named checksum algorithms.
	/// </summary>
	internal static void ValidateChecksumAlgorithm(Rebex.IO.ChecksumAlgorithm algorithm, string paramName)
	{
		if (!System.Enum.IsDefined(typeof(Rebex.IO.ChecksumAlgorithm), algorithm))
			throw new System.ArgumentOutOfRangeException(paramName, "Unsupported checksum algorithm.");
	}
}
