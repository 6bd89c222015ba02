/*
 * Builds and parses SSH channel request messages, type 98. Outgoing requests encode their
 * arguments into a data block written after the want-reply flag. Incoming packets fill the same
 * fields and keep everything after the flag as raw bytes, which Dispatch decodes for exit-status
 * and exit-signal and ignores otherwise.
 */
using System.Text;

/// <summary>
/// SSH_MSG_CHANNEL_REQUEST message.
/// </summary>
internal class ChannelRequestMessage : BinaryWriterBase
{
	uint recipientChannel;
	string requestType;
	byte[] data;
	bool wantReply;

	/// <summary>
	/// Gets the request type.
	/// </summary>
	public string RequestType { get { return requestType; } }

	/// <summary>
	/// Passes a known request to the handler.
	/// </summary>
	public void Dispatch(IChannelRequestHandler handler)
	{
		// The data block is always parsed as ASCII, whatever encoding the message was built with.
		DataReader bp = new DataReader(data, 0, data.Length, CodePageProvider.Ascii);
		string type = requestType;

		if (type == "exit-status")
		{
			uint exitStatus = bp.ReadUInt32();
			handler.OnExitStatus(exitStatus);
			return;
		}

		// Fields are read in wire order: signal name, core-dumped flag, then error message.
		if (type == "exit-signal")
		{
			string signalName = bp.ReadString();
			bool coreDumped = bp.ReadBool();
			string errorMessage = bp.ReadString();
			handler.OnExitSignal(signalName, coreDumped, errorMessage);
		}
	}

	/// <summary>
	/// Writes this message.
	/// </summary>
	public override void WritePayload(EncodingMemoryStream sb)
	{
		PutByte(sb, 98);
		PutUInt32(sb, recipientChannel);
		PutString(sb, requestType);
		PutBool(sb, wantReply);
		if (data != null) PutBinary(sb, data, true);
	}

	/// <summary>
	/// Create new instance of this class.
	/// </summary>
	public ChannelRequestMessage(uint recipientChannel, string requestType, bool wantReply, Encoding encoding, params object[] arguments)
	{
		this.recipientChannel = recipientChannel;
		this.requestType = requestType;
		this.wantReply = wantReply;

		if (arguments != null)
		{
			// An empty argument array leaves data null, just like passing null.
			if (arguments.Length != 0)
			{
				EncodingMemoryStream sb = new EncodingMemoryStream(encoding);

				for (int n = 0; n < arguments.Length; n++)
				{
					object o = arguments[n];

					// Only string and uint are accepted, so a plain int literal such as 80 throws;
					// 80u is needed.
					if (o is string) PutString(sb, (string)o);
					else if (o is uint) PutUInt32(sb, (uint)o);
					else throw new System.NotSupportedException();
				}

				this.data = sb.ToArray();
			}
		}
	}

	/// <summary>
	/// Create new instance of this class.
	/// </summary>
	public ChannelRequestMessage(byte[] data, int position, int count, Encoding encoding)
	{
		DataReader bp = new DataReader(data, position, count, encoding);

		byte messageType = bp.ReadByte();
		// Any packet whose first byte is not 98 is rejected before other fields are read.
		if (messageType != 98) throw new Rebex.Net.SshException(SshErrors.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { messageType }));

		recipientChannel = bp.ReadUInt32();
		requestType = bp.ReadString();
		wantReply = bp.ReadBool();
		// The rest stays undecoded, because its layout depends on the request type.
		this.data = bp.ReadRemainingBytes();
	}
}
