using System;
using Rebex.Net.Protocols.Ssh.Packets;

#region Basic

/// <summary>
/// "Channel request" base.
/// </summary>
internal abstract class ChannelMessage
{
	private readonly SshPacketType messageType;

	public abstract void WriteTo(BigEndianWriter packer);

	/// <summary>
	/// Type of the message.
	/// </summary>
	public SshPacketType MessageType
	{
		get
		{
			return messageType;
		}
	}

	public ChannelMessage(SshPacketType packetType) { messageType = packetType; }
}

/// <summary>
/// "Window adjusted" packet.
/// </summary>
internal class ChannelWindowAdjust : ChannelMessage
{
	readonly uint windowAdjust;

	public override void WriteTo(BigEndianWriter packer)
	{
		packer.WriteUInt32(windowAdjust);
	}

	public ChannelWindowAdjust(uint window_adjust)
		: base(SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST)
	{
		windowAdjust = window_adjust;
	}
}
#endregion

#region Request

/// <summary>
/// "Channel request" - SSH-2 packet.
/// </summary>
internal class ChannelRequest : ChannelMessage
{
	private string request;         // Request type.
	private bool replyWanted;       // Whether a reply is needed.
	private int? lineCode;            // Line code.
	private string commandLine;     // Command line, subsystem name or terminal type.
	private int widthInChars;    // Width in chars.
	private int heightInChars;   // Height in chars.

	/// <summary>
	/// Request type.
	/// </summary>
	public string RequestType
	{
		get
		{
			return request;
		}
	}

	/// <summary>
	/// Command line, subsystem name or terminal type.
	/// </summary>
	public string Command
	{
		get
		{
			return commandLine;
		}
	}

	/// <summary>
	/// Whether a reply is needed.
	/// </summary>
	public bool WantReply
	{
		get
		{
			return replyWanted;
		}
	}

	/// <summary>
	/// Width in chars.
	/// </summary>
	public int Width
	{
		get { return widthInChars; }
	}

	/// <summary>
	/// Height in chars.
	/// </summary>
	public int Height
	{
		get { return heightInChars; }
	}


	/// <summary>
	/// Only the fields this side sets are written: the command line when it is not null, then the
	/// line code when set. Width and height are never written.
	/// </summary>
	public override void WriteTo(BigEndianWriter packer)
	{
		packer.WriteString(request);
		packer.WriteBool(replyWanted);
		if (commandLine != null)
		{
			packer.WriteString(commandLine);
		}
		if (lineCode.HasValue)
		{
			packer.WriteInt32(lineCode.Value);
		}
	}

	/// <summary>
	/// Constructs a packet.
	/// </summary>
	public ChannelRequest(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_CHANNEL_REQUEST)
	{
		try
		{
			request = data.ReadString();
			replyWanted = data.ReadBool();
			// An unknown request type reads nothing past the reply flag, and its command and size
			// stay at their defaults.
			switch (request)
			{
				case "shell":
					break;
				case "exec":
				case "subsystem":
					commandLine = data.ReadString();
					break;
				case "pty-req":
					commandLine = data.ReadString();
					// Unsigned values above int.MaxValue become negative after the cast.
					widthInChars = (int)data.ReadInt32();
					heightInChars = (int)data.ReadInt32();
					break;
				case "window-change":
					widthInChars = (int)data.ReadInt32();
					heightInChars = (int)data.ReadInt32();
					// The two fields after width and height are read only to move past them; their
					// values are dropped.
					data.ReadInt32(); // ignore, currently zero
					data.ReadInt32(); // ignore, currently zero
					break;
			}
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}
	}

	/// <summary>
	/// Constructs a packet.
	/// </summary>
	public ChannelRequest(string request, string command_line)
		: base(SshPacketType.SSH_MSG_CHANNEL_REQUEST)
	{
		this.request = request;
		// A command-line request always asks for a reply, and a line-code request never does.
		this.replyWanted = true;
		this.commandLine = command_line;
	}


	// Constructs a packet of known type
	public ChannelRequest(string request, int lineCode)
		: base(SshPacketType.SSH_MSG_CHANNEL_REQUEST)
	{
		this.request = request;
		this.lineCode = lineCode;
		this.replyWanted = false;
	}
}
#endregion
