/*
 * Builds and parses the TLS CertificateRequest handshake message, which holds a list of client
 * certificate types, a signature-algorithm list sent only for TLS 1.2 and later, and the
 * DER-encoded distinguished names of acceptable authorities. One constructor fills the fields for
 * sending, and the other decodes them from a received buffer. Length reports the byte count that
 * Write fills, so a caller can size the buffer from it. The 4-byte handshake header comes from the
 * base class.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Client certificate request message.
/// </summary>
internal class CertificateRequestMessage: HandshakeMessage {
	private byte[] certificate_types;
	private ushort[] signature_algorithms;
	private DistinguishedName[] certificate_authorities;

	public DistinguishedName[] CertificateAuthorities {
		get { return certificate_authorities; }
	}

	public override int Length {
		get {
			// Starts with the 4-byte header. For example, two types, six algorithms and no
			// authorities give 4 + 3 + 14 + 2 = 23 bytes.
			int subtotal = 4;
			subtotal += 1 + certificate_types.Length;
			// The field is null below TLS 1.2, and then its two-byte length prefix is left out as
			// well, the same way Write and the parsing constructor handle it.
			if (signature_algorithms != null)
				subtotal += 2 + signature_algorithms.Length * 2;

			subtotal += 2;

			for (int i = 0; i < certificate_authorities.Length; i++)
				subtotal += certificate_authorities[i].GetDerEncoding().Length + 2;

			return subtotal;
		}
	}

	public override void Write(byte[] buffer, int index) {
		base.Write(buffer, index);
		index += 4;

		// The type list has a single-byte length prefix.
		buffer[index++] = (byte)certificate_types.Length;
		certificate_types.CopyTo(buffer, index); index += certificate_types.Length;

		if (signature_algorithms != null) {
			// The prefix is a big-endian byte count, which is twice the number of entries.
			int size = signature_algorithms.Length * 2;
			buffer[index++] = (byte)((size >> 8) & 0xff);
			buffer[index++] = (byte)(size & 0xff);
			for (int i = 0; i < signature_algorithms.Length; i++) {
				buffer[index++] = (byte)(signature_algorithms[i] >> 8);
				buffer[index++] = (byte)((signature_algorithms[i]) & 0xff);
			}
		}

		index += 2; // skip distinguished names length (for now)
		int dnstart = index;

		for (int i = 0; i < certificate_authorities.Length; i++) {
			DistinguishedName dn = certificate_authorities[i];
			byte[] dnbytes = dn.GetDerEncoding();

			// write DN length
			buffer[index++] = (byte)((dnbytes.Length >> 8) & 0xff);
			buffer[index++] = (byte)(dnbytes.Length & 0xff);

			// write DN
			dnbytes.CopyTo(buffer, index); index += dnbytes.Length;
		}

		// Fills in the reserved prefix. The total counts each name's 2-byte prefix plus its
		// encoding, so names of 50 and 60 bytes give 114.
		int dnlen = index - dnstart;
		buffer[dnstart - 2] = (byte)((dnlen >> 8) & 0xff);
		buffer[dnstart - 1] = (byte)(dnlen & 0xff);
	}

	public CertificateRequestMessage(DistinguishedName[] cas, TlsProtocol version)
		: base(HandshakeType.CertificateRequest) {
		// The array is stored as given, and Length and Write walk it, so it has to be non-null.
		this.certificate_authorities = cas;

		// available client certificate types
		this.certificate_types = new byte[] { /* rsa */ 1, /* dsa */ 2 };

		// TLS 1.2+
		if (version >= TlsProtocol.v1_2)
			this.signature_algorithms = new ushort[] { 257, 513, 1025, 1281, 1537, 514 };
	}

	/// <summary>
	/// The index points at the handshake header, and index + length marks the end of the message,
	/// header included. Every read is checked against that end, and a failed check raises a
	/// DecodeError alert.
	/// </summary>
	public CertificateRequestMessage(byte[] buffer, int index, int length, TlsProtocol version)
		: base(HandshakeType.CertificateRequest) {

		// skip header
		int current = index + 4;

		// read certificate types
		if (index + length < current + 1)
			throw new TlsException(AlertDescription.DecodeError, StringFormatter.Format("Invalid {0} message.", new object[] { "CertificateRequest" }));
		int datalen = buffer[current++];
		if (index + length < (current + datalen))
			throw new TlsException(AlertDescription.DecodeError, StringFormatter.Format("Invalid {0} message.", new object[] { "CertificateRequest" }));

		this.certificate_types = new byte[datalen];
		Array.Copy(buffer, current, certificate_types, 0, datalen);
		current += datalen;

		// read signature algorithms, if TLS 1.2+
		if (version >= TlsProtocol.v1_2) {
			if (index + length < (current + 2))
				throw new TlsException(AlertDescription.DecodeError, StringFormatter.Format("Invalid {0} message.", new object[] { "CertificateRequest" }));
			datalen = buffer[current] * 0x100 + buffer[current + 1];
			current += 2;
			// Each algorithm takes two bytes, so an odd byte count is rejected.
			if (index + length < (current + datalen) || (datalen & 1) != 0)
				throw new TlsException(AlertDescription.DecodeError, StringFormatter.Format("Invalid {0} message.", new object[] { "CertificateRequest" }));

			datalen /= 2;
			this.signature_algorithms = new ushort[datalen];
			for (int i = 0; i < datalen; i++) {
				this.signature_algorithms[i] = (ushort)(buffer[current] * 0x100 + buffer[current + 1]);
				current += 2;
			}
		}

		// read distinguished names
		if (index + length < (current + 2))
			throw new TlsException(AlertDescription.DecodeError, StringFormatter.Format("Invalid {0} message.", new object[] { "CertificateRequest" }));
		datalen = buffer[current] * 0x100 + buffer[current + 1];
		current += 2;

		// Names are read until current reaches this end, and each name carries its own two-byte
		// length.
		int end = current + datalen;
		var cas = new System.Collections.ArrayList();

		while (current < end) {
			if (index + length < (current + 2))
				throw new TlsException(AlertDescription.DecodeError, StringFormatter.Format("Invalid {0} message.", new object[] { "CertificateRequest" }));
			datalen = (buffer[current] * 0x100 + buffer[current + 1]);
			if (index + length < (current + 2 + datalen))
				throw new TlsException(AlertDescription.DecodeError, StringFormatter.Format("Invalid {0} message.", new object[] { "CertificateRequest" }));

			byte[] data = new byte[datalen];
			Array.Copy(buffer, current + 2, data, 0, datalen);

			DistinguishedName dn = new DistinguishedName(data);
			cas.Add(dn);

			current += 2 + datalen;
		}

		// An empty authority list gives an empty array, not null.
		this.certificate_authorities = (DistinguishedName[])cas.ToArray(typeof(DistinguishedName));
	}
}
