using System;
using System.Collections.Generic;

using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{

	/// <summary>
	/// An X.500 distinguished name.
	/// </summary>
	[Serializable]
	public class DistinguishedName
	{
		#region DistinguishedName members

		private X500DistinguishedName _dn;

		private byte[] RawData => _dn.RawData;

		/// <summary>
		/// Creates a <see cref="DistinguishedName" /> from DER encoded X.501 distinguished name.
		/// </summary>
		public DistinguishedName(byte[] encoded) => _dn = new X500DistinguishedName(encoded);

		/// <summary>
		/// Creates a new distinguished name from a given string.
		/// </summary>
		public DistinguishedName(string dn)
		{
			if (dn == null)
				throw new ArgumentNullException(nameof(dn));

			// Reversed makes the last component in the text the first RDN in the encoding, so
			// "CN=a, C=US" encodes C first.
			_dn = new X500DistinguishedName(dn, X500DistinguishedNameFlags.Reversed);
			// Rebuilding from the encoded bytes makes this instance behave like one created from
			// the same DER bytes.
			_dn = new X500DistinguishedName(_dn.RawData);
		}

		internal NativeBuffer ToNativeBuffer()
		{
			var raw = _dn.RawData;
			// Layout: a 32-bit length at 0, a data pointer at IntPtr.Size, and the name bytes from
			// 2 * IntPtr.Size. A 100-byte name on 64-bit takes 116 bytes.
			var data = new NativeBuffer(raw.Length + (2 * IntPtr.Size));

			data.WriteInt32(0, raw.Length);
			// The pointer is absolute and points into this same buffer, so it holds only while the
			// buffer stays at this address.
			data.WriteIntPtr(IntPtr.Size, new IntPtr(data.GetPointer().ToInt64() + (2 * IntPtr.Size)));
			data.WriteBytes(raw, 0, raw.Length, 2 * IntPtr.Size);

			return data;
		}

		/// <summary>
		/// Returns the common name (CN) from the distinguished name.
		/// </summary>
		/// <returns>The common name from the distinguished name. Returns <b>null</b> if this distinguished name does not contain a common name.</returns>
		public string GetCommonName()
		{
			var dn = RawData;

			var r = new DistinguishedName2();
			Asn1Codec.Decode(r, dn);

			foreach (var elms in r)
			{
				foreach (var elm in elms)
				{
					if (elm.objectID.Value == "2.5.4.3")
						return OidRegistry.ExtractString(elm.value).Value;
				}
			}

			return null;
		}

		/// <summary>
		/// Gets an array of email addresses from the distinguished name.
		/// </summary>
		/// <returns>Email addresses from the distinguished name as a <see cref="String[]"/>. Returns an empty array if this distinguished name does not contain an email address.</returns>
		public string[] GetEmailAddresses()
		{
			var dn = RawData;

			var emails = new List<string>();
			var reader = new DistinguishedName2();
			Asn1Codec.Decode(reader, dn);
			foreach (var elms in reader)
			{
				foreach (var elm in elms)
				{
					// 1.2.840.113549.1.9.1 is the PKCS #9 emailAddress. Duplicates are kept, and
					// values that are null are skipped.
					if (elm.objectID.Value == "1.2.840.113549.1.9.1")
					{
						var email = OidRegistry.ExtractString(elm.value);
						if (email.Value != null)
							emails.Add(email.Value);
					}
				}
			}

			return emails.ToArray();
		}

		/// <summary>
		/// Determines if this <see cref="DistinguishedName"/> contains the specified email address.
		/// </summary>
		/// <param name="email">The email to scan for.</param>
		/// <returns><b>true</b> if this <see cref="DistinguishedName"/> contains the specified email address; <b>false</b> otherwise.</returns>
		internal bool HasEmailAddress(string email)
		{
			var dn = RawData;

			var r = new DistinguishedName2();
			Asn1Codec.Decode(r, dn);

			foreach (var elms in r)
			{
				foreach (var elm in elms)
				{
					if (elm.objectID.Value != "1.2.840.113549.1.9.1")
						continue;

					// Matching is ordinal and ignores case. The first hit ends the search.
					if (string.Compare(OidRegistry.ExtractString(elm.value).ToString(), email, StringComparison.OrdinalIgnoreCase) == 0)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns a copy of this name without attributes of type 1.2.840.113549.1.9.1.
		/// </summary>
		/// <returns>Distinguished name.</returns>
		internal DistinguishedName WithoutEmailAddresses()
		{
			var dn = RawData;

			var ber = new DistinguishedName2();
			Asn1Codec.Decode(ber, dn);

			for (int i = 0; i < ber.Count; ++i)
			{
				var oids = ber[i];
				for (int j = 0; j < oids.Count; ++j)
				{
					var oid = oids[j];

					// Only type 1.2.840.113549.1.9.1 is removed. Every other attribute stays.
					if (oid.objectID.Value != "1.2.840.113549.1.9.1")
						continue;

					oids.RemoveAt(j);
					// Step back so the element shifted into slot j is checked as well.
					j--;
				}

				// A relative name left empty is dropped rather than encoded as an empty set.
				if (oids.Count == 0)
				{
					ber.RemoveAt(i);
					i--;
				}
			}

			// The edits were made on a decoded copy, so this instance is left unchanged.
			dn = Asn1Visitor.Write(ber);

			return new DistinguishedName(dn);
		}

		/// <summary>
		/// Compares this object to another. Both objects must be of the <see cref="DistinguishedName"/> class.
		/// </summary>
		/// <returns>True if both objects contain the same values, otherwise false.</returns>
		public override bool Equals(object obj)
		{
			var cmp = obj as DistinguishedName;
			if (cmp == null)
				return false;

			var rawData = RawData;
			var cmpRawData = cmp.RawData;

			// Equality is byte for byte on the DER encoding, so names that differ only in string
			// type or case are unequal.
			if (rawData.Length != cmpRawData.Length)
				return false;

			for (int i = 0; i < rawData.Length; ++i)
			{
				if (rawData[i] != cmpRawData[i])
					return false;
			}

			return true;
		}

		/// <summary>
		/// Returns a hash code of this <see cref="DistinguishedName"/>.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetHashCode()
		{
			var raw = RawData;

			int hash = 0;
			for (int i = 0; i < raw.Length; ++i)
				hash = (hash << 4) ^ (raw[i] ^ (hash >> 28));

			return hash;
		}

		/// <summary>
		/// Returns a DER encoded X.501 distinguished name.
		/// </summary>
		/// <returns>DER encoded X.501 distinguished name stored in a byte array.</returns>
		public byte[] CopyRawBytes() => (byte[])RawData.Clone();

		public DistinguishedName CreateCopy() => new DistinguishedName(CopyRawBytes());

		/// <summary>
		/// Returns name in X.509 format (CN=valid.example.com, O=Dummy Corp, C=US).
		/// </summary>
		/// <returns>Distinguished name.</returns>
		public override string ToString() => _dn.Name;

		#endregion

		/// <summary>
		/// DER encodes an X.500 distinguished name given as a string.
		/// </summary>
		/// <param name="dn">Distinguished name as a string.</param>
		/// <returns>DER encoded X.501 distinguished name as a byte array.</returns>
		public static byte[] EncodeText(string dn) => TextEncoder.ParseDistinguishedName(dn);

		/// <summary>
		/// Formats a DER encoded X.501 distinguished name as a string.
		/// </summary>
		/// <param name="encoded">Distinguished name encoded as a byte array.</param>
		/// <returns>Name in X.509 format (CN=valid.example.com, O=Dummy Corp, C=US).</returns>
		public static string DecodeText(byte[] encoded) => DistinguishedNameFormatter.FormatName(encoded);
	}
}
