using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// An X.509 extension (RFC 5280 section 4.1): its OID, whether it is critical, and its value
	/// (the DER encoding of the extension's own structure).
	/// </summary>
	public class CertificateExtension : IAsn1Node
	{
		private DerOid oidNode;
		private BooleanValue criticalNode;
		private KeyBlob valueNode;

		/// <summary>
		/// An extension of the given OID, critical flag and value. A false critical flag is left
		/// out of the encoding (its DEFAULT).
		/// </summary>
		public CertificateExtension(string oid, bool critical, byte[] value)
		{
			oidNode = new DerOid(oid);
			if (critical)
				criticalNode = new BooleanValue(critical);
			valueNode = new KeyBlob(value);
		}

		internal CertificateExtension()
		{
		}

		public string Oid => oidNode.Oid.Value;

		public bool Critical => criticalNode != null && criticalNode.GetValue();

		public byte[] Value => (byte[])valueNode.Data.Clone();

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
		{
			// critical BOOLEAN DEFAULT FALSE may be left out, so the value is the second or the
			// third child.
			if (index == 0)
			{
				oidNode = new DerOid();
				return oidNode;
			}
			if (index == 1 && type == Asn1Type.Boolean)
			{
				criticalNode = new BooleanValue();
				return criticalNode;
			}
			if (valueNode == null)
			{
				valueNode = new KeyBlob();
				return valueNode;
			}
			return null;
		}

		void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.End()
		{
			if (oidNode == null || valueNode == null)
				throw new CryptographicException("Invalid certificate extension.");
		}

		void IAsn1Node.Accept(Asn1Visitor visitor)
		{
			if (criticalNode != null)
				visitor.WriteSequence(oidNode, criticalNode, valueNode);
			else
				visitor.WriteSequence(oidNode, valueNode);
		}
	}
}
