/*
 * Builds user-authentication requests and parses the server's banner. Every request shares a
 * header of user, service and method name. Each constructor or the GSSAPI factory pre-serializes
 * its method-specific bytes into _authMethodInfo, and WritePayload appends them without a length
 * prefix. The public-key form can also sign a buffer made of the session id, that header and those
 * method bytes before appending the signature. The banner parser replaces control characters in
 * the message with spaces.
 */
using System.Text;
using Rebex.Security.Cryptography;
using Rebex.Net;

internal class UserAuthRequestPacket : BinaryWriterBase
{
	private string _userName;

	private string _serviceName;

	private string _methodName;

	private byte[] _authMethodInfo;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 50);
		PutString(writer, _userName);
		PutString(writer, _serviceName);
		PutString(writer, _methodName);
		// A null _authMethodInfo, as in the plain "none" request, means the message ends right
		// after the method name.
		if (_authMethodInfo != null)
		{
			PutBinary(writer, _authMethodInfo, true);
		}
	}

	private UserAuthRequestPacket()
	{
	}

	public static UserAuthRequestPacket CreateGssapiRequest(string serviceName, string userName, string[] mechanisms)
	{
		UserAuthRequestPacket packet = new UserAuthRequestPacket();
		packet._serviceName = serviceName;
		packet._userName = userName;
		packet._methodName = "gssapi-with-mic";
		EncodingMemoryStream stream = new EncodingMemoryStream(CodePageProvider.Default);
		PutUInt32(stream, (uint)mechanisms.Length);
		for (int i = 0; i < mechanisms.Length; i++)
		{
			byte[] oid = new ObjectIdentifier(mechanisms[i]).GetEncoded();
			// Each mechanism is a string made of a tag byte, a one-byte length and the encoded
			// OID, so its declared length is oid.Length + 2; for example, a 9-byte encoding gives
			// 11. The length byte is a cast of oid.Length, so it holds only values below 256.
			PutUInt32(stream, (uint)(oid.Length + 2));
			PutByte(stream, 6);
			PutByte(stream, (byte)oid.Length);
			PutBinary(stream, oid, true);
		}
		packet._authMethodInfo = stream.ToArray();
		return packet;
	}

	public UserAuthRequestPacket(string serviceName, string userName)
	{
		_serviceName = serviceName;
		_userName = userName;
		_methodName = "none";
	}

	public UserAuthRequestPacket(string serviceName, string userName, string password, Encoding recordEncoding)
		: this(serviceName, userName)
	{
		_methodName = "password";
		// Password text uses the record encoding, while the other methods use
		// CodePageProvider.Default. The false flag marks a plain login; the change constructor
		// below writes true and then the old and new passwords.
		EncodingMemoryStream stream = new EncodingMemoryStream(recordEncoding);
		PutBool(stream, false);
		PutString(stream, password);
		_authMethodInfo = stream.ToArray();
	}

	public UserAuthRequestPacket(string serviceName, string userName, string oldPassword, string newPassword, Encoding recordEncoding)
		: this(serviceName, userName)
	{
		_methodName = "password";
		EncodingMemoryStream stream = new EncodingMemoryStream(recordEncoding);
		PutBool(stream, true);
		PutString(stream, oldPassword);
		PutString(stream, newPassword);
		_authMethodInfo = stream.ToArray();
	}

	public UserAuthRequestPacket(string serviceName, string userName, string[] submethods)
		: this(serviceName, userName)
	{
		_methodName = "keyboard-interactive";
		EncodingMemoryStream stream = new EncodingMemoryStream(CodePageProvider.Default);
		// An empty string goes before the submethod name-list.
		PutString(stream, "");
		PutNameList(stream, submethods);
		_authMethodInfo = stream.ToArray();
	}

	public UserAuthRequestPacket(string serviceName, string userName, byte[] sessionId, SshPrivateKey privateKey, string algorithm, bool sign, bool alternativeSignature)
		: this(serviceName, userName)
	{
		_methodName = "publickey";
		EncodingMemoryStream stream = new EncodingMemoryStream(CodePageProvider.Default);
		PutBool(stream, sign);
		PutString(stream, algorithm);
		PutBinary(stream, privateKey.GetPublicKey(), false);
		// With sign false, only the flag, algorithm and public key are sent. With sign true, the
		// signature is appended after them.
		if (sign)
		{
			EncodingMemoryStream signedData = new EncodingMemoryStream(CodePageProvider.Default);
			PutBinary(signedData, sessionId, false);
			PutByte(signedData, 50);
			PutString(signedData, _userName);
			PutString(signedData, _serviceName);
			PutString(signedData, _methodName);
			// GetBuffer can include unused capacity, so stream.Length limits the copy to the bytes
			// already written: the flag, algorithm and public key. The signature therefore covers
			// the session id, the header and these fields, but not itself.
			signedData.Write(stream.GetBuffer(), 0, (int)stream.Length);
			byte[] data = signedData.ToArray();
			byte[] signature = privateKey.CreateSignature(data, algorithm, alternativeSignature);
			PutBinary(stream, signature, false);
		}
		_authMethodInfo = stream.ToArray();
	}
}

internal class UserAuthBannerPacket : BinaryWriterBase
{
	private string _message;

	public string Message
	{
		get
		{
			return _message;
		}
	}

	public UserAuthBannerPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != 53)
		{
			throw new Rebex.Net.SshException(SshErrors.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		string message = reader.ReadString();
		StringBuilder builder = new StringBuilder();
		for (int i = 0; i < message.Length; i++)
		{
			char c = message[i];
			// Characters below space other than newline, and DEL, become spaces, while characters
			// above DEL pass through. For example, "a\tb\r\n" becomes "a b \n".
			if ((c >= ' ' && c != '\x7f') || c == '\n')
			{
				builder.Append(c);
			}
			else
			{
				builder.Append(' ');
			}
		}
		_message = builder.ToString();
		// The string after the message is read and discarded.
		reader.ReadString();
	}
}
