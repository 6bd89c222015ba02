using System;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Represents an ASN.1 Object Identifier. Carries information about what algorithm or construct is meant.
	/// </summary>
	/// <threadsafety static="true" instance="false"/>
	/// <publishbox/>
	public sealed class ObjectIdentifier : object
	{
		string oid;
		string friendlyName;

		/// <summary>
		/// Prevent this object from being instantiated.
		/// </summary>
		internal ObjectIdentifier() : base()
		{
		}

		/// <summary>
		/// Intializes a new instance of the ObjectIdentifier class by using a copy of an existing ObjectIdentifier object.
		/// </summary>
		/// <param name="oid">The ObjectIdentifier object to copy.</param>
		/// <exception cref="ArgumentNullException"><i>oid</i> is <see langword="null"/>.</exception>
		public
		ObjectIdentifier(ObjectIdentifier oid)
		{
			if (oid == null) throw new ArgumentNullException("oid");

			// Both fields are copied as they stand; the source is not validated again.
			this.oid = oid.oid;
			this.friendlyName = oid.friendlyName;
		}

		/// <summary>
		/// Initializes a new instance of the ObjectIdentifier class by using a specified string value.
		/// </summary>
		/// <param name="oid">An Object Identifier.</param>
		public
		ObjectIdentifier(string oid) : this(oid, null)
		{
		}

		/// <summary>
		/// Preform an implicit cast from string to ObjectIdentifier, by invoking the <see cref="ObjectIdentifier(string)"/> constructor.
		/// </summary>
		/// <param name="oid">An Object Identifier.</param>
		/// <exception cref="ArgumentNullException"><i>oid</i> is <see langword="null"/>.</exception>
		public static implicit
		operator ObjectIdentifier(string oid)
		{
			// Checked here as well, because the string constructor turns null into an empty
			// instance instead of throwing.
			if (oid == null) throw new ArgumentNullException(nameof(oid));
			return new ObjectIdentifier(oid);
		}

		/// <summary>
		/// Returns a new instance of the ObjectIdentifier class by interpreting the specified value as an Object Identifier.
		/// </summary>
		/// <param name="value">The byte array to interpret.</param>
		/// <returns>A new ObjectIdentifier instance.</returns>
		public static ObjectIdentifier
		FromBytes(byte[] value)
		{
			return AsnCodec.ipg(value).tfl;
		}

		/// <summary>
		/// Initializes a new instance of the ObjectIdentifier class by using an Object Identifier and a friendly name.
		/// An empty or <see langword="null"/> Object Identifier yields an empty instance.
		/// </summary>
		/// <param name="oid">An Object Identifier.</param>
		/// <param name="friendlyName">A friendly name.</param>
		internal ObjectIdentifier(string oid, string friendlyName)
		{
			// An empty string is treated like null, so both yield an instance whose value and
			// friendly name are empty, and no validation runs for them.
			if (string.IsNullOrEmpty(oid))
			{
				this.oid = "";
				this.friendlyName = "";
				return;
			}

			// Validation happens before any field is set, so a string that fails to encode leaves
			// nothing half-initialized.
			CheckOid(oid);

			this.Initialize(oid, friendlyName);
		}

		/// <summary>
		/// Sets the Object Identifier and its friendly name.
		/// When no friendly name is given, it is mapped from the Object Identifier.
		/// </summary>
		/// <param name="value">An Object Identifier.</param>
		/// <param name="friendlyName">A friendly name.</param>
		internal void Initialize(string value, string friendlyName)
		{
			oid = value;

			// A supplied friendly name always wins; mapping runs only when it is null or empty.
			if (!string.IsNullOrEmpty(friendlyName))
			{
				this.friendlyName = friendlyName;
				return;
			}

			this.friendlyName = MapFriendlyName(value);
			// Falls back to the identifier itself, so the friendly name is never left null.
			if (this.friendlyName == null)
				this.friendlyName = value;
		}

		/// <summary>
		/// Gets a string representation of the Object Identifier.
		/// </summary>
		/// <returns>A string representation of the Object Identifier stored in the Value property.</returns>
		public string Value
		{
			get { return oid; }
		}

		/// <summary>
		/// Encodes the Object Identifier into a byte array.
		/// </summary>
		/// <returns>A new array containing the encoded Object Identifier.</returns>
		public byte[] Encode()
		{
			return EncodeOptional(false);
		}

		/// <summary>
		/// Encodes the Object Identifier into a byte array.
		/// </summary>
		/// <param name="optional">If false, only the encoded identifier is returned;
		/// if true, the identifier is written as an ASN.1 element.</param>
		/// <returns>A new array containing the encoded Object Identifier.</returns>
		public byte[] EncodeOptional(bool optional)
		{
			// Without the optional flag only the raw identifier encoding is returned, with no
			// element wrapping around it.
			if (!optional) return AsnCodec.ipe(oid);
			return AsnWriter.aye(new AsnCodec(oid));
		}

		/// <summary>
		/// Validates the Object Identifier string by encoding it.
		/// </summary>
		private static void CheckOid(string oid)
		{
			// The result is thrown away; the call is made only so that a malformed string fails
			// here.
			AsnCodec.ipe(oid);
		}

		/// <summary>
		/// Maps an Object Identifier to its friendly name; the value itself is returned.
		/// </summary>
		/// <param name="value">An Object Identifier.</param>
		/// <returns>The friendly name.</returns>
		private static string MapFriendlyName(string value)
		{
			return value;
		}

		/// <summary>
		/// Returns a string that represents this object.
		/// </summary>
		/// <returns>A string that represents the Object Identifier.</returns>
		public override string ToString()
		{
			return oid;
		}
	}
}
