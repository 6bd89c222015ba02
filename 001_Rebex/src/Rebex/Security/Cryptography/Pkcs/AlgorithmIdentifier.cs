using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// X.509 AlgorithmIdentifier: the algorithm OID and its DER-encoded parameters (null when absent).
	/// </summary>
	public class AlgorithmIdentifier : IAsn1Node
	{
		private DerOid oidNode;
		private Asn1SetContainer parametersNode;

		public AlgorithmIdentifier(string oid, byte[] parameters)
		{
			Oid = new Oid(oid);
			Parameters = parameters;
		}

		internal AlgorithmIdentifier()
		{
		}

		public Oid Oid { get; private set; }

		public byte[] Parameters { get; private set; }

		public override string ToString() => Oid.Value;

		/// <summary>
		/// The hash of a signature algorithm (RSA PKCS#1, DSA, ECDSA); for any other algorithm None,
		/// or a CryptographicException when it is required.
		/// </summary>
		internal HashingAlgorithmId GetHashAlgorithm(bool required)
		{
			// Only the OID is examined. Parameters play no part, and any OID not listed falls
			// through.
			switch (Oid.Value)
			{
				case "1.2.840.113549.1.1.4": return HashingAlgorithmId.MD5;
				case "1.2.840.113549.1.1.5":
				case "1.2.840.10040.4.3":
				case "1.2.840.10045.4.1": return HashingAlgorithmId.SHA1;
				case "1.2.840.113549.1.1.14":
				case "2.16.840.1.101.3.4.3.1":
				case "1.2.840.10045.4.3.1": return HashingAlgorithmId.SHA224;
				case "1.2.840.113549.1.1.11":
				case "2.16.840.1.101.3.4.3.2":
				case "1.2.840.10045.4.3.2": return HashingAlgorithmId.SHA256;
				case "1.2.840.113549.1.1.12":
				case "1.2.840.10045.4.3.3": return HashingAlgorithmId.SHA384;
				case "1.2.840.113549.1.1.13":
				case "1.2.840.10045.4.3.4": return HashingAlgorithmId.SHA512;
			}
			// With required false, an unknown OID gives None and no exception.
			if (required)
				throw new CryptographicException("Unsupported signature algorithm " + Oid.Value + ".");
			return HashingAlgorithmId.None;
		}

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		}

		/// <summary>
		/// Child 0 is the algorithm OID and child 1 the optional parameters. Any further child gets
		/// null.
		/// </summary>
		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					oidNode = new DerOid();
					return oidNode;
				case 1:
					parametersNode = new Asn1SetContainer();
					return parametersNode;
				default:
					return null;
			}
		}

		void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.End()
		{
			// A missing OID is rejected. Missing parameters leave Parameters null.
			if (oidNode == null)
				throw new CryptographicException("Algorithm identifier does not contain an algorithm.");
			Oid = new Oid(oidNode.Oid.Value);
			// Parameters are kept as the raw encoding of whatever element followed the OID.
			Parameters = parametersNode == null ? null : Asn1Visitor.Write(parametersNode);
		}

		void IAsn1Node.Accept(Asn1Visitor visitor)
		{
			// A null Parameters omits the field entirely. An explicit ASN.1 NULL must be passed as
			// its encoding.
			if (Parameters == null)
				visitor.WriteSequence(new DerOid(Oid.Value));
			else
				visitor.WriteSequence(new DerOid(Oid.Value), new Asn1SetContainer(Parameters));
		}
	}
}
