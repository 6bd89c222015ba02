using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// X.509 SubjectPublicKeyInfo: an algorithm identifier and the public key bits. Loads DER or PEM
	/// ("PUBLIC KEY", "RSA PUBLIC KEY").
	/// </summary>
	public partial class PublicKeyInfo : IAsn1Node
	{
		private byte[] _encoded;
		private AlgorithmIdentifier _algorithm;
		private byte[] _publicKey;
		private Asn1SetContainer _node;

		public PublicKeyInfo()
		{
		}

		public PublicKeyInfo(byte[] encoded)
		{
			Decode(encoded);
		}

		public PublicKeyInfo(RSAParameters parameters)
		{
			using (var rsa = RSA.Create())
			{
				rsa.ImportParameters(parameters);
				Decode(rsa.ExportSubjectPublicKeyInfo());
			}
		}

		public PublicKeyInfo(DSAParameters parameters)
		{
			using (var dsa = DSA.Create())
			{
				dsa.ImportParameters(parameters);
				Decode(dsa.ExportSubjectPublicKeyInfo());
			}
		}

		internal PublicKeyInfo(string oid, byte[] parameters, byte[] publicKey)
		{
			// Builds a DER SubjectPublicKeyInfo. parameters must be one complete encoded element,
			// or null to leave it out.
			var writer = new AsnWriter(AsnEncodingRules.DER);
			using (writer.PushSequence())
			{
				using (writer.PushSequence())
				{
					writer.WriteObjectIdentifier(oid);
					if (parameters != null)
						writer.WriteEncodedValue(parameters);
				}
				writer.WriteBitString(publicKey);
			}
			Decode(writer.Encode());
		}

		public bool IsEmpty => _encoded == null;

		public AlgorithmIdentifier KeyAlgorithm => _algorithm;

		public void Load(Stream input)
		{
			var ms = new MemoryStream();
			input.CopyTo(ms);
			// PEM input with either label, or raw DER, is accepted. The label found is not used.
			Decode(PemData.Decode(ms.ToArray(), "PUBLIC KEY", "RSA PUBLIC KEY", out string label));
		}

		public void Load(string fileName)
		{
			using (var input = File.OpenRead(fileName))
				Load(input);
		}

		public void Save(Stream output)
		{
			// Writes the stored encoding (DER form, not PEM). Fails on an empty instance.
			output.Write(_encoded, 0, _encoded.Length);
		}

		public byte[] ToBytes() => (byte[])_encoded.Clone();

		public byte[] GetPublicKeyBytes() => (byte[])_publicKey.Clone();

		public RSAParameters GetRSAParameters()
		{
			using (var rsa = RSA.Create())
			{
				rsa.ImportSubjectPublicKeyInfo(_encoded, out _);
				return rsa.ExportParameters(false);
			}
		}

		/// <summary>
		/// Empty instances are never equal, not even to themselves. Otherwise the encoded bytes are
		/// compared.
		/// </summary>
		public override bool Equals(object obj) => obj is PublicKeyInfo other && _encoded != null && other._encoded != null && _encoded.SequenceEqual(other._encoded);

		/// <summary>
		/// Hashes the same encoded bytes Equals compares, so equal instances hash alike.
		/// </summary>
		public override int GetHashCode() => _encoded == null ? 0 : Convert.ToBase64String(_encoded).GetHashCode();

		/// <summary>
		/// Inside a larger ASN.1 tree, the whole sequence is captured through a container and
		/// decoded from its raw bytes at End.
		/// </summary>
		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
			Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
			_node = new Asn1SetContainer();
			((IAsn1Node)_node).Begin(type, constructed, length);
		}

		IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index) => ((IAsn1Node)_node).GetChild(type, constructed, index);

		void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.End()
		{
			Decode(_node.RawData);
			_node = null;
		}

		void IAsn1Node.Accept(Asn1Visitor visitor) => visitor.WriteEncoded(_encoded, 0, _encoded.Length);

		private void Decode(byte[] der)
		{
			try
			{
				// A BER reader accepts non-DER input. _encoded keeps the bytes as given, so two
				// encodings of one key are not Equal.
				var reader = new AsnReader(der, AsnEncodingRules.BER);
				var spki = reader.ReadSequence();
				if (reader.HasData)
				{
					// This is a CryptographicException, which the catch below does not handle, so
					// trailing data never triggers the PKCS#1 fallback.
					throw new CryptographicException("Unexpected data after the public key info.");
				}
				var alg = spki.ReadSequence();
				string oid = alg.ReadObjectIdentifier();
				// Parameters are optional and kept as their encoding.
				byte[] parameters = alg.HasData ? alg.ReadEncodedValue().ToArray() : null;
				// The unused-bits count of the BIT STRING is discarded.
				byte[] key = spki.ReadBitString(out _);
				_algorithm = new AlgorithmIdentifier(oid, parameters);
				_publicKey = key;
				// All reads that can throw happen before any field is assigned, so a failed decode
				// leaves the earlier state intact.
				_encoded = der;
			}
			catch (AsnContentException ex)
			{
				// A PKCS#1 RSAPublicKey (SEQUENCE of modulus and exponent) is taken as an RSA key.
				try
				{
					using (var rsa = RSA.Create())
					{
						rsa.ImportRSAPublicKey(der, out int read);
						Decode(rsa.ExportSubjectPublicKeyInfo());
						return;
					}
				}
				catch (CryptographicException)
				{
				}
				// The original ASN.1 error is kept as the inner exception.
				throw new CryptographicException("Invalid public key info.", ex);
			}
		}
	}
}
