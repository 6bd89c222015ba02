using System.Text;

internal static partial class CodePageProvider
{
	/// <summary>
	/// The encoding of protocol names and labels (US-ASCII), such as the TLS PRF's "master secret".
	/// </summary>
	internal static Encoding nwv
	{
		get { return Encoding.ASCII; }
	}
}
