using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// X.509 AlgorithmIdentifier: the algorithm OID and its DER-encoded parameters (null when absent).
	/// </summary>
	public class AlgorithmIdentifier
	{
		public AlgorithmIdentifier(string oid, byte[] parameters)
		{
			Oid = new Oid(oid);
			Parameters = parameters;
		}

		public Oid Oid { get; }

		public byte[] Parameters { get; }

		public override string ToString() => Oid.Value;
	}
}
