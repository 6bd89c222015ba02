using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// A message or entry that carries a TLS extension block (RFC 8446 section 4.2).
/// </summary>
internal interface IExtensionCollection
{
	/// <summary>The extensions in the order they stand on the wire.</summary>
	Segment<Extension> Extensions { get; }

	IEnumerable<Extension> GetExtensions(ExtensionType extensionType);

	/// <summary>The length in bytes of the extension block, without its own 2-byte length field.</summary>
	int GetExtensionsLength();

	bool HasExtension(ExtensionType extensionType);
}
