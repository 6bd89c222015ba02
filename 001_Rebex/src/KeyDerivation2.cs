using System;

/// <summary>
/// Creates the ephemeral key pair of a key share for a named group (RFC 8446 section 4.2.8).
/// </summary>
internal interface KeyDerivation2 : IDisposable
{
	KeyExchange CreateExchange(NamedGroup namedGroup);

	KeyExchange CreateKeyExchange(NamedGroup namedGroup) => CreateExchange(namedGroup);
}
