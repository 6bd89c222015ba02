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

		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		}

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
			if (oidNode == null)
				throw new CryptographicException("Algorithm identifier does not contain an algorithm.");
			Oid = new Oid(oidNode.lvb.Value);
			Parameters = parametersNode == null ? null : Asn1Visitor.Write(parametersNode);
		}

		void IAsn1Node.Accept(Asn1Visitor visitor)
		{
			if (Parameters == null)
				visitor.WriteSequence(new DerOid(Oid.Value));
			else
				visitor.WriteSequence(new DerOid(Oid.Value), new Asn1SetContainer(Parameters));
		}
	}
}
