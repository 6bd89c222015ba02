using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// X.509 Time node (RFC 5280 section 4.1.2.5): UTCTime (YYMMDDHHMMSSZ, years 1950 to 2049) or
/// GeneralizedTime (YYYYMMDDHHMMSSZ), in UTC. Dates before 2050 are written as UTCTime.
/// </summary>
internal class TimeValue : IAsn1Node
{
	private Asn1Type type;
	private string text;

	public TimeValue()
	{
	}

	public TimeValue(DateTime value)
	{
		// Converted to UTC because both forms end in Z. A value of Unspecified kind is treated as
		// local time.
		value = value.ToUniversalTime();
		if (value.Year >= 1950 && value.Year < 2050)
		{
			type = Asn1Type.UtcTime;
			// Whole seconds only, so any fraction is dropped and does not round-trip.
			text = value.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";
		}
		else
		{
			type = Asn1Type.GeneralizedTime;
			text = value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";
		}
	}

	public DateTime ToDateTime()
	{
		DateTime value;
		if (type == Asn1Type.UtcTime)
		{
			if (!DateTime.TryParseExact(text, "yyMMddHHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
				throw new CryptographicException("Invalid ASN.1 UTC time.");
			// YY of 50 or more is 19YY, below 50 it is 20YY.
			int year = value.Year % 100 >= 50 ? 1900 + value.Year % 100 : 2000 + value.Year % 100;
			// AddYears only moves the century that yy parsing picked to the 1950 to 2049 window.
			// Month, day and time are kept.
			return value.AddYears(year - value.Year);
		}
		// Fractional seconds are accepted when reading, though never written.
		if (!DateTime.TryParseExact(text, new[] { "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
			throw new CryptographicException("Invalid ASN.1 generalized time.");
		return value;
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		// Any tag other than GeneralizedTime is checked against UtcTime.
		Asn1Codec.CheckType(type == Asn1Type.GeneralizedTime ? Asn1Type.GeneralizedTime : Asn1Type.UtcTime, type, constructed);
		this.type = type;
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		return null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
		text = Encoding.ASCII.GetString(buffer, offset, count);
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		// Writes back the same ASCII text that was read, so a parsed value re-encodes unchanged.
		byte[] content = Encoding.ASCII.GetBytes(text);
		visitor.WriteValue(type, content, 0, content.Length);
	}
}
