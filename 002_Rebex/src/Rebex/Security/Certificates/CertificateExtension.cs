using System.Security;
using System.Runtime.ExceptionServices;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

// ReSharper disable NonReadonlyMemberInGetHashCode
// ReSharper disable PossibleNullReferenceException
// ReSharper disable ReturnTypeCanBeNotNullable
// ReSharper disable ConditionIsAlwaysTrueOrFalse

namespace Rebex.Security.Certificates
{
	// http://www.alvestrand.no/objectid/2.5.29.html
	// http://www.ietf.org/rfc/rfc3280.txt

	/// <summary>
	/// A single X.509 certificate extension.
	/// </summary>
	public class CertificateExtension : IAsn1Node
	{
		private AsnCodec _oid;
		private BooleanValue _critical;
		private Asn1OctetString _value;

		private byte[] _valueClone;

		/// <summary>Creates a new <see cref="CertificateExtension"/> with the specified <paramref name="oid"/>, value of the <paramref name="critical"/> flag and the <paramref name="value"/>.</summary>
		/// <param name="oid">The obj id as a string.</param>
		/// <param name="critical">Indicates whether the extension is critical.</param>
		/// <param name="value">The extension value.</param>
		/// <remarks>If <paramref name="critical"/> is false, the extension is not encoded with the critical field to comply with ASN.1 BER/DER encoding rules.</remarks>
		public CertificateExtension(string oid, bool critical, byte[] value)
			: this(new ObjectIdentifier(oid), critical, value)
		{
		}

		/// <summary>Creates a new <see cref="CertificateExtension"/> with the specified <paramref name="oid"/>, value of the <paramref name="critical"/> flag and the <paramref name="value"/>.</summary>
		/// <param name="oid">The obj id.</param>
		/// <param name="critical">Indicates whether the extension is critical.</param>
		/// <param name="value">The extension value.</param>
		/// <remarks>If <paramref name="critical"/> is false, the extension is not encoded with the critical field to comply with ASN.1 BER/DER encoding rules.</remarks>
		internal CertificateExtension(ObjectIdentifier oid, bool critical, byte[] value)
		{
			_oid = new AsnCodec(oid);
			// Critical is stored only when true. When it is absent, the Critical property reports
			// false and the encoding leaves the field out.
			if (critical == true)
				_critical = new BooleanValue(critical);

			_value = new Asn1OctetString(value);
		}

		internal CertificateExtension()
		{
		}

		/// <summary>Creates a new extended key usage extension.</summary>
		/// <param name="oid">One or more OID.</param>
		/// <param name="critical">Indicates whether the extension is critical.</param>
		/// <returns>A new X.509 certificate extension.</returns>
		public static CertificateExtension CreateExtendedKeyUsage(bool critical, params string[] oid)
		{
			var oids = new ObjectIdentifierList();
			for (int i = 0; i < oid.Length; i++)
			{
				// Each OID string becomes one entry, in the order given. An empty array produces
				// an empty list.
				oids.Add(new AsnCodec(oid[i]));
			}
			return new CertificateExtension(new ObjectIdentifier("2.5.29.37"), critical, AsnWriter.Encode(oids));
		}

		/// <summary>Creates a new <see cref="CertificateExtension"/> with the specified cryptographic key usage.</summary>
		/// <param name="keyUsage">Cryptographic operations in which the public key of the certificate will be used.</param>
		/// <returns>A new <see cref="CertificateExtension"/>.</returns>
		public static CertificateExtension CreateKeyUsage(AccessFlags keyUsage)
		{
			SignatureValue keyUsageBits = GetKeyUsageBits(keyUsage);
			// The key usage extension is always marked critical.
			return new CertificateExtension(new ObjectIdentifier("2.5.29.15"), true, keyUsageBits.GetEncoded());
		}

		private static SignatureValue GetKeyUsageBits(AccessFlags keyUsage)
		{
			// Only the low 16 bits of the flags are encoded.
			int value = (int)keyUsage & 65535;
			// Each later check overwrites usedBits, so the last matching flag in this order
			// decides it. For example, Mode128 together with Mode2 gives 7, and Mode32768 beats
			// everything.
			int usedBits = 0;
			if ((keyUsage & AccessFlags.Mode128) != 0)
			{
				usedBits = 1;
			}

			if ((keyUsage & AccessFlags.Mode64) != 0)
			{
				usedBits = 2;
			}

			if ((keyUsage & AccessFlags.Mode32) != 0)
			{
				usedBits = 3;
			}

			if ((keyUsage & AccessFlags.Mode16) != 0)
			{
				usedBits = 4;
			}

			if ((keyUsage & AccessFlags.Mode8) != 0)
			{
				usedBits = 5;
			}

			if ((keyUsage & AccessFlags.Mode4) != 0)
			{
				usedBits = 6;
			}

			if ((keyUsage & AccessFlags.Mode2) != 0)
			{
				usedBits = 7;
			}

			if ((keyUsage & AccessFlags.Mode1) != 0)
			{
				usedBits = 8;
			}
			if ((keyUsage & AccessFlags.Mode32768) != 0)
			{
				usedBits = 9;
			}

			// Nine used bits need two bytes, so 16 - 9 = 7 bits are unused. Otherwise one byte is
			// written. With only Mode32 set that byte has 8 - 3 = 5 unused bits, and with no
			// listed flag all 8 bits are unused.
			if (usedBits > 8)
			{
				return new SignatureValue(new byte[] {
					(byte)(value & 0xFF),
					(byte)(value >> 8 & 0xFF),
				}, 16 - usedBits);
			}
			else
			{
				return new SignatureValue(new byte[] {
					(byte)value},
					8 - usedBits);
			}
		}

		/// <summary>Gets the oid of this extension (as string). For example, the oid of the "basic constraints"-extension is "2.5.29.19".</summary>
		/// <value>The oid of this extension (as string).</value>
		public string Oid => _oid.Value.Value;

		/// <summary>Gets a value indicating whether this extension is critical (has to be processed by the application that validates the certificate).</summary>
		/// <value>A value indicating whether this extension is critical.</value>
		public bool Critical
		{
			get
			{
				if (_critical == null)
					return false;

				return _critical.GetValue();
			}
		}

		/// <summary>Gets extension value as an array of bytes. The contents of this array are specific to a particular extension (see <see cref="Oid"/>).</summary>
		/// <value>The extension value as an array of bytes.</value>
		public byte[] Value
		{
			get
			{
				// The clone is made on first read and cached. Later calls return the same array,
				// so changes a caller makes to it show in later reads but never reach _value.
				if (_valueClone == null)
				{
					_valueClone = (byte[])_value.Value.Clone();
				}

				return _valueClone;
			}
		}

		#region IASN1

		void IAsn1Node.WriteHeader(Asn1Type type, bool optional, int tag)
		{
			Asn1Helper.VerifyAndThrow(Asn1Type.Sequence, type, optional);
		}

		IAsn1Node IAsn1Node.BeginNode(Asn1Type type, bool optional, int tag)
		{
			// Tag 0 is the OID. Because the critical flag is optional, tag 1 is either the boolean
			// or, when it is missing, the value itself. Tag 2 is taken as the value only if none
			// was set yet. Any other tag returns null.
			switch (tag)
			{
				case 0:
					_oid = new AsnCodec();
					return _oid;
				case 1:
					{
						Asn1Type item = type;
						if (item == Asn1Type.BoolValue)
						{
							_critical = new BooleanValue();
							return _critical;
						}
						_value = new Asn1OctetString();
						return _value;
					}
				case 2:
					if (_value != null)
						break;
					_value = new Asn1OctetString();
					return _value;
				default:
					return null;
			}
			return null;
		}

		void IAsn1Node.WriteContent(byte[] data, int offset, int length)
		{
		}

		void IAsn1Node.EndNode()
		{
		}

		void IAsn1Node.Accept(AsnWriter encoder)
		{
			// Critical is written only when it was set, which mirrors the optional field accepted
			// by BeginNode.
			if (_critical != null)
			{
				encoder.AddAsn1(new IAsn1Node[] { _oid, _critical, _value });
			}
			else
			{
				encoder.AddAsn1(new IAsn1Node[] { _oid, _value });
			}
		}

		#endregion
	}
}
