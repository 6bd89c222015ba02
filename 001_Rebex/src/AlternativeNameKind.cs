/// <summary>
/// The kinds of a GeneralName, by their context tag (RFC 5280 section 4.2.1.6).
/// </summary>
internal enum AlternativeNameKind
{
	DnsName = 2,
}
