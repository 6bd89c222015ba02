/*
 * Converts the supported_groups extension between raw Extension data and a non-empty segment of
 * NamedGroup values. DynamicCast reads an outer UInt16 length, then a list byte length that must
 * be even and at least 2. It then reads one UInt16 per group and rejects trailing bytes, while
 * ToExtension writes the same layout from Groups. The constructor refuses an empty segment, so
 * IsPresent is false only for a default instance.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#region struct NamedGroupsExtension

/// <summary>
/// Encapsulates "SupportedGroups" extension
/// </summary>
internal struct NamedGroupsExtension : IEquatable<NamedGroupsExtension>
{
	[Sensitive]
	private bool _hasValue;
	[Sensitive]
	private Segment<NamedGroup> _namedGroups;

	public NamedGroupsExtension(Segment<NamedGroup> namedGroups)
	{
		if (namedGroups.IsEmpty)
			throw new ArgumentNullException("list");

		this._namedGroups = namedGroups;
		this._hasValue = true;
	}

	public bool IsPresent { get { return _hasValue; } }
	public Segment<NamedGroup> Groups { get { return _namedGroups; } }

	public static Func<Extension, NamedGroupsExtension> Parser { get { return ParserFunc; } }

	public static implicit operator Extension(NamedGroupsExtension namedGroupExtension) { return namedGroupExtension.ToExtension(); }
	public static explicit operator NamedGroupsExtension(Extension extension) { return DynamicCast(extension); }

	private static NamedGroupsExtension DynamicCast(Extension extension)
	{
		NamedGroup[] wholeArray;
		if (extension.Type != ExtensionType.SupportedGroups)
			throw new InvalidCastException();
		using (var reader = ReaderFactory.Instance.Create(extension.Data))
		{
			ushort extensionByteLength = reader.ReadUInt16();
			// The outer length only has to leave room for the list prefix; it is not checked
			// against the list length that follows.
			if (extensionByteLength < 2)
				throw new DecodeException("Invalid raw (byte[]) data for extension.");

			// length is 2..MAX_ARRAY_LENGTH(2^16 -1)
			ushort arrayByteLength = reader.ReadUInt16();

			// An odd byte count would split a 2-byte group code, and zero would give an empty
			// list, which the constructor refuses as well.
			if (arrayByteLength < 2 || arrayByteLength > ushort.MaxValue || IsOdd(arrayByteLength))
				throw new DecodeException("Invalid raw (byte[]) data for extension.");

			// number of elements = bytes / 2 ; the list is checked for validity prior
			int elementCount = arrayByteLength / 2;
			// For arrayByteLength 6, elementCount is 3 and three UInt16 values are read and cast
			// to NamedGroup without any check of their values.
			wholeArray = ListReader.ReadArray<NamedGroup>(reader,
				innerReader => (NamedGroup) innerReader.ReadUInt16(),
				elementCount); // parse elements like this: elementCount#times...

			if (!ListReader.IsAtEnd(reader))
				throw new DecodeException("Invalid raw (byte[]) data for extension.");
		}
		return new NamedGroupsExtension(wholeArray);
	}

	private static bool IsOdd(ushort value)
	{
		return value % 2 != 0;
	}

	public Extension ToExtension()
	{
		if (!this.IsPresent)
			ThrowHelper.ThrowUninitialized<NamedGroupsExtension>();

		Segment<NamedGroup> groups = Groups;
		// Three groups give dataLength 6 and extLength 8, and the serializer writes 8, 6 and then
		// the three codes; extLength equals the leading length value, not the full byte size.
		int dataLength = (ushort) groups.Count * sizeof(ushort);
		ushort extLength = (ushort)(dataLength + 2); // 2 bytes per group + 2 bytes (length)

		return new TypedExtension<NamedGroupsExtension>(ExtensionType.SupportedGroups, this,
			stream =>
			{
				stream.WriteUInt16(extLength);
				stream.WriteUInt16((ushort) dataLength);
				groups.ForEach(elem => stream.WriteUInt16((ushort) elem));
			},
			extLength);
	}

	[Sensitive]
	private static Func<Extension, NamedGroupsExtension> ParserFunc = new Func<Extension, NamedGroupsExtension>(DynamicCast);

	#region IEquatable&Co. methods
	public bool Equals(NamedGroupsExtension other)
	{
		return Groups.Equals(other.Groups);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is NamedGroupsExtension && Equals((NamedGroupsExtension)obj);
	}

	public override int GetHashCode()
	{
		return Groups.GetHashCode();
	}
	#endregion IEquatable&Co. methods
}

#endregion struct NamedGroupsExtension
