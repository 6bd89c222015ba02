/*
 * Holds a dotted object identifier string with a display name, and converts it to and from DER
 * form through DerOid. A null or empty string gives an identifier whose value and name are both
 * empty. Any other string is run through the DER encoder before it is stored.
 */
using System;
using Rebex;

namespace Rebex.Security.Cryptography
{
	public sealed class ObjectIdentifier
	{
		private string _oid;

		private string _friendlyName;

		internal ObjectIdentifier()
		{
		}

		public ObjectIdentifier(ObjectIdentifier oid)
		{
			if (oid == null)
			{
				throw new ArgumentNullException("oid");
			}

			_oid = oid._oid;
			_friendlyName = oid._friendlyName;
		}

		/// <summary>
		/// Strings become identifiers with no friendly name, so SetValues fills the name in.
		/// </summary>
		public ObjectIdentifier(string oid)
			: this(oid, (string)null)
		{
		}

		public static implicit operator ObjectIdentifier(string oid)
		{
			if (oid == null)
			{
				throw new ArgumentNullException("oid");
			}

			return new ObjectIdentifier(oid);
		}

		public static ObjectIdentifier FromEncoded(byte[] encoded)
		{
			return DerOid.FromContents(encoded).Oid;
		}

		internal ObjectIdentifier(string oid, string friendlyName)
		{
			if (oid == null || oid.Length == 0)
			{
				_oid = "";
				_friendlyName = "";
				return;
			}

			Validate(oid);
			SetValues(oid, friendlyName);
		}

		internal void SetValues(string oid, string friendlyName)
		{
			_oid = oid;

			if (friendlyName != null && friendlyName.Length != 0)
			{
				_friendlyName = friendlyName;
				return;
			}

			// GetFriendlyName returns the OID itself, so without an explicit name the friendly
			// name equals the value.
			_friendlyName = GetFriendlyName(oid);
			if (_friendlyName == null)
			{
				_friendlyName = oid;
			}
		}

		public string Value => _oid;

		public byte[] GetEncoded()
		{
			return EncodeValue(includeHeader: false);
		}

		/// <summary>
		/// With includeHeader false, only the content bytes are returned. With true, Asn1Visitor
		/// writes the full DER element, including its tag and length.
		/// </summary>
		public byte[] EncodeValue(bool includeHeader)
		{
			if (!includeHeader)
			{
				return DerOid.EncodeContents(_oid);
			}

			return Asn1Visitor.Write(new DerOid(_oid));
		}

		/// <summary>
		/// Encodes the string and discards the result, so only failures raised by EncodeContents
		/// reject it.
		/// </summary>
		private static void Validate(string oid)
		{
			DerOid.EncodeContents(oid);
		}

		public override string ToString()
		{
			return _oid;
		}

		private static string GetFriendlyName(string oid)
		{
			return oid;
		}
	}
}
