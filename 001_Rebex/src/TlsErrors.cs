/// <summary>
/// Tells the kind of a failed record step from its error.
/// </summary>
internal static class TlsErrors
{
	/// <summary>
	/// Whether the record could not be deprotected: RFC 8446 section 5.2 makes that a bad_record_mac
	/// alert (the one RecordDeserializer gives when the AEAD transform fails).
	/// </summary>
	public static bool IsDecryptionError(ErrorFactory error)
		=> error.Alert.Match(alert => alert.Description == AlertDescription3.BadRecordMac, () => false);
}
