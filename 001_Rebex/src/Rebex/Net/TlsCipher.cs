using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// The algorithms a TLS connection negotiated.
	/// </summary>
	public class TlsCipher
	{
		/// <summary>Cipher of a connection that has not negotiated yet.</summary>
		public static readonly TlsCipher None = new TlsCipher(TlsBulkCipherAlgorithm.None, TlsMacAlgorithm.None, TlsBulkCipherMode.None, 0, 0, 0, 0, 0, 0, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.None, TlsCipherSuiteId.NULL, SignatureHashAlgorithm.MD5, false);

		/// <summary>
		/// Every field is readonly, so an instance never changes after construction, and the shared
		/// None instance cannot be altered.
		/// </summary>
		private readonly TlsBulkCipherAlgorithm _cipherAlgorithm;
		private readonly TlsMacAlgorithm _macAlgorithm;
		private readonly TlsBulkCipherMode _cipherMode;
		private readonly int _blockSize;
		private readonly int _keySize;
		private readonly int _effectiveKeySize;
		private readonly int _ivSize;
		private readonly int _macSize;
		private readonly int _macKeySize;
		private readonly int _hashSize;
		private readonly TlsProtocol _protocol;
		private readonly TlsKeyExchangeAlgorithm _keyExchange;
		private readonly TlsCipherSuiteId _cipherSuite;
		private readonly SignatureHashAlgorithm _signatureHash;
		private readonly bool _exportable;

		/// <summary>
		/// Stores each argument as given, with no range checks. None passes zero for every size.
		/// </summary>
		internal TlsCipher(TlsBulkCipherAlgorithm cipherAlgorithm, TlsMacAlgorithm macAlgorithm, TlsBulkCipherMode cipherMode, int blockSize, int keySize, int effectiveKeySize, int ivSize, int macSize, int macKeySize, int hashSize, TlsProtocol protocol, TlsKeyExchangeAlgorithm keyExchange, TlsCipherSuiteId cipherSuite, SignatureHashAlgorithm signatureHash, bool exportable)
		{
			_cipherAlgorithm = cipherAlgorithm;
			_macAlgorithm = macAlgorithm;
			_cipherMode = cipherMode;
			_blockSize = blockSize;
			_keySize = keySize;
			_effectiveKeySize = effectiveKeySize;
			_ivSize = ivSize;
			_macSize = macSize;
			_macKeySize = macKeySize;
			_hashSize = hashSize;
			_protocol = protocol;
			_keyExchange = keyExchange;
			_cipherSuite = cipherSuite;
			_signatureHash = signatureHash;
			_exportable = exportable;
		}

		public TlsBulkCipherAlgorithm CipherAlgorithm => _cipherAlgorithm;
		public TlsMacAlgorithm MacAlgorithm => _macAlgorithm;
		public TlsBulkCipherMode CipherMode => _cipherMode;
		public int BlockSize => _blockSize;
		/// <summary>Key length in bytes.</summary>
		public int KeySize => _keySize;
		/// <summary>
		/// Kept separate from KeySize. Both are zero for None.
		/// </summary>
		public int EffectiveKeySize => _effectiveKeySize;
		public int IvSize => _ivSize;
		public int MacSize => _macSize;
		public int MacKeySize => _macKeySize;
		public int HashSize => _hashSize;
		public TlsProtocol Protocol => _protocol;
		public TlsKeyExchangeAlgorithm KeyExchangeAlgorithm => _keyExchange;
		public TlsCipherSuiteId CipherSuite => _cipherSuite;
		/// <summary>
		/// None reports MD5 here, not Unsupported, so testing for Unsupported does not detect a
		/// connection that has not negotiated.
		/// </summary>
		public SignatureHashAlgorithm SignatureHashAlgorithm => _signatureHash;
		public bool Exportable => _exportable;
	}
}
