namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Diffie-Hellman group: prime P, generator G (unsigned big-endian) and, when a key is held,
	/// the private X and public Y values.
	/// </summary>
	public struct DiffieHellmanParameters
	{
		public byte[] P;
		public byte[] G;
		public byte[] X;
		public byte[] Y;
	}
}
