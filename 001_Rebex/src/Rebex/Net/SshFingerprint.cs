using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Fingerprint of an SSH public key: a hash of its public key blob. ToString gives the form
	/// OpenSSH shows, "SHA256:" and the unpadded base64 of the SHA-256 hash.
	/// </summary>
	public class SshFingerprint
	{
		private readonly byte[] _publicKey;

		internal SshFingerprint(byte[] publicKey)
		{
			_publicKey = publicKey;
		}

		public byte[] ToArray(SignatureHashAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case SignatureHashAlgorithm.MD5: return MD5.HashData(_publicKey);
				case SignatureHashAlgorithm.SHA1: return SHA1.HashData(_publicKey);
				case SignatureHashAlgorithm.SHA256: return SHA256.HashData(_publicKey);
				case SignatureHashAlgorithm.SHA384: return SHA384.HashData(_publicKey);
				case SignatureHashAlgorithm.SHA512: return SHA512.HashData(_publicKey);
				default: throw new NotSupportedException("Fingerprint hash " + algorithm + " is not supported.");
			}
		}

		public byte[] ToHashBytes(SignatureHashAlgorithm algorithm) => ToArray(algorithm);

		/// <summary>MD5 gives colon-separated hex ("ab:01:..."), the SHA hashes "SHA256:base64".</summary>
		public string ToString(SignatureHashAlgorithm algorithm)
		{
			var hash = ToArray(algorithm);
			if (algorithm == SignatureHashAlgorithm.MD5)
				return BitConverter.ToString(hash).Replace('-', ':').ToLowerInvariant();
			return algorithm + ":" + Convert.ToBase64String(hash).TrimEnd('=');
		}

		public override string ToString() => ToString(SignatureHashAlgorithm.SHA256);
	}
}
