using System.Formats.Asn1;

/// <summary>
/// Reads the values of the attribute types that a distinguished name holds.
/// </summary>
internal static class OidRegistry
{
	/// <summary>The text of an attribute value; Value is null when the value is no string.</summary>
	internal struct TextValue
	{
		public TextValue(string value)
		{
			Value = value;
		}

		public string Value { get; }

		public override string ToString() => Value;
	}

	/// <summary>
	/// Decodes a DirectoryString or IA5String value (UTF8String, PrintableString, TeletexString,
	/// BMPString, UniversalString, IA5String).
	/// </summary>
	public static TextValue ExtractString(byte[] value)
	{
		try
		{
			AsnReader reader = new AsnReader(value, AsnEncodingRules.BER);
			Asn1Tag tag = reader.PeekTag();
			if (tag.TagClass != TagClass.Universal)
				return new TextValue(null);

			switch ((UniversalTagNumber)tag.TagValue)
			{
				case UniversalTagNumber.UTF8String:
				case UniversalTagNumber.PrintableString:
				case UniversalTagNumber.T61String:
				case UniversalTagNumber.BMPString:
				case UniversalTagNumber.UniversalString:
				case UniversalTagNumber.IA5String:
				case UniversalTagNumber.VisibleString:
				case UniversalTagNumber.NumericString:
					return new TextValue(reader.ReadCharacterString((UniversalTagNumber)tag.TagValue));
				default:
					return new TextValue(null);
			}
		}
		catch (AsnContentException)
		{
			return new TextValue(null);
		}
	}
}
