using System;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Abstract source of master secret bytes from a protocol version, a hash choice and a seed;
/// Dispose releases whatever key material an implementation holds.
/// </summary>
internal abstract class SecretDeriver : IDisposable
{
	
	protected const string MasterSecretLabel = "master secret";
	public abstract byte[] Derive(TlsProtocol protocol, SignatureHashAlgorithm hashAlgorithm, byte[] seed);
	
	public abstract void Dispose();
	
}
