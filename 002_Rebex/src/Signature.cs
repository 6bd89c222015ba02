/*
 * Pairs signature bytes with a signature scheme and rejects scheme 0 at construction.
 */
using System;

internal class Signature
{
	/// <summary>
	/// Only the value bytes carry the Persisted attribute; the scheme does not.
	/// </summary>
	[Persisted]
	DataBuffer<byte> _os;
	SignatureScheme _signatureAlgorithm;

	public Signature(DataBuffer<byte> p_key, SignatureScheme p_signatureAlgorithm)
	{
		if (p_signatureAlgorithm == 0)
			throw new ArgumentException("signatureAlgorithm");

		Algorithm = p_signatureAlgorithm;
		_os = p_key;
	}

	public DataBuffer<byte> SignatureValue
	{
		get { return _os; }
	}

	public SignatureScheme Algorithm
	{
		get { return _signatureAlgorithm; }
		private set { _signatureAlgorithm = value; }
	}
}
